using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanleNia {
  /// <summary>
  /// The device WebSocket: authenticates with the identity's certificate and secret, then answers
  /// the server until the session ends, the user stops access or the socket closes. Without a form
  /// (the service) consent is given, since access was approved at installation.
  /// </summary>
  sealed class AgentConnection {
    readonly Dictionary<string, object> identity;
    readonly bool service;
    readonly SupportForm form;
    readonly ClientWebSocket socket = new ClientWebSocket();
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    // One send at a time: replies come from the receive loop, the heartbeat and the form.
    readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

    public AgentConnection(Dictionary<string, object> identity, bool service, SupportForm form) {
      this.identity = identity; this.service = service; this.form = form;
    }

    public async Task Run() {
      var endpoint = ServerTrust.DeviceEndpoint(identity);
      try {
        using (var certificate = DeviceIdentity.Load(identity, service))
        using (var files = new FileChannel(message => Send(message).GetAwaiter().GetResult(), service)) {
          socket.Options.ClientCertificates.Add(certificate);
          await socket.ConnectAsync(new Uri(endpoint.Replace("https:", "wss:") + "/ws/device"), stop.Token).ConfigureAwait(false);
          await Send(new { type = "auth", device_id = identity["device_id"], secret = identity["secret"], hostname = Environment.MachineName, os = Environment.OSVersion.ToString(), capabilities = "files" }).ConfigureAwait(false);
          var heartbeat = Heartbeat();
          while (true) {
            var message = Wire.Parse(await Wire.Receive(socket, stop.Token).ConfigureAwait(false));
            var type = Wire.Str(message, "type");
            if (type == "session.end") return;
            if (type == "ready") { if (service) AgentUpdate.MarkHealthy(); }
            else if (type == "consent.request") {
              var approved = form == null ? Task.FromResult(true) : form.Consent(Wire.Str(message, "technician"), Wire.Str(message, "organization"), Wire.Bool(message, "control"));
              var ignored = approved.ContinueWith(answer => Send(new { type = "consent", approved = answer.Result }));
            } else if (type == "session.start") { if (form != null) form.SessionStarted(Wire.Str(message, "technician"), Wire.Str(message, "organization"), Wire.Bool(message, "control")); }
            else if (type == "notice") { if (form != null) form.Notify(Wire.Str(message, "text")); }
            else if (type == "convert") { if (form != null) form.Convert(message, installed => { var ignored = Send(new { type = "convert.result", installed }); }); }
            else if (type.StartsWith("file")) files.Handle(message);
          }
        }
      } catch (Exception) when (stop.IsCancellationRequested) {
      } catch (IOException) {
        // The server closed the socket: the session is over.
      } finally {
        stop.Cancel();
        socket.Dispose();
      }
    }

    async Task Heartbeat() {
      try {
        while (true) {
          await Task.Delay(30000, stop.Token).ConfigureAwait(false);
          await Send(new { type = "ping" }).ConfigureAwait(false);
        }
      } catch (Exception) { }
    }

    async Task Send(object message) {
      var data = Encoding.UTF8.GetBytes(Wire.Json(message));
      await sending.WaitAsync().ConfigureAwait(false);
      try { await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, stop.Token).ConfigureAwait(false); }
      finally { sending.Release(); }
    }

    /// <summary>
    /// Closes the socket; Run then returns.
    /// </summary>
    public void Stop() { stop.Cancel(); }
  }
}
