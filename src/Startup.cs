using System; using System.Windows.Forms;
namespace BTD200FirmwareUpdate { public partial class Startup : Form {
/// <summary>
/// Asks the user to stop the server and connect this PC to the BTD-200's primary port. OK goes on
/// to the main window and Cancel ends the program.
/// </summary>
public Startup() { InitializeComponent(); } } }
