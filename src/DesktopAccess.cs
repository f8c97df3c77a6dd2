using System.Security.Principal;

namespace LanleNia {
  static class DesktopAccess {
    /// <summary>
    /// Whether this process runs as LocalSystem, as the LanleNia service does.
    /// </summary>
    internal static bool IsSystem { get { using (var identity = WindowsIdentity.GetCurrent()) return identity.IsSystem; } }
  }
}
