/*
 * Drives FileChannel directly. Each message and each reply pushed into sent goes through Wire.Json
 * and Wire.Parse, so values arrive in the same shape as from the server. An upload is file.begin,
 * file.chunk and file.end with a SHA-256 into Downloads/LanleNia Transfers. A download is file.get
 * followed by file.ack messages that pull chunks. The second test checks the error messages and
 * that no ".gartedor-*" partial file is left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace LanleNia.Tests {
  /// <summary>
  /// FileChannel in one-time mode, driven with the messages the server sends.
  /// </summary>
  public class FileChannelTests : IDisposable {
    /// <summary>
    /// This is the user's real Downloads folder, so Dispose deletes only this test's own file.
    /// </summary>
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "LanleNia Transfers");
    readonly List<Dictionary<string, object>> sent = new List<Dictionary<string, object>>();
    readonly FileChannel files;
    /// <summary>
    /// A random name keeps runs from colliding with each other or with the user's files.
    /// </summary>
    readonly string name = "test-" + Guid.NewGuid().ToString("N") + ".bin";
    /// <summary>
    /// 40000 bytes take two chunks: 32768 and 7232.
    /// </summary>
    readonly byte[] data = new byte[40000];

    /// <summary>
    /// Seed 7 makes the test data the same on every run.
    /// </summary>
    public FileChannelTests() { files = new FileChannel(sent.Add); new Random(7).NextBytes(data); }
    public void Dispose() { files.Dispose(); File.Delete(Path.Combine(Root, name)); }

    Dictionary<string, object> Send(object message) {
      sent.Clear();
      files.Handle(Wire.Parse(Wire.Json(message)));
      // Single requires exactly one reply per message. The round trip makes numbers come back as
      // the int type the tests cast to.
      return Wire.Parse(Wire.Json(sent.Single()));
    }
    /// <summary>
    /// Lowercase hex SHA-256, the form file.end carries.
    /// </summary>
    static string Hex(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    string Begin(string id) { Assert.Equal("file.ready", Send(new { type = "file.begin", id, name, size = data.Length })["type"]); return id; }
    /// <summary>
    /// Returns the reply's offset, which is the count of bytes stored so far.
    /// </summary>
    object Chunk(string id, int offset, int length) { return Send(new { type = "file.chunk", id, offset, data = Convert.ToBase64String(data, offset, length) })["offset"]; }
    /// <summary>
    /// Counts the partial files in Root so a test can compare before and after.
    /// </summary>
    static int Partials() { return Directory.GetFiles(Root, ".gartedor-*").Length; }

    [Fact]
    public void UploadsInChunksThenListsAndDownloads() {
      var id = Begin(Guid.NewGuid().ToString("N"));
      Assert.Equal(32768, Chunk(id, 0, 32768));
      // After the first chunk the named file must not exist yet.
      Assert.False(File.Exists(Path.Combine(Root, name)));
      // 32768 + 7232 = 40000, the whole file.
      Assert.Equal(40000, Chunk(id, 32768, 40000 - 32768));
      Assert.Equal("file.done", Send(new { type = "file.end", id, sha256 = Hex(data) })["type"]);
      Assert.Equal(data, File.ReadAllBytes(Path.Combine(Root, name)));
      Assert.Contains(((IEnumerable<object>)Send(new { type = "files.list" })["items"]).Cast<Dictionary<string, object>>(), item => (string)item["name"] == name && (int)item["size"] == 40000);

      id = Guid.NewGuid().ToString("N");
      // Starts a download under a new id, and the reply reports the file size.
      Assert.Equal(40000, Send(new { type = "file.get", id, name })["size"]);
      var received = new List<byte>();
      // Each ack carries received.Count, so the next chunk starts where the last one ended. The
      // loop stops at the first reply that is not file.chunk.
      for (var reply = Send(new { type = "file.ack", id, offset = 0 }); (string)reply["type"] == "file.chunk"; reply = Send(new { type = "file.ack", id, offset = received.Count }))
        received.AddRange(Convert.FromBase64String((string)reply["data"]));
      Assert.Equal(data, received.ToArray());
      // sent still holds that final reply, which carries the file's hash.
      Assert.Equal(Hex(data), Wire.Str(sent.Single(), "sha256"));
    }

    [Fact]
    public void RefusesBadTransfersAndLeavesNoPartialFile() {
      var before = Partials();
      // A non-GUID id is refused before the name is checked.
      Assert.Equal("Invalid transfer ID", Send(new { type = "file.begin", id = "not-a-transfer", name, size = 1 })["message"]);
      // A name that climbs out of the folder is refused.
      Assert.Equal("Invalid filename", Send(new { type = "file.begin", id = Guid.NewGuid().ToString("N"), name = "..\\secret", size = 1 })["message"]);
      var id = Begin(Guid.NewGuid().ToString("N"));
      // The first chunk must start at offset 0, not 5.
      Assert.Equal("Unexpected file offset", Send(new { type = "file.chunk", id, offset = 5, data = Convert.ToBase64String(data, 0, 10) })["message"]);
      id = Begin(Guid.NewGuid().ToString("N"));
      Chunk(id, 0, 32768); Chunk(id, 32768, 40000 - 32768);
      // All data arrives, but 64 zeros cannot match the hash, so the transfer must be dropped.
      Assert.Equal("File checksum mismatch", Send(new { type = "file.end", id, sha256 = new string('0', 64) })["message"]);
      id = Begin(Guid.NewGuid().ToString("N"));
      Chunk(id, 0, 32768);
      // Cancelled partway through. The reply is not read, and the partial file must go.
      files.Handle(Wire.Parse(Wire.Json(new { type = "file.cancel", id })));
      // All three failed transfers together must leave the partial count unchanged.
      Assert.Equal(before, Partials());
      Assert.False(File.Exists(Path.Combine(Root, name)));
    }
  }
}
