using System;
using System.Windows.Forms;

namespace LanleNia {
  static class Program {
    /// <summary>
    /// No argument opens the support window; the other modes are the built-in tests and the
    /// updater. A failure prints its message and exits non-zero.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
      try {
        string mode = args.Length > 0 ? args[0] : "";
        if (mode == "--self-test") { SelfTest.Run(); return 0; }
        if (mode == "--apply-update") { AgentUpdate.Apply(); return 0; }
        ServerTrust.Install();
        if (mode == "--transport-test") SelfTest.Transport(args[1]).GetAwaiter().GetResult();
        else if (mode == "") { Application.EnableVisualStyles(); Application.Run(new SupportForm("https://manager.example")); }
        else throw new ArgumentException("Unknown option " + mode);
        return 0;
      } catch (Exception error) {
        Console.Error.WriteLine(error.Message);
        return 1;
      }
    }
  }
}
