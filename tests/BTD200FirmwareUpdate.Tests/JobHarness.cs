/*
 * Drives the real program end to end against a sensor stub. SensorLink has socat create a
 * pseudo-terminal linked at /dev/ttyUSB0, whose other end runs the stub under mono. ProgramWindow
 * runs the program's launcher on its own STA thread, gets past the Startup dialog and waits until
 * the main window has finished loading. Every control access from the test thread goes through On,
 * which marshals onto the UI thread with Invoke, and all waiting is done by polling through
 * Wait.Until. Tests run one at a time because they share the one link path and the folder beside
 * the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BTD200FirmwareUpdate.Tests
{
    /// <summary>
    /// The sensor stand-in joined to /dev/ttyUSB0 by socat, as the start command joins it.
    /// </summary>
    internal sealed class SensorLink : IDisposable
    {
        /// <summary>
        /// The tests select the program's port by this same path.
        /// </summary>
        private const string Link = "/dev/ttyUSB0";
        private readonly Process socat;
        private readonly StringBuilder log = new StringBuilder();

        public SensorLink(string Options = "")
        {
            // Goes five levels up from the test output folder, and the stub's build output is
            // looked for from there.
            string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            string Sensor = Path.Combine(Top, "stubs/BTD200Sensor/bin/Debug/net48/BTD200Sensor.exe");
            // socat links the pseudo-terminal at Link in raw mode without echo and runs the stub
            // with its standard input and output attached to it. Options are passed through to the
            // stub.
            socat = new Process { StartInfo = new ProcessStartInfo("socat", "PTY,link=" + Link + ",raw,echo=0 EXEC:\"mono " + Sensor + " " + Options + "\"")
                { UseShellExecute = false, RedirectStandardError = true } };
            // Standard-error lines arrive on a pool thread, so log is locked both here and in Log.
            socat.ErrorDataReceived += (s, e) => { lock (log) { log.AppendLine(e.Data); } };
            socat.Start();
            socat.BeginErrorReadLine();
            // The link counts as ready only once the path exists and the stub has logged its
            // start. Otherwise a TimeoutException is thrown after 20 s.
            Wait.Until(() => File.Exists(Link) && Log.Contains("sensor: Started"), 20, "the sensor stand-in on " + Link);
        }

        /// <summary>
        /// What the sensor logged: each frame it took and sent.
        /// </summary>
        public string Log { get { lock (log) { return log.ToString(); } } }

        public void Dispose()
        {
            // SIGTERM is sent through the kill command, and socat is given up to 10 s to exit. A
            // link left behind is deleted so that the next test's File.Exists wait is not
            // satisfied early.
            Process.Start("kill", "-TERM " + socat.Id).WaitForExit();
            socat.WaitForExit(10000);
            if (File.Exists(Link)) File.Delete(Link);
        }
    }

    /// <summary>
    /// The program as the start command runs it: the SerialEvents launcher's Main, which runs
    /// Program.Main, on a thread of its own. OK on the Startup dialog opens the main window.
    /// </summary>
    internal sealed class ProgramWindow : IDisposable
    {
        private readonly Thread ui;
        public readonly Form Main;

        /// <summary>
        /// Field initialisers run before the constructor body, so this records the logs present
        /// before the program starts. NewLogs compares full paths against this list.
        /// </summary>
        private readonly string[] logsBefore = Directory.GetFiles(Folder, "*.log");

        public ProgramWindow()
        {
            // The launcher's Main runs the whole WinForms message loop on this thread, which must
            // be STA for the forms.
            ui = new Thread(SerialEvents.SerialEventsLauncher.Main);
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form Dialog = FindForm(f => f is Startup);
            // The dialog's AcceptButton carries DialogResult OK, and clicking it lets the program
            // go on to the main window. The click has to run on the dialog's own thread.
            Dialog.Invoke((MethodInvoker)(() => ((Button)Dialog.AcceptButton).PerformClick()));
            Main = FindForm(f => f is BTD200FirmwareUpdate);
            // Load ends by starting timer1, after the dialog has closed.
            var Timer1 = typeof(BTD200FirmwareUpdate).GetField("timer1", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // timer1 is private, so it is reached by reflection. The wait only ends once the main
            // window's Load has enabled it.
            Wait.Until(() => ((System.Windows.Forms.Timer)Timer1.GetValue(Main)).Enabled, 20, "the main window");
        }

        public static string Folder => Path.GetDirectoryName(Application.ExecutablePath);

        public static Form FindForm(Func<Form, bool> Match)
        {
            Form Found = null;
            // OpenForms is copied with ToArray before matching, since the UI thread may open or
            // close forms while it is being read.
            Wait.Until(() => (Found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(Match)) != null, 20, "a window");
            return Found;
        }

        /// <summary>
        /// Runs Read on the UI thread and waits for its result; every control access in these
        /// helpers goes through it.
        /// </summary>
        public T On<T>(Func<T> Read) => (T)Main.Invoke(Read);

        /// <summary>
        /// Searches child controls at any depth. Indexing [0] throws if no control has that name.
        /// </summary>
        public T Get<T>(string Name) where T : Control => (T)Main.Controls.Find(Name, true)[0];

        /// <summary>
        /// Returns 0 only so that the action fits On's Func&lt;T&gt;.
        /// </summary>
        public void Click(string Button) => On(() => { Get<Button>(Button).PerformClick(); return 0; });

        /// <summary>
        /// The verbose box and the port are set before the connect button is clicked, all in one
        /// UI-thread call.
        /// </summary>
        public void Connect(string Port, bool Verbose = false) => On(() =>
        {
            Get<CheckBox>("checkBoxVerbose").Checked = Verbose;
            Get<ComboBox>("PrimaryPortComboBox").SelectedItem = Port;
            Get<Button>("buttonPrimaryConnect").PerformClick();
            return 0;
        });

        public string[] Responses => On(() => Get<ListBox>("listBoxResponses").Items.Cast<object>().Select(o => o.ToString()).ToArray());

        /// <summary>
        /// Reads the list afresh on each poll. The timeout message lists the responses seen, to
        /// show what arrived instead.
        /// </summary>
        public void WaitForResponse(string Line, int Seconds) =>
            Wait.Until(() => Responses.Contains(Line), Seconds, "\"" + Line + "\" in " + string.Join(" | ", Responses));

        /// <summary>
        /// The colour of the middle of the Connected LED.
        /// </summary>
        public System.Drawing.Color Led => On(() => ((System.Drawing.Bitmap)Get<Button>("buttonConnectStatus").Image).GetPixel(16, 16));

        /// <summary>
        /// Returns true if the program's thread, and so its message loop, has ended within the
        /// given time.
        /// </summary>
        public bool Ended(int Seconds) => ui.Join(Seconds * 1000);

        /// <summary>
        /// The debug logs and raw captures the program wrote beside its exe since it started.
        /// </summary>
        public FileInfo[] NewLogs => new DirectoryInfo(Folder).GetFiles("*.log").Where(f => !logsBefore.Contains(f.FullName)).ToArray();

        public void Close()
        {
            if (ui.IsAlive)
            {
                // BeginInvoke queues the close without blocking on the UI thread, and Join then
                // allows up to 20 s for the thread to end.
                Main.BeginInvoke((MethodInvoker)Main.Close);
                ui.Join(20000);
            }
        }

        public void Dispose()
        {
            Close();
            // Only files that were not present before the program started are deleted.
            foreach (FileInfo Log in NewLogs) Log.Delete();
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Checks Condition before the first sleep, so a condition that is already true returns at
        /// once. Otherwise it polls every 100 ms and throws a TimeoutException naming What once
        /// Seconds have passed.
        /// </summary>
        public static void Until(Func<bool> Condition, int Seconds, string What)
        {
            var Clock = Stopwatch.StartNew();
            while (!Condition())
            {
                if (Clock.Elapsed.TotalSeconds > Seconds) throw new TimeoutException("Waited " + Seconds + " s for " + What);
                Thread.Sleep(100);
            }
        }
    }
}
