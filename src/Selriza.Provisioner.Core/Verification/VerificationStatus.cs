/*
 * Six verification outcomes; an unset value reads as UpToDate, which is zero.
 */
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Core.Verification;

public enum VerificationStatus
{
    UpToDate,
    Missing,
    WrongSize,
    HashMismatch,
    Untrusted,
    ExtraUnmanaged
}
