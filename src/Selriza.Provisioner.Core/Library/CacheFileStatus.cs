/*
 * Names three cache file states; Verified is zero, so default(CacheFileStatus) reads as Verified.
 */
using System.Text.Json;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Core.Library;

public enum CacheFileStatus
{
    Verified,
    Missing,
    Different
}
