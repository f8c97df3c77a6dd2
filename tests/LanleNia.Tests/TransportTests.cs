/*
 * Writes a lab.json with the server, a fresh key and attended true into a new temp folder, then
 * runs --transport-test on it. The device id file written beside it must match the one the server
 * reported at enrollment, and the server must then report a "refused" event.
 */
using System.IO;
using Xunit;

namespace LanleNia.Tests {
  [Collection("stand-in")]
  public class TransportTests {
    readonly StandIn server;
    public TransportTests(StandIn server) { this.server = server; }

    [Fact]
    public void TransportSelfTestPassesAgainstTheServer() {
      var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
      File.WriteAllText(Path.Combine(folder, "lab.json"), Wire.Json(new { server = "https://manager.example", invitation = server.Fresh("key"), attended = true }));
      Assert.Equal(0, typeof(SupportForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--transport-test", Path.Combine(folder, "lab.json") } }));
      Assert.Equal(server.Event("enrolled")["device_id"], File.ReadAllText(Path.Combine(folder, "transport-device-id.txt")));
      server.Event("refused");
    }
  }
}
