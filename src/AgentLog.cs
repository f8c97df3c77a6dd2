/*
 * Appends one-line diagnostics with a UTC timestamp to agent.log. The file goes in the service
 * data directory, or in the user's local application data for non-service callers. Writers are
 * serialised on one lock, and the file rotates to a single .old copy once it passes 256 KiB. Any
 * failure while logging is swallowed, so callers never see it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;

namespace LanleNia {
    // Bounded redacted diagnostics; no request secrets or stream contents.
    static class AgentLog {
        static readonly object gate=new object();
        // Records latency without request-specific content or identifiers.
        internal static void Timing(bool service,string operation,long milliseconds){
            // Clamps the value to 0..600000 ms, so a reading of -5 logs 0 and 900000 logs 600000.
            Write(service,operation+" elapsed_ms="+Math.Max(0L,Math.Min(600000L,milliseconds)));
        }
        internal static void Write(bool service,string operation,Exception error=null) {
            try {
                lock(gate) {
                    var directory=service ? Installer.DataDirectory :
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LanleNia","Logs");
                    Directory.CreateDirectory(directory);
                    var path=Path.Combine(directory,"agent.log");
                    // Rotation happens before the append: a 300 KiB log becomes agent.log.old,
                    // replacing any earlier .old, and this line starts a fresh file.
                    if(File.Exists(path)&&new FileInfo(path).Length>256*1024){ var old=path+".old"; if(File.Exists(old))File.Delete(old); File.Move(path,old); }
                    var detail="";
                    // Walks the exception and every inner exception, recording only type names,
                    // HResults and status enums, never messages.
                    for(var exception=error;exception!=null;exception=exception.InnerException){
                        detail+=" "+exception.GetType().Name+"/"+exception.HResult;
                        var web=exception as WebException; if(web!=null)detail+="/"+web.Status;
                        var ws=exception as WebSocketException; if(ws!=null)detail+="/"+ws.WebSocketErrorCode;
                    }
                    File.AppendAllText(path,DateTime.UtcNow.ToString("o")+" "+operation+detail+Environment.NewLine);
                }
            } catch(Exception){}
        }
    }
}
