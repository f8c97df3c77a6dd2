using System;
using System.IO;
using System.Threading;
using Xunit;

namespace LanleNia.Tests {
  [Collection("stand-in")]
  public class ServiceTests {
    readonly StandIn server;
    public ServiceTests(StandIn server) { this.server = server; }

    [Fact]
    public void InstallsFromInvitationToConnectedService() {
      // The running service writes this health file. Deleting it first means the wait below only
      // sees a fresh one.
      var health = Path.Combine(Installer.DataDirectory, "update-healthy.json");
      File.Delete(health);
      try {
        // --install takes the server and a fresh invitation. The server then reports the enrolled
        // device, which must authenticate with that id.
        Assert.Equal(0, typeof(SupportForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--install", "https://manager.example", server.Fresh("invitation") } }));
        var device = (string)server.Event("enrolled")["device_id"];
        server.Expect(line => line.ContainsKey("type") && (string)line["type"] == "auth" && (string)line["device_id"] == device);
        // Waits up to 100 × 100 ms = 10 s.
        for (var wait = 0; !File.Exists(health) && wait < 100; wait++) Thread.Sleep(100);
        // The lock file in SC_STATE (default /tmp/lanlenia-sc) holds a process id, which must
        // equal the health file's "process" field.
        Assert.Equal(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SC_STATE") ?? "/tmp/lanlenia-sc", "LanleNia.lock")).Trim(), Wire.Num(Wire.Parse(File.ReadAllText(health)), "process", 0).ToString());
      } finally {
        // Runs even on failure so later tests start without the service.
        StandIn.Service("stop");
        StandIn.Service("delete");
      }
    }

    [Fact]
    public void RenewsTheCertificateOnlyWhenDue() {
      server.Send("short");
      var identity = DeviceIdentity.Enroll("https://manager.example", server.Fresh("invitation"), false).GetAwaiter().GetResult();
      var first = identity["certificate"];
      // Renew stores the device here, as LoadDevice shows below, so the folder must exist.
      Directory.CreateDirectory(Installer.DataDirectory);
      DeviceIdentity.Renew(identity).GetAwaiter().GetResult();
      server.Event("renewed");
      Assert.NotEqual(first, identity["certificate"]);
      Assert.Equal(identity["certificate"], Installer.LoadDevice()["certificate"]);
      var renewed = identity["certificate"];
      // The second Renew must leave the certificate unchanged.
      DeviceIdentity.Renew(identity).GetAwaiter().GetResult();
      Assert.Equal(renewed, identity["certificate"]);
    }
  }
}
