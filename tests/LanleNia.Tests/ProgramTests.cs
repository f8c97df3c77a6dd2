/*
 * Runs the program's entry point in self-test mode, and opens the support window to check its
 * status and that it refuses a different server.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace LanleNia.Tests {
  public class ProgramTests {
    [Fact]
    public void SelfTestPassesAsTheProgramRunsIt() {
      // Main is static, so Invoke takes a null target, and its boxed return value is the exit
      // code.
      Assert.Equal(0, typeof(SupportForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--self-test" } }));
    }

    [Fact]
    public void WindowOpensReadyForItsServerOnly() {
      using (var ui = new Ui(() => new SupportForm("https://manager.example"))) {
        Assert.StartsWith("Ready when you are.", ui.Do(() => ui.Find<Label>("Status").Text));
        Assert.Throws<InvalidOperationException>(() => ui.Do(() => new SupportForm("https://other.example")));
      }
    }
  }
}
