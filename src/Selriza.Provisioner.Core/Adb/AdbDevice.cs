using System.Linq;

namespace Selriza.Provisioner.Core.Adb
{
    /// <summary>
    /// One row of `adb devices -l` output — an ADB endpoint reachable from
    /// the host.
    /// </summary>
    public sealed record AdbDevice(string Serial, string State, string Description);
}
