using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace LanleNia {
  /// <summary>
  /// The LanleNia Windows service: renews the device certificate when due, stages an offered update
  /// and hands it to the updater, and keeps the device connection up, connecting again after a
  /// pause whenever it ends.
  /// </summary>
  sealed class AgentService : ServiceBase {
    readonly CancellationTokenSource stopping = new CancellationTokenSource();
    AgentConnection connection;
    Task loop;

    public AgentService() { ServiceName = "LanleNia"; }

    protected override void OnStart(string[] args) { loop = Task.Run(Loop); }

    protected override void OnStop() {
      stopping.Cancel();
      var current = connection;
      if (current != null) current.Stop();
      loop.Wait(TimeSpan.FromSeconds(20));
    }

    async Task Loop() {
      while (!stopping.IsCancellationRequested) {
        try {
          var identity = Installer.LoadDevice();
          await DeviceIdentity.Renew(identity);
          try { if (await AgentUpdate.StageNext(identity)) AgentUpdate.Dispatch(); }
          catch (Exception error) { AgentLog.Write(true, "update.failed", error); }
          connection = new AgentConnection(identity, true, null);
          if (!stopping.IsCancellationRequested) await connection.Run();
        } catch (Exception error) {
          AgentLog.Write(true, "service.failed", error);
        }
        try { await Task.Delay(TimeSpan.FromSeconds(30), stopping.Token); } catch (OperationCanceledException) { }
      }
    }
  }
}
