/*
 * Serves one file transfer at a time over a message channel: Handle takes each incoming dictionary
 * and replies through the emit callback. An upload goes to a hidden ".gartedor-…part" file in the
 * transfer folder, and each chunk is acknowledged by offset. On "file.end" the size and SHA-256
 * are checked before the file is renamed to the requested name. A download sends one 32 KiB chunk
 * per acknowledgement and ends with its hash. Transfer state sits behind one lock, and completion
 * or any error runs Dispose, which closes files and deletes a leftover temporary. In console-user
 * mode all file work runs while impersonating the console user, inside that user's profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace LanleNia {
  sealed class FileChannel : IDisposable {
    /// <summary>
    /// 25 MiB is 26,214,400 bytes, and the limit applies to both uploads and downloads.
    /// </summary>
    const long MaxFile = 25L * 1024 * 1024;
    readonly Action<Dictionary<string, object>> emit;
    readonly object gate = new object();
    /// <summary>
    /// In console-user mode this stays null until the first Access, and Dispose resets it so the
    /// next message resolves it again.
    /// </summary>
    string root;
    readonly bool userFiles;
    WindowsIdentity fileUser;
    FileStream stream;
    SHA256 hash;
    string id, name, temporary, mode;
    long size, offset;

    public FileChannel(Action<Dictionary<string, object>> output, bool consoleUser = false) {
      emit = output;
      userFiles = consoleUser;
      if (!userFiles) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "LanleNia Transfers");
    }

    /// <summary>
    /// Returns null when not in console-user mode, which turns `using (Access())` into a no-op.
    /// Otherwise impersonation lasts until the using block ends.
    /// </summary>
    WindowsImpersonationContext Access() {
      if (!userFiles) return null;
      string profile;
      using (var user = ConsoleUser.Identity(out profile)) {
        if (fileUser == null) {
          // The token is duplicated into a new identity so it outlives the disposed console-user
          // handle.
          fileUser = new WindowsIdentity(user.Token);
          root = Path.Combine(profile, "Downloads", "LanleNia Transfers");
        }
        // A different SID throws, and the Dispose that follows clears fileUser so the next message
        // binds to the new user.
        if (fileUser.User != user.User) throw new IOException("Console user changed; reconnect before transferring files");
      }
      return fileUser.Impersonate();
    }

    /// <summary>
    /// Reserved device names are checked on the part before the first dot, anchored at both ends.
    /// "con.txt" is rejected, but "console.txt" passes.
    /// </summary>
    internal static string ValidName(string value) {
      if (string.IsNullOrEmpty(value) || value.Length > 180 || value == "." || value == ".."
          || value.EndsWith(".") || value.EndsWith(" ") || Regex.IsMatch(value, "[<>:\"/\\\\|?*\\x00-\\x1f]")
          || Regex.IsMatch(value.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase))
        throw new IOException("Invalid filename");
      return value;
    }

    /// <summary>
    /// Creates the folder if needed, then walks every ancestor up to the drive root and rejects any
    /// symbolic link or junction.
    /// </summary>
    void CheckRoot() {
      Directory.CreateDirectory(root);
      for (var d = new DirectoryInfo(root); d != null; d = d.Parent)
        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Transfer directories cannot be links or junctions");
    }

    string FilePath(string value) { CheckRoot(); return Path.Combine(root, ValidName(value)); }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, System.Text.StringBuilder path, uint length, uint flags);

    /// <summary>
    /// Asks Windows for the final path of the opened handle: 0 means the call failed, and a count
    /// at or above capacity means the buffer was too small. The extended-length prefix is stripped,
    /// and the rest is compared case-insensitively with the full expected path.
    /// </summary>
    void CheckHandle(FileStream value, string expected) {
      var buffer = new System.Text.StringBuilder(32768);
      var count = GetFinalPathNameByHandle(value.SafeFileHandle, buffer, (uint)buffer.Capacity, 0);
      if (count == 0 || count >= buffer.Capacity) throw new IOException("Could not verify file path");
      var actual = buffer.ToString();
      if (actual.StartsWith(@"\\?\")) actual = actual.Substring(4);
      if (!Path.GetFullPath(expected).Equals(actual, StringComparison.OrdinalIgnoreCase)) throw new IOException("File path changed");
    }

    public void Handle(Dictionary<string, object> msg) {
      lock (gate) try {
        using (Access()) {
        var type = Wire.Str(msg, "type");
        if (type == "files.list") {
          CheckRoot();
          // The listing is capped at 500 entries and skips links and in-progress temporaries.
          var items = new List<object>();
          // A name that ValidName rejects is left out, so one such file doesn't fail the listing.
          foreach (var info in new DirectoryInfo(root).GetFiles().Take(500))
            if ((info.Attributes & FileAttributes.ReparsePoint) == 0 && !info.Name.StartsWith(".gartedor-"))
              try { items.Add(new { name = ValidName(info.Name), size = info.Length }); } catch (IOException) { }
          emit(new Dictionary<string, object>{{"type","files.list"},{"items",items}});
          return;
        }
        // Cancel just disposes and sends no reply.
        if (type == "file.cancel") { Dispose(); return; }
        if (type == "file.begin" || type == "file.get") {
          if (stream != null) throw new IOException("A transfer is already active");
          id = Wire.Str(msg, "id");
          // The ID must be exactly 32 lowercase hex characters.
          if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new IOException("Invalid transfer ID");
          name = ValidName(Wire.Str(msg, "name")); offset = 0; hash = SHA256.Create();
          if (type == "file.begin") {
            mode = "up"; size = Convert.ToInt64(msg["size"]);
            if (size < 0 || size > MaxFile) throw new IOException("Maximum file size is 25 MiB");
            var path = FilePath(name);
            if (File.Exists(path) || Directory.Exists(path)) throw new IOException("A file with that name already exists");
            // Free space must cover the file plus 100 MiB, so a 25 MiB upload needs 125 MiB free.
            if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < size + 100L * 1024 * 1024) throw new IOException("Insufficient free space");
            temporary = Path.Combine(root, ".gartedor-" + Guid.NewGuid().ToString("N") + ".part");
            // CreateNew with no sharing fails if that temporary already exists.
            stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            CheckHandle(stream, temporary);
            // Uploads always start at offset 0.
            emit(new Dictionary<string, object>{{"type","file.ready"},{"id",id},{"offset",0}});
          } else {
            mode = "down"; var path = FilePath(name);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("File links are not allowed");
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            CheckHandle(stream, path);
            size = stream.Length;
            // The size is checked after opening, and the catch disposes the stream if it is too
            // large.
            if (size > MaxFile) throw new IOException("Maximum file size is 25 MiB");
            emit(new Dictionary<string, object>{{"type","file.begin"},{"id",id},{"name",name},{"size",size}});
          }
          return;
        }
        // Every later message needs an active transfer and its matching ID.
        if (stream == null || Wire.Str(msg, "id") != id) throw new IOException("Invalid transfer");
        if (type == "file.chunk" && mode == "up") {
          if (Convert.ToInt64(msg["offset"]) != offset) throw new IOException("Unexpected file offset");
          // 43,692 base64 characters is ceil(32768 / 3) * 4, the encoding of one full 32 KiB
          // chunk.
          var data = Wire.Str(msg, "data"); if (data.Length > 43692) throw new IOException("Chunk too large");
          var bytes = Convert.FromBase64String(data);
          if (bytes.Length == 0 || bytes.Length > 32768 || offset + bytes.Length > size) throw new IOException("Invalid file size");
          // The offset advances only after the write and the hash update.
          stream.Write(bytes, 0, bytes.Length); hash.TransformBlock(bytes, 0, bytes.Length, null, 0); offset += bytes.Length;
          emit(new Dictionary<string, object>{{"type","file.ack"},{"id",id},{"offset",offset}});
        } else if (type == "file.end" && mode == "up") {
          if (offset != size) throw new IOException("Incomplete transfer");
          hash.TransformFinalBlock(new byte[0], 0, 0); var sum = Hex(hash.Hash);
          // The hex here is lowercase and is compared exactly, so the sender's digest must be
          // lowercase too.
          if (sum != Wire.Str(msg, "sha256")) throw new IOException("File checksum mismatch");
          // The stream is flushed to disk and closed before the move, and the folder chain is
          // checked again.
          stream.Flush(true); stream.Dispose(); stream = null; CheckRoot();
          // temporary is cleared only after the move succeeds, so a failed move leaves the catch's
          // Dispose to delete the partial file.
          File.Move(temporary, FilePath(name)); temporary = null;
          emit(new Dictionary<string, object>{{"type","file.done"},{"id",id},{"sha256",sum}}); Dispose();
        } else if (type == "file.ack" && mode == "down") {
          // Each acknowledgement must echo the offset reached so far. For a 70,000-byte file,
          // chunks go out at 0, 32,768 and 65,536 (4,464 bytes), and the acknowledgement at 70,000
          // reads nothing and ends the transfer.
          if (Convert.ToInt64(msg["offset"]) != offset) throw new IOException("Unexpected acknowledgement");
          var bytes = new byte[32768]; var read = stream.Read(bytes, 0, bytes.Length);
          if (read > 0) {
            // A file that grows past its opening length fails the download.
            if (offset + read > size) throw new IOException("File changed during transfer");
            hash.TransformBlock(bytes, 0, read, null, 0); var at = offset; offset += read;
            emit(new Dictionary<string, object>{{"type","file.chunk"},{"id",id},{"offset",at},{"data",Convert.ToBase64String(bytes, 0, read)}});
          } else {
            // A file that shrank ends before reaching its length and fails here.
            if (offset != size) throw new IOException("File changed during transfer");
            hash.TransformFinalBlock(new byte[0], 0, 0);
            emit(new Dictionary<string, object>{{"type","file.end"},{"id",id},{"sha256",Hex(hash.Hash)}}); Dispose();
          }
        } else throw new IOException("Unexpected file operation");
        }
      } catch (Exception e) {
        Dispose();
        // Only IOException messages are passed on, and any other failure is reported with one
        // generic text.
        emit(new Dictionary<string, object>{{"type","file.error"},{"message",e is IOException ? e.Message : "File access denied"}});
      }
    }

    static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Cleanup runs as the captured user so the temporary is deleted under the identity that
    /// created it. Fields are nulled as they go, so repeated calls do nothing more.
    /// </summary>
    public void Dispose() {
      lock (gate) {
        using (fileUser == null ? null : fileUser.Impersonate()) {
          if (stream != null) { stream.Dispose(); stream = null; }
          if (hash != null) { hash.Dispose(); hash = null; }
          if (temporary != null) { try { File.Delete(temporary); } catch (IOException) {} catch (UnauthorizedAccessException) {} temporary = null; }
        }
        // Dropping the identity and root makes the next Access bind to whoever is then the console
        // user.
        if (fileUser != null) { fileUser.Dispose(); fileUser = null; root = null; }
      }
    }
  }
}
