using System.Security.Cryptography;
using System.Text;

namespace Ixralio.Core.Security;

/// <summary>
/// Windows user-profile protection via DPAPI. Fixed entropy because reading
/// back requires the exact same entropy.
/// </summary>
public sealed class DpapiKeyProtector : IKeyProtector
{
    /// <summary>
    /// Changing this string makes every previously written key file fail to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ixralio local database key v1");

    /// <summary>
    /// CurrentUser scope means only the same Windows user can unwrap the result.
    /// </summary>
    public byte[] Protect(byte[] secret)
        => ProtectedData.Protect(secret, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] wrapped)
        => ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.CurrentUser);
}
