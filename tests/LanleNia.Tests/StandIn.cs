using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LanleNia.Tests {
  /// <summary>
  /// The stand-in support server, started by stubs/start-server.sh; the test plays the technician
  /// on its console.
  /// </summary>
  [CollectionDefinition("stand-in")]
  public class StandInCollection : ICollectionFixture<StandIn> { }

  public sealed class StandIn : IDisposable {
    /// <summary>
    /// Five levels up from the test binaries is the repository root.
    /// </summary>
    internal static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    readonly Process process;
    readonly BlockingCollection<Dictionary<string, object>> lines = new BlockingCollection<Dictionary<string, object>>();

    public StandIn() {
      // XDG_CONFIG_HOME must point at the stub config, or the run stops with a hint.
      Assert.True(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == Path.Combine(Repository, "stubs/server/state/config"), "run the tests with the README's command");
      process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Repository, "stubs/start-server.sh")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
      // Non-JSON output is ignored, so only structured lines reach Expect.
      process.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.StartsWith("{")) lines.Add(Wire.Parse(line.Data)); };
      process.BeginOutputReadLine();
      // Waits up to 3 minutes for the "listening" line before any test runs.
      Expect(line => line.ContainsKey("listening"), 180000);
    }

    internal Dictionary<string, object> Expect(Func<Dictionary<string, object>, bool> match, int milliseconds = 30000) {
      var watch = Stopwatch.StartNew();
      Dictionary<string, object> line;
      while (lines.TryTake(out line, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds))) if (match(line)) return line;
      throw new TimeoutException("the stand-in server printed nothing that matched");
    }
    /// <summary>
    /// Matches on the "type" field.
    /// </summary>
    internal Dictionary<string, object> Expect(string type) { return Expect(line => line.ContainsKey("type") && (string)line["type"] == type); }
    internal void Send(string line) { process.StandardInput.WriteLine(line); }
    internal void Send(object message) { Send(Wire.Json(message)); }
    /// <summary>
    /// For example, Fresh("key") writes "key" and returns the "key" value of the first line that
    /// has one.
    /// </summary>
    internal string Fresh(string what) { Send(what); return (string)Expect(line => line.ContainsKey(what))[what]; }

    /// <summary>
    /// Matches on the "event" field, as opposed to "type".
    /// </summary>
    internal Dictionary<string, object> Event(string name) { return Expect(line => line.ContainsKey("event") && (string)line["event"] == name); }
    // The LanleNia service, through the sc.exe on PATH (stubs/sc.exe here).
    internal static void Service(string command) { using (var sc = Process.Start(new ProcessStartInfo("sc.exe", command + " LanleNia") { UseShellExecute = false })) sc.WaitForExit(); }

    /// <summary>
    /// Waits at most 10 s for the killed process.
    /// </summary>
    public void Dispose() { process.Kill(); process.WaitForExit(10000); }
  }
}
