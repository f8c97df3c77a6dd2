/*
 * Stages and applies signed agent releases. StageNext, running as the system service, fetches a
 * signed manifest and checks it with Verify against the embedded key and the recorded sequence
 * floor. It then downloads the package into the stage directory and stores the manifest beside it.
 * Dispatch starts a copy of the installed binary as updater.exe, and Apply, running from that
 * copy, takes a global mutex. ApplyCore then re-verifies, backs up, swaps, restarts the service
 * and waits for a health file, restoring the backup on failure. update-state.json holds the last
 * attempted sequence, which becomes the floor for later checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LanleNia {
    /// <summary>
    /// Values from a verified manifest; Size is within 1..MaxPackage bytes and Hash is 64 lowercase
    /// hex characters.
    /// </summary>
    sealed class ReleaseManifest { public int Sequence; public long Size; public string Hash, Version; }
    // Signed self-update: the service only verifies/stages, then a system updater swaps and rolls back.
    static class AgentUpdate {
        /// <summary>
        /// 25 MiB cap on the signed size field, and so on the bytes accepted during a download.
        /// </summary>
        const int MaxPackage=25*1024*1024;
        internal static readonly string Stage=Path.Combine(Installer.DataDirectory,"Update");
        /// <summary>
        /// Returns the embedded release key as RSA XML text, or null when the resource is absent; a
        /// null key makes StageNext return false and Verify throw unless a key is passed in.
        /// </summary>
        static string PublicKey(){ using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("LanleNia.ReleasePublicKey")){ if(stream==null)return null; using(var reader=new StreamReader(stream))return reader.ReadToEnd(); } }
        /// <summary>
        /// The envelope carries base64 payload and signature; the signature must decode to exactly
        /// 512 bytes, the length of an RSA-4096 signature, and is checked with SHA-256 before any
        /// payload field is read.
        /// </summary>
        internal static ReleaseManifest Verify(string envelope,int floor,string origin,DateTimeOffset now,string publicKey=null) {
            if(envelope.Length>16*1024)throw new InvalidDataException("Update manifest too large");
            var data=Wire.Parse(envelope);
            var payload=Convert.FromBase64String(Wire.Str(data,"payload"));
            var signature=Convert.FromBase64String(Wire.Str(data,"signature"));
            if(payload.Length>8192||signature.Length!=512) throw new InvalidDataException("Invalid update signature format");
            using(var rsa=new RSACryptoServiceProvider()){ rsa.PersistKeyInCsp=false; rsa.FromXmlString(publicKey??PublicKey()??throwMissingKey()); if(rsa.KeySize!=4096||!rsa.VerifyData(payload,"SHA256",signature))throw new CryptographicException("Update is not signed by GARTEDOR"); }
            // This decoder throws on invalid UTF-8 instead of substituting characters, so the
            // parsed text is exactly the signed bytes.
            var manifest=Wire.Parse(new UTF8Encoding(false,true).GetString(payload));
            var published=Number(manifest,"published",0,4102444800); var expires=Number(manifest,"expires",0,4102444800);
            var current=(now.UtcDateTime-new DateTime(1970,1,1)).TotalSeconds; var sequence=(int)Number(manifest,"sequence",1,int.MaxValue);
            var hash=Wire.Str(manifest,"sha256"); var version=Wire.Str(manifest,"version");
            // Rejects the release if its sequence does not exceed the floor, if it is published
            // more than 300 s ahead, or if it has expired or expires before it is published. It
            // also fails if the window exceeds 45 days: published 1000 with expires 3889000
            // passes, but 3889001 fails. Versions need three or four groups of 1-4 digits, as in
            // 1.2.3 or 1.2.3.4.
            if(Number(manifest,"schema",1,1)!=1||Wire.Str(manifest,"product")!="lanlenia"||Wire.Str(manifest,"channel")!="production"||Wire.Str(manifest,"origin")!=origin||origin!="https://manager.example"||sequence<=floor||published>current+300||expires<=current||expires<=published||expires-published>45L*24*60*60||!Regex.IsMatch(hash,"\\A[a-f0-9]{64}\\z")||!Regex.IsMatch(version,"\\A[0-9]{1,4}(\\.[0-9]{1,4}){2,3}\\z"))throw new InvalidDataException("Release is expired, replayed or for a different installation");
            return new ReleaseManifest{Sequence=sequence,Size=Number(manifest,"size",1,MaxPackage),Hash=hash,Version=version};
        }
        static string throwMissingKey(){throw new CryptographicException("No release key is pinned");}
        /// <summary>
        /// Only int or long values from the parser pass, so strings or fractional numbers fail even
        /// when in range; low and high are inclusive.
        /// </summary>
        static long Number(Dictionary<string,object> data,string field,long low,long high){
            object value; if(!data.TryGetValue(field,out value)||!(value is int)&&!(value is long))throw new InvalidDataException("Invalid release number");
            var number=Convert.ToInt64(value); if(number<low||number>high)throw new InvalidDataException("Release number out of bounds"); return number;
        }
        /// <summary>
        /// Lowercase hex with no separators, the same form the manifest's sha256 pattern demands.
        /// </summary>
        internal static string HashFile(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
        internal static void VerifyPackage(string path,ReleaseManifest manifest){if(new FileInfo(path).Length!=manifest.Size||HashFile(path)!=manifest.Hash)throw new CryptographicException("Update package differs from its signed manifest");}
        static readonly string State=Path.Combine(Installer.DataDirectory,"update-state.json");
        static readonly string Healthy=Path.Combine(Installer.DataDirectory,"update-healthy.json");
        /// <summary>
        /// A missing state file or sequence field yields the built-in minimum, and a recorded
        /// sequence below it is raised to it.
        /// </summary>
        static int Floor(){ if(!File.Exists(State))return 111; var data=Wire.Parse(File.ReadAllText(State)); return Math.Max(111,Wire.Num(data,"sequence",111)); }
        /// <summary>
        /// Writes a .tmp sibling, then replaces or moves it over the target, so readers see the old
        /// or the complete new text, never a partial write.
        /// </summary>
        static void AtomicText(string path,string data){ var temp=path+".tmp"; File.WriteAllText(temp,data,new UTF8Encoding(false)); if(File.Exists(path))File.Replace(temp,path,null); else File.Move(temp,path); }
        /// <summary>
        /// Its sequence and version are constants of the running binary, so ApplyCore counts an
        /// update healthy only when the new binary's constants equal its manifest; outside the
        /// system identity nothing is written.
        /// </summary>
        internal static void MarkHealthy(){ if(!DesktopAccess.IsSystem)return; AtomicText(Healthy,Wire.Json(new{sequence=111,version="0.1.11",process=Process.GetCurrentProcess().Id})); }
        /// <summary>
        /// Walks from the path up to the root and throws if any existing ancestor is a reparse
        /// point; missing directories are skipped.
        /// </summary>
        static void CheckDirectory(string path){for(var item=new DirectoryInfo(path);item!=null;item=item.Parent)if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Update directories must not be reparse points");}
        internal static async Task<bool> StageNext(Dictionary<string,object> identity) {
            if(!DesktopAccess.IsSystem||PublicKey()==null)return false;
            // The data directory is checked before Stage is created under it, and Stage itself is
            // checked once it exists.
            CheckDirectory(Installer.DataDirectory);Directory.CreateDirectory(Stage);CheckDirectory(Stage);
            var certificate=DeviceIdentity.Load(identity,true);
            try {
                var metadata=await Wire.Post(ServerTrust.DeviceEndpoint(identity),"/api/device/update",new{
                    device_id=identity["device_id"],secret=identity["secret"]},certificate).ConfigureAwait(false);
                // Metadata without a payload means no release is offered.
                if(!metadata.ContainsKey("payload"))return false;
                // Re-serialises the metadata so manifest.json holds the same envelope that Verify
                // accepts here.
                var envelope=Wire.Json(metadata);var floor=Floor();
                // Passing floor-1 lets a release equal to the recorded sequence verify; the next
                // line skips it, so only strictly newer releases are downloaded.
                var verified=Verify(envelope,floor-1,Wire.Str(identity,"server"),DateTimeOffset.UtcNow,null);
                if(verified.Sequence==floor)return false;
                var request=(HttpWebRequest)WebRequest.Create(ServerTrust.DeviceEndpoint(identity)+"/api/device/update");
                // The 120-second token aborts the request through Register, bounding the whole
                // download on top of the 30-second per-operation timeouts.
                using(var downloadCancel=new CancellationTokenSource(TimeSpan.FromSeconds(120))){
                    var cancel=downloadCancel.Token;using(cancel.Register(request.Abort)){
                    request.Method="POST";request.ContentType="application/json";request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.ClientCertificates.Add(certificate);
                    request.ServicePoint.Expect100Continue=false;
                    // The body names the verified hash, so the request is for the package
                    // described by the signed manifest.
                    var body=Encoding.UTF8.GetBytes(Wire.Json(new{device_id=identity["device_id"],secret=identity["secret"],hash=verified.Hash}));
                    request.ContentLength=body.Length;using(var output=await request.GetRequestStreamAsync().ConfigureAwait(false))await output.WriteAsync(body,0,body.Length).ConfigureAwait(false);
                    var packageName=Path.Combine(Stage,"next.exe");
                    using(var response=await request.GetResponseAsync().ConfigureAwait(false))
                    using(var input=response.GetResponseStream())
                    using(var file=new FileStream(packageName,FileMode.Create,FileAccess.Write,FileShare.None)){
                        long total=0;var buffer=new byte[65536];int count;
                        // Counts bytes as they arrive and throws once the total passes the signed
                        // size, before writing that chunk, so at most Size bytes reach disk.
                        while((count=await input.ReadAsync(buffer,0,buffer.Length,cancel).ConfigureAwait(false))>0){total+=count;if(total>verified.Size)throw new InvalidDataException("Update package exceeded signed size");await file.WriteAsync(buffer,0,count,cancel).ConfigureAwait(false);}
                        // Flushes to disk so the hash check below reads the complete file.
                        file.Flush(true);
                    }
                    // manifest.json is written only after next.exe matches size and hash;
                    // ApplyCore still re-verifies both before using them.
                    VerifyPackage(packageName,verified);AtomicText(Path.Combine(Stage,"manifest.json"),envelope);AgentLog.Write(true,"update.verified");return true;
                }}
            } finally { if(certificate!=null)certificate.Dispose(); }
        }
        /// <summary>
        /// Runs the swap from a copy of the agent, so the process doing the replacement never
        /// executes the file being replaced.
        /// </summary>
        internal static Process Dispatch() {
            if(!DesktopAccess.IsSystem)throw new IOException("Service identity required");
            var source=Path.Combine(Installer.InstallDirectory,"LanleNia.exe");var updater=Path.Combine(Stage,"updater.exe");
            CheckDirectory(Stage);File.Copy(source,updater,true);Installer.SecureFile(updater,false);
            // Compares hashes after SecureFile, so the started updater is byte-identical to the
            // installed agent.
            if(HashFile(source)!=HashFile(updater))throw new CryptographicException("Updater copy mismatch");
            // Hand off only after the installed updater is the exact agent binary.
            return Process.Start(new ProcessStartInfo(updater,"--apply-update"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=AgentUpdate.Stage});
        }
        internal static void Apply() {
            if(!DesktopAccess.IsSystem||!Path.GetFullPath(Assembly.GetExecutingAssembly().Location).Equals(Path.Combine(Stage,"updater.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("Installed service updater required");
            bool createdNew;
            using(var gate=new Mutex(true,@"Global\LanleNiaUpdate",out createdNew)) {
                // If the global mutex already existed, another updater holds it and this one
                // returns without changes.
                if(!createdNew)return;
                try { ApplyCore(); } finally { gate.ReleaseMutex(); }
            }
        }
        static void ApplyCore() {
            CheckDirectory(Stage);CheckDirectory(Installer.InstallDirectory);string next=Path.Combine(Stage,"next.exe");string installed=Path.Combine(Installer.InstallDirectory,"LanleNia.exe");string previous=Path.Combine(Stage,"previous.exe");
            var identity=Installer.LoadDevice();
            // Re-verifies with the unreduced floor, so a sequence already recorded as applying,
            // installed or rolled back is refused.
            var verified=Verify(File.ReadAllText(Path.Combine(Stage,"manifest.json")),Floor(),Wire.Str(identity,"server"),DateTimeOffset.UtcNow,null);
            VerifyPackage(next,verified);var oldHash=HashFile(installed);bool swapped=false;
            // Recording "applying" before any file changes raises the floor, so this release
            // cannot be applied twice even if the updater dies mid-swap.
            AtomicText(State,Wire.Json(new{sequence=verified.Sequence,state="applying",version=verified.Version}));
            using(var service=new ServiceController("LanleNia")) {
                try {
                    if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
                    File.Copy(installed,previous,true);if(HashFile(previous)!=oldHash)throw new IOException("Backup verification failed");
                    // Removing the old health file means only a file written after the restart can
                    // end the wait below.
                    if(File.Exists(Healthy))File.Delete(Healthy);
                    // The candidate sits beside the installed binary so File.Replace works on one
                    // volume, and it is verified again after SecureFile.
                    var candidate=Path.Combine(Installer.InstallDirectory,"LanleNia.next.exe");File.Copy(next,candidate,true);Installer.SecureFile(candidate,true);VerifyPackage(candidate,verified);
                    // Makes up to 21 attempts 250 ms apart while the stopped service's file may
                    // still be locked. swapped marks that the installed binary changed and must be
                    // restored on failure.
                    for(var retry=0;;retry++){try{File.Replace(candidate,installed,null);swapped=true;break;}catch(IOException){if(retry==20)throw;System.Threading.Thread.Sleep(250);}}
                    service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));
                    var watch=Stopwatch.StartNew();var healthy=false;
                    // Polls once a second for up to 90 s for a health file whose sequence and
                    // version both equal the manifest's.
                    while(watch.Elapsed<TimeSpan.FromSeconds(90)) {
                        if(File.Exists(Healthy)) { var health=Wire.Parse(File.ReadAllText(Healthy)); if(Wire.Num(health,"sequence",0)==verified.Sequence&&Wire.Str(health,"version")==verified.Version){healthy=true;break;} }
                        Thread.Sleep(1000);
                    }
                    if(!healthy)throw new IOException("Updated service did not authenticate to its server");
                    AtomicText(State,Wire.Json(new{sequence=verified.Sequence,state="installed",version=verified.Version}));
                    AgentLog.Write(true,"update.installed");
                } catch(Exception error) {
                    AgentLog.Write(true,"update.failed",error);
                    if(swapped){
                        service.Refresh();if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
                        // Rehashes the backup before restoring it, so the binary put back is the
                        // one hashed before the swap.
                        if(HashFile(previous)!=oldHash)throw new CryptographicException("Rollback binary changed");
                        var rollback=Path.Combine(Installer.InstallDirectory,"LanleNia.rollback.exe");File.Copy(previous,rollback,true);Installer.SecureFile(rollback,true);File.Replace(rollback,installed,null);
                    }
                    service.Refresh();if(service.Status==ServiceControllerStatus.Stopped)service.Start();
                    // Keeps the failed sequence as the recorded state, so the floor stays raised
                    // and the same release is not retried.
                    AtomicText(State,Wire.Json(new{sequence=verified.Sequence,state="rolled-back",version=verified.Version}));
                    AgentLog.Write(true,"update.rolled_back");
                }
            }
        }
    }
}
