/*
 * Runs a serial firmware update for a device from a Windows Forms window: it finds the device on a
 * COM port, checks its firmware version, reflashes it through a bootloader, then writes an EEPROM
 * parameter and resets it. A 10 ms timer calls App_Tasks, which picks Init_Process, Boot_Process
 * or EEPROM_Process by appState. These are tick-counted state machines sharing the counter,
 * stateInit and setupMonitor fields. Received bytes arrive on the serial thread and take one of
 * two paths: protocol traffic goes through SerialFrame and SerProtocol into ProcessCommand, and
 * bootloader traffic is read raw and posted to the UI thread into AddBootloaderBytes. Replies on
 * either path advance the state machines by setting a new state and re-arming stateInit and
 * counter.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.Windows.Forms;
namespace BTD200FirmwareUpdate { public partial class BTD200FirmwareUpdate : Form {
#region global vars
/// <summary>
/// PortLock, together with the PortClosing flag, keeps the passthrough read from running against a
/// close made on the UI thread.
/// </summary>
private readonly object FileLock = new object(); private readonly object PortLock = new object();
/// <summary>
/// counter is decremented once per 10 ms tick by whichever state machine is running, and a step
/// fires when it reaches exactly zero; stateInit marks a step that has not yet run.
/// </summary>
private int initState = 0; private bool stateInit = false; private int counter = 0;
const int TER_LINES = 40;
bootStates bootState = bootStates.ENTER; eepromStates eeState = eepromStates.ENTER;
/// <summary>
/// Buff holds an unstuffed bootloader frame and its FCS; TxPacket receives the stuffed copy written
/// to the port. Both are reused by every SendBootloaderCommand call.
/// </summary>
private byte[] TxPacket = new byte[1000]; private byte[] Buff = new byte[1000];
private MainAppLogOutput CommentryLogOutput { get; set; }
private SerialDataDelegate SDataDlgt; private SerialErrorDelegate SErrorDlgt; private bool PortClosing;
private BRATEVEL.BTD200_Common.DebugLogFile CurDebugLogFile; private BinaryLogFile CurRawLogFile;
/// <summary>
/// byNetworkReturnAddress is rebuilt from each received protocol message and goes in byte 0 of
/// every outgoing command. RxFrameValid is set by bootPacket.BuildRxFrame when a frame is complete.
/// </summary>
private Queue<byte[]> messageQ; private HexManager Hex; private bootPacket btPacket; private bool RxFrameValid; private bool ResetHexFilePtr; private byte LastBootCommand; private byte byNetworkReturnAddress;
/// <summary>
/// States restart setupMonitor when they send, and resend once it passes their limit: 15 s in INIT,
/// 60 s or 120 s elsewhere. During programming the 10 s limit only counts toward giving up.
/// </summary>
private Stopwatch setupMonitor = new Stopwatch();
private BRATEVEL.BTD200_Common.Corruption rxCorruption = new BRATEVEL.BTD200_Common.Corruption(); private BRATEVEL.BTD200_Common.Corruption txCorruption = new BRATEVEL.BTD200_Common.Corruption();
// internal version check and change variable..
VerInfo VerToLoad;
/// <summary>
/// CurrentVersion is filled from the device's version message and compared field by field with
/// VerToLoad.
/// </summary>
private struct VerInfo { public byte major, minor, alpha, beta; } VerInfo CurrentVersion;
private string[] PortNamesArray; private int nThisPort = -1;
/// <summary>
/// bInBootloader and bTryInBootloader route received bytes away from SerialFrame; bInAutoConnect
/// and bFirstConnect mark a search in progress, so the first valid reply can complete it.
/// </summary>
private bool bInBootloader = false, bInAutoConnect = false, bFirstConnect = false, bSampling = false;
private int BaudRate = 57600;
private bool bExpectResponse = true;
private int hwCounterVal = 10; // this is a fairly big kludge but works...
private enum appStates { IDLE, DISCONNECTED, CONNECTING, CONNECTED, INIT, UPLOAD, EEPROM };
/// <summary>
/// Upload states run in this order, except that a failed CRC check sets the state back to VER.
/// </summary>
private enum bootStates { ENTER, VER, LOAD, ERASE, PROG, VERIFY, READPROT, RUNAPP, RECONNECT };
private enum eepromStates { ENTER, STOP, PROGVER, ENABLE, CHANGE, SETOK, DISABLE, RESET };
/// <summary>
/// DebugFolder is set to the executable's folder in the Load handler, and both log files are
/// created there.
/// </summary>
appStates appState = appStates.IDLE; string DebugFolder = "";
#endregion
public BTD200FirmwareUpdate() { InitializeComponent();
VerToLoad.major = 3; VerToLoad.minor = 0; VerToLoad.alpha = 0; VerToLoad.beta = 0;
// These delegates let the serial thread hand received bytes and errors to the UI thread through
// BeginInvoke.
SDataDlgt = new SerialDataDelegate(GotData); SErrorDlgt = new SerialErrorDelegate(Serial_Error); messageQ = new Queue<byte[]>(); }
/// <summary>
/// The setup order matters: controls first, then the Startup dialog, then the debug log. Logs and
/// handlers are wired into SerialFrame and SerProtocol before the 10 ms timer starts App_Tasks.
/// </summary>
private void BTD200FirmwareUpdate_Load(object sender, EventArgs e) { appState = appStates.IDLE;
RefreshComPorts();
int[] tempBaudArray = { 57600 }; foreach (int Baud in tempBaudArray) {cmbBaudRate.Items.Add(Baud.ToString()); } cmbBaudRate.Text = BaudRate.ToString(); InitialiseVars(); lblExDisp.Text = ""; lblSerStatus.Text = "";
lblVersionNum.Text = "V" + VerToLoad.major.ToString("D2") + "."; lblVersionNum.Text += VerToLoad.minor.ToString("D2") + "."; lblVersionNum.Text += VerToLoad.alpha.ToString("D2") + "."; lblVersionNum.Text += (VerToLoad.beta.ToString("D2"));
// Unless the Startup dialog returns OK, the form closes.
if (StartupDialog() == false) { this.Close(); } listBoxResponses.Items.Clear();
DebugFolder = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
// A debug log that fails to open is only reported in the list box, and loading continues.
CurDebugLogFile = new BRATEVEL.BTD200_Common.DebugLogFile(); if (!CurDebugLogFile.Open(DebugFolder, "Debug", DateTime.UtcNow, out string sLogErr)) { PrintStatusConsole(sLogErr); }
// The debug log must exist before these calls because SerialFrame and the log outputs are given
// it. CurRawLogFile is still null here; ConnectToSensor creates one each time a port opens.
CommentryLogOutput = new MainAppLogOutput(this, CurDebugLogFile); SerialFrame.Init(serialPort1, messageQ, rxCorruption, txCorruption, 0, CurDebugLogFile); SerialFrame.CommentryLogOutput = new SerialFrameLogOutput(this, CurDebugLogFile); SerialFrame.DataLogOutput = new SerialFrameCaptureOutput(this, CurDebugLogFile); SerialFrame.BinaryLogFile = CurRawLogFile;
// ProcessCommand receives every protocol message, and TxCmdDisconnectedHandler runs when the
// protocol exhausts its transmit retries.
SerProtocol.NoProtocolConnection = false; SerProtocol.Init(64, 0, 0x0001, 0x0000, 0x0001, 0x0000, 0x34, 0x2200, 0x2100, 0x33, ProcessCommand); SerProtocol.TxCmdMaxRetriesReached += TxCmdDisconnectedHandler; SerProtocol.CommentryLogOutput = new SerProtocolLogOutput(this, CurDebugLogFile);
// Each tick is one unit of the state machines' counters, so 10 * hwCounterVal ticks is about one
// second.
timer1.Interval = 10; timer1.Start(); }
private bool StartupDialog() { bool NoErr = false;
Startup SuDiag = new Startup(); if (SuDiag.ShowDialog() == DialogResult.OK) { NoErr = true; } return (NoErr); }
/// <summary>
/// Lists Auto first and then every port the system reports. PortNamesArray is kept for the
/// auto-connect scan, which indexes it with nThisPort.
/// </summary>
private void RefreshComPorts() { string FirstPort = ""; // Get a list of serial port names.
PrimaryPortComboBox.Items.Clear(); PrimaryPortComboBox.Items.Add("Auto");
PortNamesArray = System.IO.Ports.SerialPort.GetPortNames();
foreach (string portname in PortNamesArray) { if (FirstPort == "") { FirstPort = portname; } PrimaryPortComboBox.Items.Add(portname); } PrimaryPortComboBox.Text = "Auto"; }
/// <summary>
/// Returns the connection and upload flags to their starting values and disables Load Program. It
/// runs on each connect, close and failed search, so no state carries over.
/// </summary>
private void InitialiseVars() { bInBootloader = false; bTryInBootloader = false; bFirstTryWithProtocol = true; bInAutoConnect = false; bFirstConnect = false; bSampling = false; bExpectResponse = true; bFinishedProg = false; bStartingEEPROMUpdate = false; initState = 0;
bootState = bootStates.ENTER; stateInit = false; hwCounterVal = 10; counter = 0; buttonLoadProgram.Enabled = false; buttonRefreshPorts1.Enabled = true; bConnectedViaBootloader = false; bNoUpdateRequired = false; nBootloaderTimout = 0; }
/// <summary>
/// Closing path: the port is closed under PortLock with PortClosing set, the protocol is marked
/// disconnected, queued messages are dropped, and the raw log is closed and detached from
/// SerialFrame.
/// </summary>
private void buttonPrimaryConnect_Click(object sender, EventArgs e) { if (serialPort1.IsOpen == true) { lock (PortLock) { PortClosing = true; serialPort1.Close(); } buttonPrimaryConnect.Text = "Connect"; buttonPrimaryConnect.Enabled = true; buttonRefreshPorts1.Enabled = true; appState = appStates.DISCONNECTED; SerProtocol.TxCmdDisconnect(); PrimaryPortComboBox.Enabled = true; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LEDOff; messageQ.Clear(); if (CurRawLogFile != null) { CurRawLogFile.Close(); CurRawLogFile = null; SerialFrame.BinaryLogFile = CurRawLogFile; } PrintStatusConsole("Connection Closed");
InitialiseVars(); } else { PortClosing = false;
string sPort = PrimaryPortComboBox.SelectedItem.ToString(); listBoxResponses.Items.Clear(); InitialiseVars(); timerManualConnect.Stop(); timerAutoConnect.Stop();
// A named port gets three attempts, one per timerManualConnect tick: a protocol connect here, then
// a no-protocol connect, then a bootloader version request. This is why the progress maximum is 3.
// A baud rate that does not parse falls back to 57600.
if (sPort.IndexOf("Auto") == -1) { bInAutoConnect = false; bTryInBootloader = false; bFirstTryWithProtocol = true; progressBar1.Maximum = 3; progressBar1.Minimum = 0; progressBar1.Value = 0; progressBar1.Step = 1; if (Int32.TryParse(cmbBaudRate.Text, out int tempint)) { BaudRate = tempint; } else { BaudRate = 57600; } bFirstConnect = true; PrintStatusConsole("Searching for BTD-200, Please wait");
ConnectToSensor(sPort, BaudRate, false); timerManualConnect.Start(); } else { AutoConnectToSensor(); } } }
/// <summary>
/// appState is left alone while bootState is RECONNECT, so Boot_Process keeps running and can
/// reopen the port. With bFinished set, the controls are restored and the form closes once Update
/// Finished is dismissed with OK.
/// </summary>
private void CloseConnection(bool bFinished) { if (serialPort1.IsOpen) { serialPort1.Close(); if (bootState != bootStates.RECONNECT) { appState = appStates.DISCONNECTED; } SerProtocol.TxCmdDisconnect(); bFirstConnect = false; messageQ.Clear(); if (CurRawLogFile != null) { CurRawLogFile.Close(); CurRawLogFile = null; SerialFrame.BinaryLogFile = CurRawLogFile; } } if (bFinished) { buttonPrimaryConnect.Text = "Connect"; buttonPrimaryConnect.Enabled = true; buttonRefreshPorts1.Enabled = true; PrimaryPortComboBox.Enabled = true; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LEDOff; if (MessageBox.Show(this, "Update Finished", "BTD-200 Firmware Update") == DialogResult.OK) { this.Close(); } } }
/// <summary>
/// With no ports the method only reports. Otherwise it starts the timer-driven scan.
/// </summary>
private void AutoConnectToSensor() { if (PortNamesArray.Length == 0) { PrintStatusConsole("No Ports Available, Check connections"); } else {
// Search on all available Comm Ports for the sensor protocol.
PrintStatusConsole("Searching for BTD-200, Please wait", true);
// Each port is visited once in each of three passes, plus one step after each of the first two
// passes. With 2 ports the maximum is 8: 2 in pass one, 1 at its end, 2 in pass two, 1 at its end,
// and 2 in the bootloader pass.
progressBar1.Maximum = 3 * PortNamesArray.Length + 2; progressBar1.Minimum = 0; progressBar1.Value = 0; progressBar1.Step = 1;
nThisPort = -1; bInAutoConnect = true; bFirstTryWithProtocol = true; bTryInBootloader = false; buttonPrimaryConnect.Enabled = false; buttonRefreshPorts1.Enabled = false;
if (serialPort1.IsOpen) { serialPort1.Close(); appState = appStates.DISCONNECTED; } timerAutoConnect.Start(); } }
/// <summary>
/// Opens sPort at 8N1 with 500 ms timeouts and sets appState to CONNECTING. The rate is taken from
/// the baud box, or 57600 if it does not parse. Returns false on an IO or access exception, and
/// reports it only in verbose mode.
/// </summary>
private bool ConnectToSensor(string sPort, int nBaud, bool NoProtocol) { bool res = false;
// timer1 is stopped while the port is reconfigured and is restarted only on success; this is why
// RECONNECT starts it again itself after a failed open.
timer1.Stop(); if (serialPort1.IsOpen == true) { serialPort1.Close(); } messageQ.Clear();
try { serialPort1.PortName = sPort; sThisPortName = sPort; if (Int32.TryParse(cmbBaudRate.Text, out int tempint)) { BaudRate = tempint; serialPort1.BaudRate = tempint; } else { BaudRate = 57600; serialPort1.BaudRate = 57600; } serialPort1.Parity = System.IO.Ports.Parity.None; serialPort1.StopBits = System.IO.Ports.StopBits.One; serialPort1.DataBits = 8; serialPort1.ReadTimeout = 500; serialPort1.WriteTimeout = 500; serialPort1.Open(); appState = appStates.CONNECTING; buttonPrimaryConnect.Text = "Close"; buttonPrimaryConnect.Enabled = true; PrimaryPortComboBox.Enabled = false; PortClosing = false; res = true;
// Every successful open starts a fresh raw log and attaches it to SerialFrame, closing any
// previous one.
if (CurRawLogFile != null) { CurRawLogFile.Close(); } CurRawLogFile = new BinaryLogFile(); if (!CurRawLogFile.Open(DebugFolder, DateTime.UtcNow, out string sRawErr)) { PrintStatusConsole(sRawErr); } SerialFrame.BinaryLogFile = CurRawLogFile;
timer1.Start();
// NoProtocol is stored in SerProtocol.NoProtocolConnection, which SendCommand also reads when
// choosing a sequence number. TxCmdDisconnect resets the protocol, so CONNECTING begins a new
// connection check.
SerProtocol.NoProtocolConnection = NoProtocol; SerProtocol.TxCmdDisconnect(); return (res); } catch (System.IO.IOException ex) { if (checkBoxVerbose.Checked == true) { PrintStatusConsole(sPort + ": IO Exception " + ex.Message); } return (false); } catch (UnauthorizedAccessException ex) { lock (PortLock) { PortClosing = true; serialPort1.Close(); res = false; } if (checkBoxVerbose.Checked == true) { PrintStatusConsole(sPort + ": Unauthorised Exception " + ex.Message); } return (res); }
} private void buttonRefreshPorts1_Click(object sender, EventArgs e) { RefreshComPorts(); }
private void buttonLoadProgram_Click(object sender, EventArgs e) { StartTheUploadProcess(); }
private void buttonParamUpdate_Click(object sender, EventArgs e) { }
#region serial communication
/// <summary>
/// Runs on the serial thread. While the bootloader is active or being tried, bytes bypass
/// SerialFrame and go to the bootPacket decoder.
/// </summary>
private void serialPort1_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e) { if ((bInBootloader == true) || (bTryInBootloader == true)) { PassthroughSerialPortDataReceived();// bootloader mode..
return; } SerialFrame.SerialPortDataReceived(); }
/// <summary>
/// Reads whatever is buffered in one call and posts it to GotData on the UI thread; nothing is
/// posted if the buffer is empty or the port is closing.
/// </summary>
private void PassthroughSerialPortDataReceived() { int length = 0; byte[] dat = null;
// The read and the closes by the Close button and the error path take PortLock, and PortClosing
// skips the read, so a port being closed is not read.
lock (PortLock) { if (!PortClosing) { // Number of bytes in serial port buffer
length = serialPort1.BytesToRead; if (length > 0) { dat = new byte[length]; // Read the whole Buffer
serialPort1.Read(dat, 0, length); } } } if (dat != null) { this.BeginInvoke(SDataDlgt, new object[] { dat }); } }
/// <summary>
/// On the UI thread, bytes that arrive after both bootloader flags have been cleared are dropped.
/// </summary>
private void GotData(ref byte[] DispBytes) { if (bInBootloader == true || bTryInBootloader == true) { AddBootloaderBytes(ref DispBytes); } }
#endregion
#region bootloader comms
/// <summary>
/// btPacket is created once and kept across calls. Each complete frame is acted on by its first
/// byte, which matches the command code SendBootloaderCommand sent. The method always returns true.
/// </summary>
public bool AddBootloaderBytes(ref byte[] DispBytes) { byte[] outbuff; int ptr = 0; byte code; string sTemp = ""; UInt32 tempCRC = 0, tempCRCLen = 0;
if (btPacket == null) { btPacket = new bootPacket(); } while (ptr < DispBytes.Length) { btPacket.BuildRxFrame(ref DispBytes, ref ptr, out outbuff, ref RxFrameValid);
// Every frame in the read is decoded in turn, each call resuming at ptr. The flag is cleared
// before decoding so the next call starts with no valid frame.
if (RxFrameValid == true) { RxFrameValid = false;
if (outbuff != null) { code = outbuff[0]; switch (code) {
// Version reply: bytes 1-2 hold the bootloader version and bytes 3-4 the integrity values, with
// 0xFF marking an error. During a manual or auto search it also completes the connection. In every
// case it sets LOAD, which is how VER advances during an upload.
case 0x01: { sTemp = "Bootloader Firmware Version: " + outbuff[1].ToString() + "." + outbuff[2].ToString(); if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(sTemp); } sTemp = "Flash Integrity" + outbuff[3].ToString() + "." + outbuff[4].ToString(); if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(sTemp); } if (0xFF == outbuff[3]) { sTemp = "Main Flash Integrity Error! " + outbuff[3].ToString(); if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(sTemp); } } if (0xFF == outbuff[4]) { sTemp = "Shadow Flash Integrity Error! " + outbuff[4].ToString(); if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(sTemp); } } if (bFirstConnect == true) { bFirstConnect = false; bFoundBTD = true; PrintStatusConsole("BTD connected on Port " + serialPort1.PortName);
if (checkBoxVerbose.Checked == true) { sTemp = "Bootloader Connected Version: " + outbuff[1].ToString() + "." + outbuff[2].ToString(); BootTextDisplayAdd(sTemp); }
timerManualConnect.Stop();
progressBar1.Value = 0; appState = appStates.CONNECTED;
buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LedOn; PrintStatusConsole("Press Load Program button to start Upload"); buttonLoadProgram.Enabled = true; bConnectedViaBootloader = true; bTryInBootloader = false; } if (bInAutoConnect == true) { bInAutoConnect = false; bTryInBootloader = false; bFoundBTD = true; PrintStatusConsole("Found BTD on Port " + serialPort1.PortName);
if (checkBoxVerbose.Checked == true) { sTemp = "Bootloader Connected Version: " + outbuff[1].ToString() + "." + outbuff[2].ToString(); BootTextDisplayAdd(sTemp); }
timerAutoConnect.Stop(); progressBar1.Value = 0; bConnectedViaBootloader = true;
buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LedOn;
PrintStatusConsole("Press Load Program button to start Upload"); buttonLoadProgram.Enabled = true; appState = appStates.CONNECTED; } bootState = bootStates.LOAD; } break;
// The erase is confirmed, so PROG starts with stateInit set, and its next tick sends the first hex
// block.
case 0x02: { sTemp = "Flash Erased"; BootTextDisplayAdd(sTemp); // move on...
bootState = bootStates.PROG; stateInit = true; labelBootStatus.Text = sTemp; progressBar1.Value = progressBar1.Maximum; } break;
// The device CRC is in bytes 2-5, least significant first: bytes 78 56 34 12 give 0x12345678. It
// is compared with the CRC HexManager computes. A match moves to READPROT; a mismatch sets VER
// without setting stateInit, so the next version request waits for VER's 120 s timeout.
case 0x04: { uint CalcCRC = 0;
// get the CRC from the response..
uint CRC = (((uint)outbuff[5]) << 24) & 0xFF000000; CRC |= (((uint)outbuff[4] << 16) & 0x00FF0000); CRC |= (((uint)outbuff[3] << 8) & 0x0000FF00); CRC |= ((uint)outbuff[2] & 0x000000FF);
// now calc the crc of the flash..
Hex.VerifyFlash(ref tempCRC, ref tempCRCLen, ref CalcCRC);
if (CRC == CalcCRC) { sTemp = "Verification successful, CRC = 0x" + CRC.ToString("X") + ", CalcCRC= 0x" + CalcCRC.ToString("X") + ", CRCLen = 0x" + tempCRCLen.ToString("X");
if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(sTemp); } else { BootTextDisplayAdd("Verification successful"); } labelBootStatus.Text = "Verification successful"; bootState = bootStates.READPROT; stateInit = true; } else { sTemp = "Verification failed, CRC = 0x" + CRC.ToString("X") + ", CalcCRC= 0x" + CalcCRC.ToString("X") + ", CRCLen = 0x" + tempCRCLen.ToString("X"); BootTextDisplayAdd(sTemp); labelBootStatus.Text = "Verification failed"; bootState = bootStates.VER;
} } break;
// Reports the result of reloading the previous flash, where 0xFF in byte 1 means it failed; no
// state changes.
case 0x05: { if (0xFF == outbuff[1]) { sTemp = "Reload Previous Flash Failed"; BootTextDisplayAdd(sTemp); labelBootStatus.Text = "Reload Previous Flash failed"; } else { sTemp = "Reload Previous Flash successful"; BootTextDisplayAdd(sTemp); labelBootStatus.Text = "Reload Previous Flash successful"; } } break;
// A non-zero byte 1 is a device error; no further block is sent, and PROG's timeout ends the
// upload. Otherwise ResetHexFilePtr is cleared so reading continues, and the next block goes out
// at once. A false return means no records remain, so programming ends and VERIFY begins.
case 0x03: { if (outbuff[1] != 0) { sTemp = "Programming Error : " + outbuff[1].ToString("X"); BootTextDisplayAdd(sTemp); } else { ResetHexFilePtr = false; if (SendBootloaderCommand(0x03) == false) { sTemp = "Programming completed"; stateInit = true; bootState = bootStates.VERIFY;
BootTextDisplayAdd(sTemp); labelBootStatus.Text = sTemp; setupMonitor.Restart(); } else { // send another prog command more data to process
setupMonitor.Restart(); nBootloaderTimout = 0; } } } break;

// On a successful jump, bytes go back to SerialFrame and appState moves to EEPROM at ENTER.
case 0x07: { if (0xFF == outbuff[1]) { sTemp = "Cannot Jump to Application"; BootTextDisplayAdd(sTemp); } else { sTemp = "Jump to Application successful"; if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(sTemp); } labelBootStatus.Text = sTemp; bInBootloader = false; bootState = bootStates.ENTER; appState = appStates.EEPROM; eeState = eepromStates.ENTER; } } break; } } } }
return (true); }
private void BootTextDisplayAdd(String Txt) { PrintStatusConsole(Txt); }
/// <summary>
/// Appends a line and drops the oldest once more than TER_LINES (40) are held. It scrolls so the
/// newest line shows and echoes the text to the console. It must run on the UI thread because it
/// touches the control.
/// </summary>
private void PrintStatusConsole(string s, bool bClearFirst = false) { if (bClearFirst) { listBoxResponses.Items.Clear(); } listBoxResponses.Items.Add(s);
if (TER_LINES < listBoxResponses.Items.Count) { listBoxResponses.Items.RemoveAt(0); } listBoxResponses.SelectedItem = listBoxResponses.Items.Count; listBoxResponses.TopIndex = listBoxResponses.Items.Count - 1; Console.WriteLine(s);
}
/// <summary>
/// Runs on the serial thread; the error is traced there and shown on the UI thread through
/// BeginInvoke.
/// </summary>
private void serialPort1_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e) { Trace.WriteLine("Serial Error: " + e.EventType.ToString()); this.BeginInvoke(SErrorDlgt, new object[] { e }); }
private void Serial_Error(ref System.IO.Ports.SerialErrorReceivedEventArgs e) { lblSerStatus.Text = e.EventType.ToString(); }
#endregion
#region general application control
private void timer1_Tick(object sender, EventArgs e) { App_Tasks(); }
/// <summary>
/// In CONNECTING, the method polls SerialFrame and SerProtocol's init check until the protocol
/// connects; bootloader attempts are skipped because their bytes never reach SerialFrame. After a
/// flash, a new connection goes straight to the EEPROM steps. Otherwise it sends GetStatus, whose
/// reply starts INIT.
/// </summary>
private void App_Tasks() { switch (appState) { default: break; case appStates.CONNECTING: if (bTryInBootloader == false) { SerialFrame.MessageProcess(); if (SerProtocol.TxCmdIsConnected()) { appState = appStates.CONNECTED; if (true == bStartingEEPROMUpdate) { appState = appStates.EEPROM; eeState = eepromStates.ENTER; } else { GetStatus(); } } else { SerProtocol.TxCmdInitCheck(); } } break;
// CONNECTED keeps servicing messages and resends. It falls back to CONNECTING if the protocol
// drops and to DISCONNECTED if the port has closed.
case appStates.CONNECTED: if (bInBootloader) { SerProtocol.TxCmdDisconnect(); CommentryLogOutput?.WriteLine("BTD-Disconnected: In bootloader"); appState = appStates.CONNECTING; } else { SerialFrame.MessageProcess(); SerProtocol.TxCmdResendCheck();
if (SerProtocol.TxCmdIsConnected() == false) { CommentryLogOutput?.WriteLine("BTD-Disconnected: Protocol error detected"); appState = appStates.CONNECTING; } else if (serialPort1.IsOpen == false) { SerProtocol.TxCmdDisconnect(); CommentryLogOutput?.WriteLine("BTD-Disconnected: Found serial port closed"); appState = appStates.DISCONNECTED; }
} break;

case appStates.INIT: Init_Process(); break;

case appStates.UPLOAD: Boot_Process(); break;

case appStates.EEPROM: EEPROM_Process(); break;

case appStates.IDLE: break;

case appStates.DISCONNECTED: break; } }
/// <summary>
/// Step 0 waits the 2 * hwCounterVal ticks set by the status message, then requests the version.
/// Step 1 services messages and resends every 15 s. UpdateVersionInfo either leaves INIT or moves
/// initState to 2, where nothing more happens.
/// </summary>
private void Init_Process() { switch (initState) { // firstly request the VERSIONINFO response
// counter is tested only after the decrement, so it must be positive on entry for the request to
// go out.
case 0: counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; SerialFrame.MessageProcess(); initState++; stateInit = true; counter = 10 * hwCounterVal; GetVersionInfo(); } break;
// wait for the response and repeat the request if it does not arrive
case 1: if (stateInit == true) { counter--; if (counter == 0) { stateInit = false; SerialFrame.MessageProcess(); setupMonitor.Restart(); } } else { SerialFrame.MessageProcess(); }
if (setupMonitor.ElapsedMilliseconds > 15000) { GetVersionInfo();
setupMonitor.Restart(); } break;
// the response will kick the sampling off and the state engine on...
default: break; } }

/// <summary>
/// Each tick tries one port and then restarts the timer, so each port has one interval to answer; a
/// valid reply stops the timer in ProcessCommand or AddBootloaderBytes. Pass one uses the protocol,
/// pass two sets NoProtocolConnection, and pass three also sends a bootloader version request.
/// </summary>
private void timerAutoConnect_Tick(object sender, EventArgs e) { timerAutoConnect.Stop(); if (serialPort1.IsOpen) { PortClosing = true; serialPort1.Close(); appState = appStates.DISCONNECTED; } if (bFirstTryWithProtocol) { if ((nThisPort + 1) < PortNamesArray.Length)
{ nThisPort++; progressBar1.Value += 1; string p = PortNamesArray[nThisPort];
if (checkBoxVerbose.Checked) PrintStatusConsole("Try Port " + p);
if ((ConnectToSensor(p, BaudRate, false)) && (serialPort1.IsOpen)) { PortClosing = false;
if (bTryInBootloader) { SendBootloaderCommand(0x01); } }
// After the protocol pass, the scan starts again from the first port for the no-protocol pass.
timerAutoConnect.Start(); } else { if (checkBoxVerbose.Checked) { PrintStatusConsole("Searching for BTD-200, Please wait"); } bFirstTryWithProtocol = false;
progressBar1.Value += 1; nThisPort = -1; timerAutoConnect.Start(); } return; }
if ((nThisPort + 1) < PortNamesArray.Length) { nThisPort++; progressBar1.Value += 1; string p = PortNamesArray[nThisPort];
if (checkBoxVerbose.Checked) PrintStatusConsole("Try Port " + p);
if ((ConnectToSensor(p, BaudRate, true)) && (serialPort1.IsOpen)) { PortClosing = false;
if (bTryInBootloader) { SendBootloaderCommand(0x01); } }
timerAutoConnect.Start(); } else { // tried all ports so now retry ports and attempt to go into the bootloader and then determine the version...
// After the second pass, bTryInBootloader is set, so replies in the third pass go to
// AddBootloaderBytes.
if (bTryInBootloader == false) { progressBar1.Value += 1; if (checkBoxVerbose.Checked == true) PrintStatusConsole("Try in Bootloader, Please Wait");
nThisPort = -1; bTryInBootloader = true; bConnectedViaBootloader = false; bInAutoConnect = true; timerAutoConnect.Start(); } else { // nothing works so we can't find anything
// All three passes have failed, so the controls are restored and every flag is reset.
progressBar1.Value = 0; PrintStatusConsole("BTD-200 not found. Check that the server has been stopped"); buttonPrimaryConnect.Text = "Connect"; buttonPrimaryConnect.Enabled = true; PrimaryPortComboBox.Enabled = true; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LEDOff; buttonRefreshPorts1.Enabled = true;
InitialiseVars(); } } }
/// <summary>
/// Command layout: return address in byte 0, command ID low then high in bytes 1-2, message number
/// in byte 3, payload from byte 4. Clearing bExpectResponse leaves the next status message unACKed.
/// </summary>
private void GetStatus() { byte[] bycmd = new byte[6];
bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x03; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = 0x00; bycmd[5] = 0x00; bExpectResponse = false; SendCommand(bycmd); }
private void timerBootloader_Tick(object sender, EventArgs e) { timerBootloader.Stop(); }
/// <summary>
/// The port is closed the same way as with the Close button, and then the raw log is closed.
/// </summary>
private void BTD200FirmwareUpdate_FormClosing(object sender, FormClosingEventArgs e) { if (serialPort1.IsOpen) { lock (PortLock) { PortClosing = true; serialPort1.Close(); } }
if (CurRawLogFile != null) { CurRawLogFile.Close(); CurRawLogFile = null; SerialFrame.BinaryLogFile = CurRawLogFile; } }
/// <summary>
/// Only in verbose mode, the line is added with the same 40-line limit as PrintStatusConsole.
/// </summary>
public void AddDataToResponseBox(string sData) { if (bExtraOutput) { lock (listBoxResponses) { listBoxResponses.Items.Add(sData); if (TER_LINES < listBoxResponses.Items.Count) { listBoxResponses.Items.RemoveAt(0); } listBoxResponses.SelectedItem = listBoxResponses.Items.Count; listBoxResponses.TopIndex = listBoxResponses.Items.Count - 1; } } }
/// <summary>
/// The label changes only if it currently reads Entering Bootloader.
/// </summary>
private void TxCmdDisconnectedHandler(object sender, EventArgs e) { if (labelBootStatus.Text == "Entering Bootloader") { labelBootStatus.Text = "Enter Bootloader Failed"; AddDataToResponseBox(labelBootStatus.Text); } }
/// <summary>
/// Builds one frame in Buff: command byte, payload, then a 16-bit FCS with the low byte first. It
/// is sent between 0x01 and 0x04, with 0x10 inserted before any 0x01, 0x04 or 0x10 inside it.
/// Returns false without sending for an unknown command or an unfillable block; otherwise it
/// returns true, even if the port is closed.
/// </summary>
private bool SendBootloaderCommand(byte cmd) { BratevelCRC CRC = new BratevelCRC(); uint ptr = 0; int bptr = 0; UInt32 PrgAddr = 0; UInt32 CRCLen = 0; UInt32 PrgCRC = 0; UInt32 hexbytesread = 0; UInt32 BytesToRead = 10; byte[] HexArray = new byte[255]; UInt32 HexArraySize = 255;
LastBootCommand = cmd;
switch (cmd) { case 0x01: Buff[ptr++] = cmd; break;

case 0x02: Buff[ptr++] = cmd; break;

case 0x05: Buff[ptr++] = cmd; break;
// now the data for the command
case 0x03: Buff[ptr++] = cmd;

if (Hex == null) { return (false); }
// When ResetHexFilePtr is set, the file is rewound before reading; a failed rewind sends nothing.
if ((ResetHexFilePtr == true) && (Hex.ResetHexFilePointer() == false)) { labelBootStatus.Text = "Error Resetting hex File Ptr"; BootTextDisplayAdd(labelBootStatus.Text); return (false); }
// A block is one hex record plus up to ten more. An empty first read means the file is exhausted,
// and the false return ends programming; empty reads among the further ten are skipped.
hexbytesread = Hex.GetNextHexRecord(ref HexArray, HexArraySize); if (hexbytesread == 0) { labelBootStatus.Text = "GetNext Hex Record returns 0"; if (checkBoxVerbose.Checked == true) { BootTextDisplayAdd(labelBootStatus.Text); } return (false); } else { for (int i = 0; i < hexbytesread; i++) { Buff[ptr++] = HexArray[i]; } } for (; (BytesToRead > 0); BytesToRead--) { hexbytesread = Hex.GetNextHexRecord(ref HexArray, HexArraySize); if (hexbytesread == 0) { labelBootStatus.Text = "GetNext Hex Record returns 0"; } else { for (int i = 0; i < hexbytesread; i++) { Buff[ptr++] = HexArray[i]; } } }
// ptr here is the block's length including the command byte, without the FCS.
labelHexLineNo.Text = "Line:," + Hex.HexCurrLineNo.ToString() + ", Hex Buffer length = ," + ptr.ToString(); break;
case 0x04: // verify flash
// The start address, length and CRC from VerifyFlash are each written as four bytes, least
// significant first, giving 13 bytes with the command.
Buff[ptr++] = cmd; Hex.VerifyFlash(ref PrgAddr, ref CRCLen, ref PrgCRC); Buff[ptr++] = (byte)(PrgAddr); Buff[ptr++] = (byte)(PrgAddr >> 8); Buff[ptr++] = (byte)(PrgAddr >> 16); Buff[ptr++] = (byte)(PrgAddr >> 24);

Buff[ptr++] = (byte)(CRCLen); Buff[ptr++] = (byte)(CRCLen >> 8); Buff[ptr++] = (byte)(CRCLen >> 16); Buff[ptr++] = (byte)(CRCLen >> 24);

Buff[ptr++] = (byte)(PrgCRC); Buff[ptr++] = (byte)(PrgCRC >> 8); Buff[ptr++] = (byte)(PrgCRC >> 16); Buff[ptr++] = (byte)(PrgCRC >> 24);
break;

case 0x06: Buff[ptr++] = cmd; Buff[ptr++] = 0x01; break;
// jump to main flash
case 0x07: Buff[ptr++] = cmd; break;

default: return (false); }

// The FCS covers only the unstuffed command and payload. Example: Buff 02 with FCS 0x1001 becomes
// 02 01 10 and is sent as 01 02 10 01 10 10 04.
ushort fcs = CRC.MakeFcs(ref Buff, ptr); Buff[ptr++] = (byte)fcs;
Buff[ptr++] = (byte)(fcs >> 8);


TxPacket[bptr++] = 0x01;
for (int i = 0; i < ptr; i++) { if ((Buff[i] == 0x01) || (Buff[i] == 0x04) || (Buff[i] == 0x10)) { TxPacket[bptr++] = 0x10; } TxPacket[bptr++] = Buff[i]; } TxPacket[bptr++] = 0x04;
if (serialPort1.IsOpen == true) { serialPort1.Write(TxPacket, 0, bptr); }
return (true); }
/// <summary>
/// Byte 4 is the sender's address, and the reply address is rebuilt from it before anything is
/// sent. Byte 7 is the message number echoed in ACKs, and byte 8 is the module index.
/// </summary>
public void ProcessCommand(ushort CommandID, int messageSeqNo, byte[] Message) { String sDebugMessage = ""; byte byNetworkAddress = Message[4];
CreateReturnNetworkByte(byNetworkAddress);
// The message is named by its high byte when RxCommands has an entry; otherwise the ID is shown in
// hex.
sDebugMessage = "RX:, "; if ((CommandID >> 8) < ConstantStrings.RxCommands.Length) { sDebugMessage += ConstantStrings.RxCommands[(CommandID >> 8)]; } else { sDebugMessage += "0x" + CommandID.ToString("X4"); }
if (CommandID == 0x0100) { byte modLaser = Message[8]; sDebugMessage += ("- " + ConstantStrings.ModuleNames[modLaser]); }
if (checkBoxVerbose.Checked == true) { PrintStatusConsole(sDebugMessage); }
Console.WriteLine("app state=" + appState.ToString() + " initstate=" + initState.ToString() + " bootstate=" + bootState.ToString() + " eestate=" + eeState.ToString()); Console.WriteLine(sDebugMessage);
// Status messages 0x0200 and 0x1F00 are ACKed unless bExpectResponse was cleared by the last
// command sent. In that case one goes unACKed and the flag is set again.
switch (CommandID) {
case 0x0100: SendStatus(Message[7], Message[8]); break;

case 0x0200:
// A status message during a search completes it: the timers stop, INIT starts at step 0 with 2 *
// hwCounterVal ticks, and a stop-sampling command is sent.
case 0x1F00: if ((appState == appStates.CONNECTED) && ((bInAutoConnect == true) || (bFirstConnect == true))) { bFoundBTD = true; timerAutoConnect.Stop(); timerManualConnect.Stop(); if (bInAutoConnect == true) { PrintStatusConsole("Found BTD on port " + PortNamesArray[nThisPort]); } else { if (bFirstConnect == true) { PrintStatusConsole("BTD connected on Port " + serialPort1.PortName); } } bInAutoConnect = false; bFirstConnect = false; progressBar1.Value = 0; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LedOn; bInInitProcess = true; appState = appStates.INIT; initState = 0; stateInit = true; counter = 2 * hwCounterVal; StopSampling(); }
// Byte 18 gives the mode: 0 is maintenance, 1 is sampling, and anything else is unknown. It also
// sets bSampling, which ChangeEEPROM and SendNVOK check.
if (Message[18] == 0) { lblStatusMode.Text = "MAINTENANCE";
bSampling = false; } else if (Message[18] == 1) { lblStatusMode.Text = "SAMPLING";
bSampling = true; } else { lblStatusMode.Text = "UNKNOWN";
} if (bExpectResponse == true) { SendACK(CommandID, Message[7]); } else { bExpectResponse = true; } break;

// These messages set bSampling before the ACK, so the ACK's byte 10 reports sampling.
case 0x0300: bSampling = true; SendACK(CommandID, Message[7]); break;

case 0x0400: bSampling = true; SendACK(CommandID, Message[7]); break;

case 0x0500: SendACK(CommandID, Message[7]); break;

// 0x0700 advances the EEPROM steps ENTER to STOP, PROGVER to CHANGE and CHANGE to SETOK, re-arming
// stateInit each time. Outside EEPROM it ends the session when no update was needed. It is never
// ACKed.
case 0x0700: if (appState == appStates.EEPROM) { if (eeState == eepromStates.ENTER) { eeState = eepromStates.STOP; stateInit = true; } else if (eeState == eepromStates.PROGVER) { eeState = eepromStates.CHANGE; stateInit = true; } else if (eeState == eepromStates.CHANGE) { eeState = eepromStates.SETOK; stateInit = true; } } else if (bNoUpdateRequired == true) { PrintStatusConsole("Please Close the Program"); buttonPrimaryConnect.Text = "Connect"; buttonPrimaryConnect.Enabled = true; PrimaryPortComboBox.Enabled = true; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LEDOff; buttonRefreshPorts1.Enabled = true; CloseConnection(false); } break;

case 0x0A00: UpdateVersionInfo(ref Message); break;

case 0x0F00: SendACK(CommandID, Message[7]); break;

case 0x1C00: SendACK(CommandID, Message[7]); break;
} }
/// <summary>
/// Reads bit 0 as address, bits 1-2 as interface, bits 3-4 as channel and bits 5-7 as image. Images
/// 4-7 map to 0. Example: 0x2B gives address 1, interface 1, channel 1, image 1, and the return
/// byte 1 + 2 + 8 + 32 = 0x2B.
/// </summary>
private void CreateReturnNetworkByte(byte byNetworkAddress) { byte byThisAddress = (byte)(byNetworkAddress & 0x01); byte byThisInterface = (byte)((byNetworkAddress & 0x06) >> 1); byte byThisChannel = (byte)((byNetworkAddress & 0x18) >> 3); byte byThisImage = (byte)((byNetworkAddress & 0xE0) >> 5);
byte otherInterface = 0, otherImage = 0;
switch (byThisInterface) { case 0: otherInterface = 0; break; case 1: otherInterface = 1; break; case 2: otherInterface = 2; break; case 3: otherInterface = 3; break; default: otherInterface = 0; break; } switch (byThisImage) { case 0: otherImage = 0; break; case 1: otherImage = 1; break; case 2: otherImage = 2; break; case 3: otherImage = 3; break; }

// The reply byte places image at bit 1 and interface at bit 5, which are the opposite positions
// from where they were read.
byNetworkReturnAddress = byThisAddress; byNetworkReturnAddress += (byte)(otherImage << 1); byNetworkReturnAddress += (byte)(byThisChannel << 3); byNetworkReturnAddress += (byte)(otherInterface << 5); }
/// <summary>
/// The ACK carries the acknowledged command ID in bytes 4-5, low byte first, the sampling state in
/// byte 10, and zero CRC bytes. It is sent as a response, so ACKing 0x0200 with message number 0x47
/// uses sequence 7.
/// </summary>
private void SendACK(ushort CommandID, byte msgno) { byte[] outpack = new byte[16]; outpack[0] = byNetworkReturnAddress; outpack[1] = 0x01; outpack[2] = 0x00; outpack[3] = msgno; outpack[4] = (byte)(CommandID); outpack[5] = (byte)(CommandID >> 8); outpack[6] = 0x06; outpack[7] = 0x01; outpack[8] = 0x00; outpack[9] = 0x00; if (bSampling == true) { outpack[10] = 0x01; } else { outpack[10] = 0x00; } outpack[11] = 0x00; outpack[12] = 0x00; outpack[13] = 0x00; outpack[14] = 0x00; // crc
outpack[15] = 0; // crc not required as is stripped off before processing
SendCommand(outpack, false); } // send an unsolicited status message
/// <summary>
/// The reply is command 0x0002 with the same message number and the module number in byte 6.
/// </summary>
private void SendStatus(byte msgno, byte byModuleNo) { byte[] outpack = new byte[12]; outpack[0] = byNetworkReturnAddress; outpack[1] = 0x02; outpack[2] = 0x00;
outpack[3] = msgno;
outpack[4] = 0x00; outpack[5] = 0x01;
outpack[6] = byModuleNo; outpack[7] = 0x00; outpack[8] = 0x00; outpack[9] = 0x00; outpack[10] = 0x00; outpack[11] = 0x00; // strip off before processing
SendCommand(outpack, false); }

/// <summary>
/// Refused while in the bootloader. The ID is rebuilt from bytes 1-2, so 0x0C, 0x00 gives 0x000C,
/// and the payload is everything from byte 4.
/// </summary>
private void SendCommand(byte[] bycmd, bool ExpectReply = true) { ushort CmdID; byte[] pData;

if (bInBootloader == true) { PrintStatusConsole("Command not allowed in bootloader"); return; }

CmdID = Convert.ToUInt16(bycmd[2]); CmdID <<= 8; CmdID += Convert.ToUInt16(bycmd[1]);


// Strip out command ID and seq no to build data

pData = new byte[bycmd.Length - 4];
Array.Copy(bycmd, 4, pData, 0, pData.Length);

// Responses use the received message number: its low six bits become the sequence, so 0x85 gives
// 5, or the whole byte is used when NoProtocolConnection is set.
if (ExpectReply == true) { SerProtocol.SendCommand(CmdID, pData); } else { byte MessageNumber = bycmd[3]; int Sequence = MessageNumber & 0x3F; if (SerProtocol.NoProtocolConnection == true) { Sequence = MessageNumber; } SerProtocol.SendResponse(CmdID, Sequence, pData); } }
/// <summary>
/// Reads the command ID little-endian at byte 5 and names it from TxCommands.
/// </summary>
private void Message_Sent(byte[] Message) { string sCommand = "TX:,"; UInt16 CmdID = BitConverter.ToUInt16(Message, 5);

sCommand = "TX:, " + ConstantStrings.TxCommands[CmdID];

if (CmdID == 0x02) { byte modLaser = Message[10]; sCommand += (" - " + ConstantStrings.ModuleNames[modLaser]); }

if (checkBoxVerbose.Checked == true) { PrintStatusConsole(sCommand); }

Console.WriteLine(sCommand); }
#endregion
#region general functions
/// <summary>
/// Busy-waits while pumping messages, so timers and events keep running during the wait.
/// </summary>
public void Wait(int ms) { DateTime Start = DateTime.Now;
while ((DateTime.Now - Start).TotalMilliseconds < ms) { Application.DoEvents(); } }

/// <summary>
/// Requests version info with command 0x000C; incoming 0x0A00 messages carry the version and go to
/// UpdateVersionInfo.
/// </summary>
private void GetVersionInfo() { byte[] bycmd = new byte[6];

bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x0C; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = 0x00; bycmd[5] = 0x00; bExpectResponse = false; SendCommand(bycmd); }
private byte byLWMsgNo = 0x80; // range to range 0x80 To 0xBF
/// <summary>
/// Returns the current number, then advances it within 0x80-0xBF, so after 0xBF the next number is
/// 0x80. The low six bits give sequences 0-63.
/// </summary>
private byte GetLWMessageNumber() { byte msgno;
msgno = byLWMsgNo; byLWMsgNo++; if (byLWMsgNo >= 0xC0) { byLWMsgNo = 0x80; }
return (msgno); }
/// <summary>
/// Messages of 36 bytes or more carry the version in bytes 8-11 and two 12-byte text fields in
/// bytes 12-23 and 24-35. NULs are dropped from the first field and kept in the second. A shorter
/// message leaves CurrentVersion unchanged, but the checks below still run.
/// </summary>
private void UpdateVersionInfo(ref byte[] Message) { string Temp = "V";

if (Message.Length >= 36) { CurrentVersion.major = Message[8]; CurrentVersion.minor = Message[9]; CurrentVersion.alpha = Message[10]; CurrentVersion.beta = Message[11];

Temp += Message[8].ToString("D2") + "."; Temp += Message[9].ToString("D2") + "."; Temp += Message[10].ToString("D2") + "."; Temp += (Message[11].ToString("D2"));
lblCurVersion.Text = Temp; Temp += ", "; int ptr = 12; char code = ' ';
for (int i = 0; i < 12; i++) { code = Convert.ToChar(Message[ptr]); ptr++; if (code != 0) { Temp += code; } }
Temp += ", "; for (int i = 0; i < 12; i++) { code = Convert.ToChar(Message[ptr]); ptr++; Temp += code; }

if (checkBoxVerbose.Checked == true) { PrintStatusConsole(Temp); } }
// In INIT, an equal version means no update: sampling restarts and the next 0x0700 closes the
// connection. Otherwise Load Program is enabled and INIT stops requesting.
if (appState == appStates.INIT) { // check versions..
if ((CurrentVersion.major == VerToLoad.major) && (CurrentVersion.minor == VerToLoad.minor) && (CurrentVersion.alpha == VerToLoad.alpha) && (CurrentVersion.beta == VerToLoad.beta)) { PrintStatusConsole("BTD-200 Firmware does not need updating"); appState = appStates.CONNECTED; StartSampling(1); bNoUpdateRequired = true; }
else { PrintStatusConsole("Press Load Program button to start Upload"); buttonLoadProgram.Enabled = true;
initState++; }
} else if (appState == appStates.EEPROM) { stateInit = true; counter = 5 * hwCounterVal;
// In EEPROM, the version reply re-arms PROGVER with 5 * hwCounterVal ticks, about half a second.
eeState = eepromStates.PROGVER; } }
/// <summary>
/// Sends stop-sampling (0x0006) and sets maintenance locally without waiting for the device.
/// </summary>
private void StopSampling() { byte[] bycmd = new byte[6];

bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x06; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = 0x00; bycmd[5] = 0x00; bExpectResponse = false; SendCommand(bycmd);
// do a double check
bSampling = false; lblStatusMode.Text = "MAINTENANCE"; }
/// <summary>
/// Sends start-sampling (0x0007) with byStartState as the first payload byte, and marks sampling
/// locally.
/// </summary>
private void StartSampling(byte byStartState) { byte[] bycmd = new byte[8];

bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x07; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = byStartState; bycmd[5] = 0x00; bycmd[6] = 0x00; bycmd[7] = 0x00; bExpectResponse = false; SendCommand(bycmd);
// do a double check
bSampling = true; lblStatusMode.Text = "SAMPLING"; }
#endregion
#region updating code

/// <summary>
/// A protocol connection first asks the application to enter the bootloader after 2 * hwCounterVal
/// ticks. A bootloader connection goes straight to VER and waits about 3 s before requesting the
/// version.
/// </summary>
private void StartTheUploadProcess() { if (bConnectedViaBootloader == false) { bootState = bootStates.ENTER; counter = 2 * hwCounterVal; // do the start seq..
} else { bootState = bootStates.VER; counter = 30 * hwCounterVal; // longer for version response..
bInBootloader = true; progressBar1.Maximum = 100; progressBar1.Value = 0; }

stateInit = true; appState = appStates.UPLOAD; buttonLoadProgram.Enabled = false; buttonPrimaryConnect.Enabled = false; buttonRefreshPorts1.Enabled = false; PrintStatusConsole("Starting Upload Process, Please Wait"); Console.WriteLine("Start Upload Process, BootState = " + bootState.ToString()); }
/// <summary>
/// In order: ENTER sends enter-bootloader and VER asks the bootloader version. LOAD reads
/// BTD200.hex from the executable's folder and ERASE erases. PROG sends blocks paced by
/// acknowledgements and VERIFY compares CRCs. READPROT and RUNAPP send without waiting for replies,
/// and RECONNECT reopens the port. VER and ERASE resend after 120 s.
/// </summary>
private void Boot_Process() { switch (bootState) { default: break;

// SendEnterBootloader sets bInBootloader, so bytes received from now on go to AddBootloaderBytes.
case bootStates.ENTER: counter--; if (counter == 0) { SendEnterBootloader(); buttonLoadProgram.Enabled = false; bootState = bootStates.VER; counter = 30 * hwCounterVal; stateInit = true; timerBootloader.Start(); } break;
// wait for the version response then we can load the files
// this is set the bInbootloader flag..
case bootStates.VER: if (stateInit == true) { counter--; if (counter == 0) { stateInit = false; setupMonitor.Restart(); Check_BL_Version(); progressBar1.Minimum = 0; progressBar1.Maximum = 20; progressBar1.Value = 0; progressBar1.Step = 1; counter = 20 * hwCounterVal; nBootloaderTimout = 0; } } if (setupMonitor.ElapsedMilliseconds > 120000) { nBootloaderTimout++; Check_BL_Version(); setupMonitor.Restart();
} break;
// load the hex file
case bootStates.LOAD: counter--; if (counter == 0) { string sFilePath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); sFilePath += "\\BTD200.hex"; if (Hex == null) { Hex = new HexManager(); } if (Hex.LoadHexFile(sFilePath)) { PrintStatusConsole("HEX File Loaded"); Hex.ResetHexFilePointer();
// LOAD counted down the 20 * hwCounterVal that VER set when it asked for the version. After
// loading, ERASE waits about 1 s.
progressBar1.Minimum = 0; progressBar1.Maximum = 3; progressBar1.Value = 0; progressBar1.Step = 1; bootState = bootStates.ERASE; stateInit = true; counter = 10 * hwCounterVal; nBootloaderTimout = 0; } else { PrintStatusConsole("ERROR Loading Hex File - Restart Program"); } } break;
case bootStates.ERASE: // go and erase the flash and do a blank check...
// The erase goes out when counter reaches zero, and the 0x02 reply moves to PROG.
if (stateInit == true) { counter--; if (counter == 0) { stateInit = false;

if (checkBoxVerbose.Checked == true) PrintStatusConsole("Erasing Flash, Please Wait");
progressBar1.Minimum = 0; progressBar1.Maximum = 20; progressBar1.Value = 0; progressBar1.Step = 1; setupMonitor.Restart(); nBootloaderTimout = 0; SendBootloaderCommand(0x02); } } if (setupMonitor.ElapsedMilliseconds > 120000) { nBootloaderTimout++; SendBootloaderCommand(0x02); setupMonitor.Restart();
} break;
// The first tick sizes the progress bar to the file's line count and sends the first block;
// AddBootloaderBytes sends the rest and restarts setupMonitor on each reply. More than three 10 s
// waits without a reply, about 40 s, abandon the upload.
case bootStates.PROG: if (stateInit == true) { stateInit = false; progressBar1.Minimum = 0; progressBar1.Maximum = (int)Hex.HexTotalLines; progressBar1.Value = 0; progressBar1.Step = 1; PrintStatusConsole("Programming Flash, Please Wait"); bFinishedProg = false; setupMonitor.Restart(); SendBootloaderCommand(0x03); counter = 5 * hwCounterVal; nBootloaderTimout = 0; } else if (setupMonitor.ElapsedMilliseconds > 10000) { nBootloaderTimout++; setupMonitor.Restart();
if (nBootloaderTimout > 3) { PrintStatusConsole("No response from Sensor - Restart the program"); setupMonitor.Stop(); buttonPrimaryConnect.Text = "Connect"; buttonPrimaryConnect.Enabled = true; PrimaryPortComboBox.Enabled = true; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LEDOff; buttonRefreshPorts1.Enabled = true; CloseConnection(false); } } progressBar1.Value = (int)Hex.HexCurrLineNo; break;
// Counts down the 5 * hwCounterVal that PROG left, then sends verify, which is resent every 120 s.
// The 0x04 reply moves to READPROT or VER.
case bootStates.VERIFY: if (stateInit == true) { counter--; if (counter == 0) { if (checkBoxVerbose.Checked == true) PrintStatusConsole("Verifying Flash, Please Wait");
bFinishedProg = true; progressBar1.Minimum = 0; progressBar1.Maximum = 3; progressBar1.Value = 0; progressBar1.Step = 1; SendBootloaderCommand(0x04); setupMonitor.Restart();
stateInit = false; counter = 5 * hwCounterVal; } } else if (bFinishedProg == false) { progressBar1.Value = (int)Hex.HexCurrLineNo; } if (setupMonitor.ElapsedMilliseconds > 120000) { SendBootloaderCommand(0x04); setupMonitor.Restart(); } break;
// Sends read protection once the 5 * hwCounterVal left by VERIFY runs out, then moves to RUNAPP
// with no reply awaited.
case bootStates.READPROT: setupMonitor.Stop(); if (stateInit == true) { counter--; if (counter == 0) { if (checkBoxVerbose.Checked == true) PrintStatusConsole("Set Read Protection"); stateInit = false; timerBootloader.Stop(); SendBootloaderCommand(0x06); counter = 5 * hwCounterVal; bootState = bootStates.RUNAPP; stateInit = true; } } break;

// The port is closed right after the jump command is written. RECONNECT reopens it after 25 *
// hwCounterVal ticks, about 2.5 s at the 10 ms timer, and again as long after each failed open.
case bootStates.RUNAPP: if (stateInit == true) { counter--; if (counter == 0) { stateInit = false; if (checkBoxVerbose.Checked == true) { PrintStatusConsole("Run App, Exit bootloader"); } else { PrintStatusConsole("Command issued to run application"); } bInBootloader = false; progressBar1.Value = 0; SendBootloaderCommand(0x07); if (Hex != null) { Hex.CloseHexFile(); } bootState = bootStates.RECONNECT; stateInit = true; counter = 25 * hwCounterVal; CloseConnection(false); } } break;

// Reopening with the protocol sets CONNECTING. bStartingEEPROMUpdate then sends App_Tasks to
// EEPROM instead of INIT once the protocol connects.
case bootStates.RECONNECT: if (stateInit == true) { counter--; if (counter == 0) { stateInit = false; if (checkBoxVerbose.Checked == true) PrintStatusConsole("Restart Comms");
// A failed open retries after another 25 * hwCounterVal ticks. timer1 must be restarted because
// ConnectToSensor stopped it.
bInBootloader = false; progressBar1.Value = 0; if (ConnectToSensor(sThisPortName, 57600, false) == false) { stateInit = true; counter = 25 * hwCounterVal; timer1.Start(); break; }
// CONNECTING leaves counter untouched, so these 25 * hwCounterVal ticks become the delay that
// EEPROM's ENTER step counts down.
stateInit = true; counter = 25 * hwCounterVal; bInBootloader = false; bStartingEEPROMUpdate = true; bootState = bootStates.ENTER; // now that the protocol is updated the eeprom update should happen
} } break; } }
/// <summary>
/// Asks the bootloader version with 0x01, and the reply moves bootState to LOAD.
/// </summary>
private void Check_BL_Version() { if (checkBoxVerbose.Checked == true) PrintStatusConsole("Get Bootloader Version, Please Wait");
progressBar1.Minimum = 0; progressBar1.Maximum = 3; progressBar1.Value = 0; progressBar1.Step = 1; SendBootloaderCommand(0x01); }
/// <summary>
/// Sends 0x001F with message number 0. bInBootloader is set only after SendCommand, because
/// SendCommand refuses to send while it is set; protocol commands are refused from then on.
/// </summary>
private void SendEnterBootloader() { byte[] bycmd = new byte[6];

bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x1F; bycmd[2] = 0x00; bycmd[3] = 0x00; bycmd[4] = 0x00; bycmd[5] = 0x00; bExpectResponse = false; SendCommand(bycmd); PrintStatusConsole("Entering Bootloader"); bInBootloader = true;

progressBar1.Maximum = 100; progressBar1.Value = 0; }
#endregion
#region EEPROM update
/// <summary>
/// Messages are serviced first on every tick, because the replies that advance these steps arrive
/// through ProcessCommand. Each step sends once when counter reaches zero with stateInit set. The
/// first four steps resend when setupMonitor passes their limit.
/// </summary>
private void EEPROM_Process() { SerialFrame.MessageProcess(); switch (eeState) { default: break;

// After the delay set by RECONNECT, stop-sampling is sent; its 0x0700 reply moves to STOP.
case eepromStates.ENTER: counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; counter = 10 * hwCounterVal; buttonLoadProgram.Enabled = false; setupMonitor.Restart();// reset the timeout period
StopSampling(); progressBar1.Minimum = 0; progressBar1.Maximum = 8; // 9 steps
progressBar1.Value = 0; progressBar1.Step = 1; PrintStatusConsole("Updating Parameters,Please Wait"); } if (setupMonitor.ElapsedMilliseconds > 120000) { StopSampling();
setupMonitor.Restart();
} break;
// just resend the stop as this can be issued from any point
case eepromStates.STOP: counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; eeState = eepromStates.PROGVER; setupMonitor.Restart();// reset the timeout period
// STOP sets PROGVER as it sends the version request, and the version reply then re-arms PROGVER.
counter = 10 * hwCounterVal; progressBar1.Value++; if (checkBoxVerbose.Checked == true) { PrintStatusConsole("Get program Version"); } Console.WriteLine("Get program Version"); GetVersionInfo(); } if (setupMonitor.ElapsedMilliseconds > 60000) { GetVersionInfo();
setupMonitor.Restart();
} break;
case eepromStates.PROGVER: counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; setupMonitor.Restart();// reset the timeout period
// Writes the EEPROM value; the 0x0700 reply moves to CHANGE.
counter = 10 * hwCounterVal; progressBar1.Value++; if (checkBoxVerbose.Checked == true) { PrintStatusConsole("Change EEPROM"); } ChangeEEPROM(); } if (setupMonitor.ElapsedMilliseconds > 60000) { ChangeEEPROM();
setupMonitor.Restart();
} break;
case eepromStates.CHANGE:
// Sends NVOK; the 0x0700 reply moves to SETOK.
counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; counter = 20 * hwCounterVal; setupMonitor.Restart();// reset the timeout period
progressBar1.Value++;
if (checkBoxVerbose.Checked == true) { PrintStatusConsole("NVOK"); } SendNVOK(); } if (setupMonitor.ElapsedMilliseconds > 60000) { SendNVOK(); setupMonitor.Restart();
} break;
// Sends reset and moves to RESET at once, with no reply awaited.
case eepromStates.SETOK: counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; eeState = eepromStates.RESET; stateInit = true; counter = 20 * hwCounterVal; progressBar1.Value++; ResetSensor(); if (checkBoxVerbose.Checked == true) { PrintStatusConsole("Reset"); } } break;
// After about 2 s, the port closes with bFinished set, which shows Update Finished and closes the
// form on OK.
case eepromStates.RESET: counter--; if ((counter == 0) && (stateInit == true)) { stateInit = false; appState = appStates.CONNECTED; eeState = eepromStates.ENTER; stateInit = true; counter = 20 * hwCounterVal; progressBar1.Value = 0;
PrintStatusConsole("Finished Update, Please Close the Program");
CloseConnection(true);
} break;
case eepromStates.ENABLE: break;

case eepromStates.DISABLE: break; } }
/// <summary>
/// Writes parameter 28 as the value 3800, low byte first (0xD8 then 0x0E), after a byte of 2; the
/// remaining bytes are zero.
/// </summary>
private void ChangeEEPROM() { int param = 28; // Age compensation.. 
short imodVal = 3800;

byte[] bycmd = new byte[14];
// Refused while bSampling is set. StopSampling clears it at ENTER, but a sampling status from the
// device sets it again.
if (bSampling == true) { PrintStatusConsole("Command not allowed when Sampling"); return; }
bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x0F; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = (byte)param; bycmd[5] = (2); bycmd[6] = (byte)(imodVal); bycmd[7] = (byte)(imodVal >> 8); bycmd[8] = 0; bycmd[9] = 0; bycmd[10] = 0; bycmd[11] = 0; bycmd[12] = 0; bycmd[13] = 0; bExpectResponse = false; SendCommand(bycmd); }
/// <summary>
/// Sends 0x0010 under the same sampling rule as ChangeEEPROM.
/// </summary>
private void SendNVOK() { byte[] bycmd = new byte[6];
if (bSampling == true) { PrintStatusConsole("Command not allowed when Sampling"); return; }
bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x10; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = 0x00; bycmd[5] = 0x00; bExpectResponse = false; SendCommand(bycmd); }
/// <summary>
/// Sends reset (0x000D).
/// </summary>
private void ResetSensor() { byte[] bycmd = new byte[6];

bycmd[0] = byNetworkReturnAddress; bycmd[1] = 0x0D; bycmd[2] = 0x00; bycmd[3] = GetLWMessageNumber(); bycmd[4] = 0x00; bycmd[5] = 0x00; bExpectResponse = false; SendCommand(bycmd); }
#endregion
/// <summary>
/// Follows the Verbose box and gates AddDataToResponseBox.
/// </summary>
bool bExtraOutput = false;

/// <summary>
/// Verbose also shows the serial status and extra display labels.
/// </summary>
private void checkBoxVerbose_CheckedChanged(object sender, EventArgs e) { if (checkBoxVerbose.Checked == true) { bExtraOutput = true;
lblSerStatus.Visible = true; lblExDisp.Visible = true; } else { bExtraOutput = false;

lblSerStatus.Visible = false; lblExDisp.Visible = false; } }

/// <summary>
/// sThisPortName lets RECONNECT reopen the same port, and nBootloaderTimout counts PROG's expired
/// waits. The tick handler gives a manually chosen port its second and third attempts.
/// </summary>
bool bTryInBootloader = false; bool bFirstTryWithProtocol = true; bool bFoundBTD = false, bInInitProcess = false; bool bFinishedProg = false; string sThisPortName = ""; bool bStartingEEPROMUpdate = false; bool bConnectedViaBootloader = false; bool bNoUpdateRequired = false; int nBootloaderTimout = 0; private void timerManualConnect_Tick(object sender, EventArgs e) { timerManualConnect.Stop();
progressBar1.Value++;
// Second attempt: reopen the same port with NoProtocolConnection set.
if (bFirstTryWithProtocol) { bFirstTryWithProtocol = false; bFirstConnect = true; PrintStatusConsole("Searching for BTD-200, Please wait");

ConnectToSensor(sThisPortName, BaudRate, true); timerManualConnect.Start(); } else { if (bTryInBootloader == false) { PrintStatusConsole("Try in Bootloader, Please Wait");

// Third attempt: with bTryInBootloader and bFirstConnect set, a bootloader version reply completes
// the connection in AddBootloaderBytes.
bTryInBootloader = true; bConnectedViaBootloader = false; bFirstConnect = true;
if (serialPort1.IsOpen == true) { PortClosing = false;
SendBootloaderCommand(0x01); }
// All three attempts have failed, so the port is closed, the controls are restored and the flags
// are reset.
timerManualConnect.Start(); } else { CloseConnection(false);
bFoundBTD = false; PrintStatusConsole("BTD-200 not found. Check that the server has been stopped"); buttonPrimaryConnect.Text = "Connect"; buttonPrimaryConnect.Enabled = true; PrimaryPortComboBox.Enabled = true; buttonConnectStatus.Image = global::BTD200FirmwareUpdate.Properties.Resources.LEDOff; buttonRefreshPorts1.Enabled = true; PrintStatusConsole("Connection Closed"); InitialiseVars(); } } }
} }
