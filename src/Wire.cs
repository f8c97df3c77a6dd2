using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LanleNia {
  /// <summary>
  /// JSON messages, the HTTPS calls to the support server and the checks on what a user types.
  /// </summary>
  static class Wire {
    const int MaxMessage = 256 * 1024;

    internal static Dictionary<string, object> Parse(string text) {
      try {
        var value = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
        if (value != null) return value;
      } catch (ArgumentException) { } catch (InvalidOperationException) { }
      throw new InvalidDataException("Invalid message from the server");
    }

    internal static string Str(Dictionary<string, object> data, string field) {
      object value;
      if (!data.TryGetValue(field, out value) || !(value is string)) throw new InvalidDataException("Missing " + field);
      return (string)value;
    }

    internal static int Num(Dictionary<string, object> data, string field, int fallback) {
      object value;
      return data.TryGetValue(field, out value) && value is int ? (int)value : fallback;
    }

    internal static bool Bool(Dictionary<string, object> data, string field) {
      object value;
      return data.TryGetValue(field, out value) && value is bool && (bool)value;
    }

    internal static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

    internal static async Task<Dictionary<string, object>> Post(string server, string path, object body, X509Certificate2 certificate = null) {
      var request = (HttpWebRequest)WebRequest.Create(server + path);
      request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
      request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.ServicePoint.Expect100Continue = false;
      if (certificate != null) request.ClientCertificates.Add(certificate);
      var data = Encoding.UTF8.GetBytes(Json(body));
      request.ContentLength = data.Length;
      using (var output = await request.GetRequestStreamAsync().ConfigureAwait(false)) await output.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
      // An error status throws WebException here; a redirect is refused as well.
      using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
      using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
        if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Unexpected server answer " + (int)response.StatusCode);
        var buffer = new char[MaxMessage + 1];
        int length = 0, count;
        while (length <= MaxMessage && (count = await reader.ReadAsync(buffer, length, buffer.Length - length).ConfigureAwait(false)) > 0) length += count;
        if (length > MaxMessage) throw new InvalidDataException("Server answer too large");
        return Parse(new string(buffer, 0, length));
      }
    }

    /// <summary>
    /// One whole text message. A close from the server ends in IOException.
    /// </summary>
    internal static async Task<string> Receive(ClientWebSocket socket, CancellationToken token) {
      var buffer = new byte[16384];
      using (var message = new MemoryStream()) {
        while (true) {
          var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
          if (result.MessageType == WebSocketMessageType.Close) throw new IOException("The server closed the connection");
          if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > MaxMessage) throw new InvalidDataException("Invalid message from the server");
          message.Write(buffer, 0, result.Count);
          if (result.EndOfMessage) return new UTF8Encoding(false, true).GetString(message.ToArray());
        }
      }
    }

    internal static string SupportKey(string text) {
      var key = (text ?? "").Replace(" ", "").Replace("-", "");
      if (!Regex.IsMatch(key, "\\A[0-9]{12}\\z")) throw new InvalidDataException("Enter the 12-digit support key from your technician.");
      return key;
    }

    internal static string ValidateServer(string text) {
      Uri address;
      if (!Uri.TryCreate(text, UriKind.Absolute, out address) || address.Scheme != "https" || address.UserInfo != "" || address.AbsolutePath != "/" || address.Query != "" || address.Fragment != "")
        throw new InvalidDataException("The support server must be an https address without a path");
      return text.TrimEnd('/');
    }
  }
}
