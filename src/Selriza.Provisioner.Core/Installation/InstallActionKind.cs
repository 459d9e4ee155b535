/*
 * Enumerates five install action kinds, numbered from zero in declaration order.
 */
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Core.Installation;

public enum InstallActionKind
{
    PushFile,
    ReplaceFile,
    LeaveExisting,
    RemoveUnexpectedFile,
    WriteReleaseMarker
}
