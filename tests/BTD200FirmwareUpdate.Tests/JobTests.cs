/*
 * End-to-end scenarios for the firmware updater. Each test pairs a sensor stub on /dev/ttyUSB0,
 * started with options that choose its version or bootloader mode, with the program's window. It
 * then drives the buttons and checks the response list, the labels, the Connected LED, the logs
 * written and what the stub logged. The update tests write an Intel HEX image named BTD200.hex
 * beside the executable before the program starts and delete it afterwards; the rest use no image.
 * The WaitForResponse calls follow the order in which the program reports the steps, and each
 * timeout bounds one step.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BTD200FirmwareUpdate.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Must be the same path that SensorLink links.
        /// </summary>
        private const string Port = "/dev/ttyUSB0";
        /// <summary>
        /// The LED colours are compared as ARGB integers because Color equality also compares how a
        /// colour was made, such as its name.
        /// </summary>
        private static readonly int Green = System.Drawing.Color.FromArgb(0, 0xC0, 0).ToArgb(), Grey = System.Drawing.Color.FromArgb(0x80, 0x80, 0x80).ToArgb();

        [Fact]
        public void ConnectReadsTheSensorsVersionAndLogsTheLink()
        {
            using (var Sensor = new SensorLink())
            using (var Program = new ProgramWindow())
            {
                // The port list is refreshed after the stub's link exists, so the pseudo-terminal
                // must appear in it.
                Program.Click("buttonRefreshPorts1");
                Assert.Contains(Port, Program.On(() => Program.Get<ComboBox>("PrimaryPortComboBox").Items.Cast<string>().ToArray()));
                Program.Connect(Port, Verbose: true);
                Program.WaitForResponse("Press Load Program button to start Upload", 20);
                Assert.Equal("V02.00.00.00", Program.On(() => Program.Get<Label>("lblCurVersion").Text));
                Assert.True(Program.On(() => Program.Get<Button>("buttonLoadProgram").Enabled));
                Assert.Equal(Green, Program.Led.ToArgb());
                Assert.Contains("BTD connected on Port " + Port, Program.Responses);
                Assert.Contains("RX:, VERSION INFO", Program.Responses);
                // The program is closed first so that its log files are read only after it has
                // ended.
                Program.Close();

                var Logs = Program.NewLogs;
                // Exactly one new debug log and one new raw capture must exist; Single throws
                // otherwise.
                string Debug = File.ReadAllText(Logs.Single(f => f.Name.StartsWith("Debug.")).FullName);
                foreach (string Line in new[] { "Starting Capture", "Serial Tx command : 0034", "Serial Rx response: 0A00", "TX HEX:,FF-FF", "RX HEX:,FF-FF" })
                    Assert.Contains(Line, Debug);
                // Each stub line "sensor: TX ..." carries dash-separated hex after a second ": ",
                // and searching from index 8 skips the one inside the "sensor: " prefix. The bytes
                // of all such lines, in order, must equal the raw capture exactly.
                byte[] SensorSent = Sensor.Log.Split('\n').Where(l => l.StartsWith("sensor: TX "))
                    .SelectMany(l => l.Substring(l.IndexOf(": ", 8) + 2).Trim().Split('-').Select(h => Convert.ToByte(h, 16))).ToArray();
                Assert.Equal(SensorSent, File.ReadAllBytes(Logs.Single(f => f.Name.EndsWith(".RAW.log")).FullName));
            }
        }

        [Fact]
        public void VersionReplyOfThirtyFiveBytesIsNotReadPastItsEnd()
        {
            using (var Program = new ProgramWindow())
            {
                // A 35-byte version reply, all zero except byte 8, is passed straight to
                // ProcessCommand on the UI thread with no sensor attached. The version label must
                // stay empty.
                byte[] Reply = new byte[35];
                Reply[8] = 2;
                Program.On(() => { ((BTD200FirmwareUpdate)Program.Main).ProcessCommand(0x0A00, 0, Reply); return 0; });
                Assert.Empty(Program.On(() => Program.Get<Label>("lblCurVersion").Text));
            }
        }

        [Fact]
        public void NoUpdateNeededClosesTheConnection()
        {
            using (var Sensor = new SensorLink("--version 3.0.0.0"))
            using (var Program = new ProgramWindow())
            {
                Program.Connect(Port);
                Program.WaitForResponse("BTD-200 Firmware does not need updating", 20);
                Program.WaitForResponse("Please Close the Program", 10);
                Assert.Equal("V03.00.00.00", Program.On(() => Program.Get<Label>("lblCurVersion").Text));
                // With nothing to update, the program drops the link: the button reads Connect
                // again, the LED turns grey and no upload prompt appears.
                Assert.Equal("Connect", Program.On(() => Program.Get<Button>("buttonPrimaryConnect").Text));
                Assert.Equal(Grey, Program.Led.ToArgb());
                Assert.DoesNotContain("Press Load Program button to start Upload", Program.Responses);
            }
        }

        [Fact]
        public void AutoConnectFindsTheSensor()
        {
            using (var Sensor = new SensorLink())
            using (var Program = new ProgramWindow())
            {
                Program.Connect("Auto");
                // Auto scanning is given 40 s to find the stub, twice the time allowed for a
                // direct connect.
                Program.WaitForResponse("Found BTD on port " + Port, 40);
                Program.WaitForResponse("Press Load Program button to start Upload", 20);
                Assert.Equal(Green, Program.Led.ToArgb());
            }
        }

        [Fact]
        public void SensorInItsBootloaderIsFoundThroughIt()
        {
            // The stub starts in its bootloader, so the program must reach it through the
            // bootloader before it reaches the usual connected state.
            using (var Sensor = new SensorLink("--bootloader"))
            using (var Program = new ProgramWindow())
            {
                Program.Connect(Port);
                Program.WaitForResponse("Try in Bootloader, Please Wait", 20);
                Program.WaitForResponse("BTD connected on Port " + Port, 10);
                Program.WaitForResponse("Press Load Program button to start Upload", 10);
                Assert.True(Program.On(() => Program.Get<Button>("buttonLoadProgram").Enabled));
                Assert.Equal(Green, Program.Led.ToArgb());
            }
        }

        [Fact]
        public void LoadProgramUpdatesTheFirmwareAndTheParameter()
        {
            string Hex = Path.Combine(ProgramWindow.Folder, "BTD200.hex");
            // Forty 16-byte records starting at the base address, written under the name the
            // finally block removes.
            File.WriteAllLines(Hex, HexFile(0x08010000, 40));
            try
            {
                using (var Sensor = new SensorLink())
                using (var Program = new ProgramWindow())
                {
                    Program.Connect(Port);
                    Program.WaitForResponse("Press Load Program button to start Upload", 20);
                    Program.Click("buttonLoadProgram");
                    // Each update step is awaited in the order the program reports it, with a
                    // timeout sized for that step.
                    Program.WaitForResponse("Entering Bootloader", 10);
                    Program.WaitForResponse("Flash Erased", 20);
                    Program.WaitForResponse("Programming completed", 30);
                    Program.WaitForResponse("Verification successful", 20);
                    Program.WaitForResponse("Command issued to run application", 20);
                    Program.WaitForResponse("Finished Update, Please Close the Program", 60);
                    // The completion message box is found by its type name and dismissed with its
                    // accept button. After that the program's thread must end.
                    Form Finished = ProgramWindow.FindForm(f => f.GetType().Name == "MessageBoxForm");   // "Update Finished"
                    Finished.Invoke((MethodInvoker)(() => ((Button)Finished.AcceptButton).PerformClick()));
                    Assert.True(Program.Ended(20));
                    // The stub's log must show parameter 28 written, kept through the NVOK step
                    // and still set at reset.
                    Assert.Contains("sensor: Parameter 28 set to 3800", Sensor.Log);
                    Assert.Contains("sensor: NVOK: parameters kept: 28=3800", Sensor.Log);
                    Assert.Contains("sensor: Reset: connection dropped, parameters 28=3800", Sensor.Log);
                }
            }
            finally
            {
                File.Delete(Hex);
            }
        }

        [Fact]
        public void LoadProgramVerifiesAnImageAboveTheBaseEndingInABlankLineAndWaitsForThePort()
        {
            string Hex = Path.Combine(ProgramWindow.Folder, "BTD200.hex");
            // The image starts 0x100 above the base address, and an empty line follows the end
            // record.
            File.WriteAllLines(Hex, HexFile(0x08010100, 40).Concat(new[] { "" }));
            try
            {
                using (var Sensor = new SensorLink())
                using (var Program = new ProgramWindow())
                {
                    Program.Connect(Port, Verbose: true);
                    Program.WaitForResponse("Press Load Program button to start Upload", 20);
                    Program.Click("buttonLoadProgram");
                    Program.WaitForResponse("Run App, Exit bootloader", 90);
                    // CRCLen 0x280 is the image size, since 40 records of 16 bytes make 640 bytes.
                    Assert.Contains("Verification successful, CRC = 0x13A00, CalcCRC= 0x13A00, CRCLen = 0x280", Program.Responses);
                    // The port is gone when the program first reopens it after the jump, as a USB port may be.
                    File.Move(Port, Port + ".away");
                    // Renaming the link makes the port vanish when the program reopens it after
                    // the jump. The finally block restores the link even if the wait fails, so the
                    // update can still finish.
                    try { Wait.Until(() => Program.Responses.Any(r => r.StartsWith(Port + ": IO Exception")), 20, "a failed reopen"); }
                    finally { File.Move(Port + ".away", Port); }
                    Program.WaitForResponse("Finished Update, Please Close the Program", 60);
                    Form Finished = ProgramWindow.FindForm(f => f.GetType().Name == "MessageBoxForm");
                    Finished.Invoke((MethodInvoker)(() => ((Button)Finished.AcceptButton).PerformClick()));
                    Assert.True(Program.Ended(20));
                    Assert.Contains("sensor: NVOK: parameters kept: 28=3800", Sensor.Log);
                }
            }
            finally
            {
                File.Delete(Hex);
            }
        }

        [Fact]
        public void CloseEndsTheConnectionAndConnectWorksAgain()
        {
            using (var Sensor = new SensorLink())
            using (var Program = new ProgramWindow())
            {
                Program.Connect(Port);
                Program.WaitForResponse("Press Load Program button to start Upload", 20);
                // Clicking the connect button while connected closes the link.
                Program.Click("buttonPrimaryConnect");
                Program.WaitForResponse("Connection Closed", 5);
                Assert.Equal(Grey, Program.Led.ToArgb());
                Assert.False(Program.On(() => Program.Get<Button>("buttonLoadProgram").Enabled));
                Program.Connect(Port);
                Program.WaitForResponse("Press Load Program button to start Upload", 20);
                Assert.Equal(Green, Program.Led.ToArgb());
            }
        }

        /// <summary>
        /// An Intel HEX file: an extended linear address record, Count data records of 16 bytes from
        /// Address, and the end record.
        /// </summary>
        private static string[] HexFile(uint Address, int Count)
        {
            // A record is ':' followed by the hex of its bytes plus a checksum that brings their
            // sum to zero modulo 256. For example, the end record 00 00 00 01 sums to 1, so its
            // checksum is 0xFF, giving :00000001FF.
            Func<byte[], string> Record = Bytes => ":" + BitConverter.ToString(Bytes.Concat(new[] { (byte)-Bytes.Sum(b => b) }).ToArray()).Replace("-", "");
            // The type 04 record carries the upper 16 bits of Address, 0x0801 for 0x08010000,
            // while data records carry only the low 16 bits. Forty records starting at 0x0100 end
            // at 0x0380, so they stay within one 64 KB segment.
            return new[] { Record(new byte[] { 2, 0, 0, 4, (byte)(Address >> 24), (byte)(Address >> 16) }) }
                .Concat(Enumerable.Range(0, Count).Select(i => Record(new byte[] { 16, (byte)((Address + i * 16) >> 8), (byte)(Address + i * 16), 0 }.Concat(Enumerable.Range(0, 16).Select(j => (byte)(i * 7 + j * 13))).ToArray())))
                .Concat(new[] { Record(new byte[] { 0, 0, 0, 1 }) }).ToArray();
        }
    }
}
