using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanleNia.Tests {
  [Collection("stand-in")]
  public class SessionTests {
    readonly StandIn server;
    public SessionTests(StandIn server) { this.server = server; }

    /// <summary>
    /// Controls are touched only inside ui.Do, on the shared UI thread.
    /// </summary>
    static Ui Join(string key) {
      var ui = new Ui(() => new SupportForm("https://manager.example"));
      ui.Do(() => { ui.Find<MaskedTextBox>("SupportKey").Text = key; ui.Find<Button>("JoinSupport").PerformClick(); });
      return ui;
    }

    /// <summary>
    /// Answers the open consent dialog and returns what it asked.
    /// </summary>
    static string Answer(Ui ui, string button) {
      Form consent = null;
      // The consent dialog opens asynchronously, so this polls Application.OpenForms on the UI
      // thread for up to 10 s.
      for (var wait = 0; consent == null && wait < 100; wait++) { Thread.Sleep(100); consent = ui.Do(() => Application.OpenForms.OfType<SupportConsentForm>().FirstOrDefault()); }
      // The question is read before the click that answers the dialog.
      var question = ui.Do(() => consent.Controls["Question"].Text);
      ui.Do(() => ((Button)consent.Controls[button]).PerformClick());
      return question;
    }

    /// <summary>
    /// Joins with a fresh key, approves the technician and starts the session; returns the device.
    /// </summary>
    string Start(Ui ui) {
      // The device id from auth goes into every later message, so all of them name the same
      // device.
      var device = (string)server.Expect("auth")["device_id"];
      server.Send(new { type = "consent.request", technician = "Ana", organization = "GARTEDOR Fiber", control = true, device_id = device });
      // The question must name both the technician and the organization.
      Assert.Contains("Ana from GARTEDOR Fiber", Answer(ui, "Allow"));
      Assert.True((bool)server.Expect("consent")["approved"]);
      server.Send(new { type = "session.start", technician = "Ana", organization = "GARTEDOR Fiber", control = true, device_id = device });
      return device;
    }

    [Fact]
    public void OneTimeSessionFromKeyToEnd() {
      var name = "session-" + Guid.NewGuid().ToString("N") + ".txt";
      var data = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5 });
      // The hash of the same five bytes as data, in lowercase hex as file.end carries it.
      string sha; using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(new byte[] { 1, 2, 3, 4, 5 })).Replace("-", "").ToLowerInvariant();
      using (var ui = Join(server.Fresh("key"))) {
        Start(ui);
        string id = Guid.NewGuid().ToString("N"), back = Guid.NewGuid().ToString("N");
        server.Send(new { type = "file.begin", id, name, size = 5 }); server.Expect("file.ready");
        server.Send(new { type = "file.chunk", id, offset = 0, data }); server.Expect("file.ack");
        server.Send(new { type = "file.end", id, sha256 = sha }); server.Expect("file.done");
        // The download runs under a second id. The agent answers file.get with file.begin, sends
        // one chunk per ack, and ends with file.end once the ack reaches offset 5, the whole file.
        server.Send(new { type = "file.get", id = back, name }); server.Expect("file.begin");
        server.Send(new { type = "file.ack", id = back, offset = 0 });
        Assert.Equal(data, server.Expect("file.chunk")["data"]);
        server.Send(new { type = "file.ack", id = back, offset = 5 });
        Assert.Equal(sha, server.Expect("file.end")["sha256"]);
        server.Send(new { type = "session.end" });
        // Gives the agent time to handle session.end before the status is read.
        Thread.Sleep(1000);
        Assert.StartsWith("Session ended.", ui.Do(() => ui.Find<Label>("Status").Text));
        // The window must close itself within 10 s.
        Assert.True(ui.Closed(10000), "the window did not close after the session ended");
      }
      // The received file lands in the user's Downloads, so it is removed after the window closes.
      File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "LanleNia Transfers", name));
    }

    [Fact]
    public void ConvertsSessionToUnattendedAccess() {
      using (var ui = Join(server.Fresh("key"))) {
        var device = Start(ui);
        // The conversion carries a fresh invitation, and the Allow answer is expected to install
        // the service.
        server.Send(new { type = "convert", server = "https://manager.example", invitation = server.Fresh("invitation"), device_id = device });
        Assert.Contains("set up unattended access", Answer(ui, "Allow"));
        Assert.True((bool)server.Expect("convert.result")["installed"]);
        server.Send(new { type = "session.end", device_id = device });
        Thread.Sleep(1000);
        Assert.Contains("unattended access remains enabled", ui.Do(() => ui.Find<Label>("Status").Text));
      }
      // Removes the service the conversion installed.
      StandIn.Service("stop");
      StandIn.Service("delete");
    }

    [Fact]
    public void UnknownKeyIsRefused() {
      using (var ui = Join("000000000000")) {
        string status = "";
        // Polls up to 10 s for the status to start with "Unable to connect".
        for (var wait = 0; !status.StartsWith("Unable to connect") && wait < 100; wait++) { Thread.Sleep(100); status = ui.Do(() => ui.Find<Label>("Status").Text); }
        Assert.Contains("403", status);
      }
    }
  }
}
