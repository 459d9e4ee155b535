/*
 * Two hash choices; None is zero, so an unset HashMode means None.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Selriza.Provisioner.Core.Manifest;

public enum HashMode
{
    None,
    Sha256
}
