using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace LanleNia {
  static class Program {
    /// <summary>
    /// No argument opens the support window; the other modes are the built-in tests, the elevated
    /// installer, the service and the updater. A failure prints its message and exits non-zero.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
      try {
        string mode = args.Length > 0 ? args[0] : "";
        if (mode == "--self-test") { SelfTest.Run(); return 0; }
        if (mode == "--apply-update") { AgentUpdate.Apply(); return 0; }
        ServerTrust.Install();
        if (mode == "--transport-test") SelfTest.Transport(args[1]).GetAwaiter().GetResult();
        else if (mode == "--install") Install(args);
        else if (mode == "--service") ServiceBase.Run(new AgentService());
        else if (mode == "") { Application.EnableVisualStyles(); Application.Run(new SupportForm("https://manager.example")); }
        else throw new ArgumentException("Unknown option " + mode);
        return 0;
      } catch (Exception error) {
        Console.Error.WriteLine(error.Message);
        return 1;
      }
    }

    /// <summary>
    /// --install SERVER INVITATION, started elevated by Installer.RequestInstall; with --report it
    /// tells the user its result itself, since nobody waits for it.
    /// </summary>
    static void Install(string[] args) {
      string result = "Unattended access is installed. Authorized technicians can now connect to this computer.";
      try { Installer.Install(args[1], args[2]); }
      catch (Exception error) { result = "Unattended access was not installed: " + error.Message; throw; }
      finally { if (args.Length > 3 && args[3] == "--report") MessageBox.Show(result, "Install LanleNia"); }
    }
  }
}
