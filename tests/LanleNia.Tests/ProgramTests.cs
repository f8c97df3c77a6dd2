using System;
using System.Windows.Forms;
using Xunit;

namespace LanleNia.Tests {
  public class ProgramTests {
    [Fact]
    public void SelfTestPassesAsTheProgramRunsIt() {
      Assert.Equal(0, typeof(SupportForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--self-test" } }));
    }

    [Fact]
    public void WindowOpensReadyForItsServerOnly() {
      Assert.Throws<InvalidOperationException>(() => new SupportForm("https://other.example"));
      using (var ui = new Ui(() => new SupportForm("https://manager.example")))
        Assert.StartsWith("Ready when you are.", ui.Do(() => ui.Find<Label>("Status").Text));
    }
  }
}
