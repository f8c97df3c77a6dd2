/*
 * Gets the Windows identity and profile directory of the user signed in to the active console
 * session. It uses WTS and userenv calls, and throws an IOException when no user token is
 * available for that session.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace LanleNia {
    static class ConsoleUser {
        [DllImport("kernel32.dll")] internal static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll",SetLastError=true)]
        internal static extern bool WTSQueryUserToken(uint session,out IntPtr token);
        [DllImport("userenv.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool GetUserProfileDirectory(IntPtr token,StringBuilder path,ref uint length);
        [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr handle);
        internal static WindowsIdentity Identity(out string profile) {
            IntPtr token;
            if(!WTSQueryUserToken(WTSGetActiveConsoleSessionId(),out token))throw new System.IO.IOException("File transfer needs a signed-in console user");
            try {
                // The length is counted in characters; the call reads it as the buffer capacity
                // and may update it.
                uint length=32768;var buffer=new StringBuilder((int)length);
                if(!GetUserProfileDirectory(token,buffer,ref length))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                profile=buffer.ToString();return new WindowsIdentity(token);
            } finally{CloseHandle(token);}
        }
    }
}
