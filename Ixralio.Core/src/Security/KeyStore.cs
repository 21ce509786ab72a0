using System.Security.Cryptography;

namespace Ixralio.Core.Security;

/// <summary>
/// Generates the 32-byte secret once, keeps it only wrapped by the
/// <see cref="IKeyProtector"/>, and hands out the key as a hex string.
/// </summary>
public sealed class KeyStore
{
    private readonly string _keyFile;
    private readonly IKeyProtector _protector;

    public KeyStore(string keyFile, IKeyProtector protector)
    {
        _keyFile = keyFile;
        _protector = protector;
    }

    public bool Exists => File.Exists(_keyFile);

    public string GetOrCreateKey()
    {
        // An existing file always wins. If it fails to unprotect, the exception propagates and no
        // new key replaces it.
        if (File.Exists(_keyFile))
        {
            var wrapped = File.ReadAllBytes(_keyFile);
            var secret = _protector.Unprotect(wrapped);
            // 32 bytes give 64 uppercase hex characters.
            try { return Convert.ToHexString(secret); }
            finally { CryptographicOperations.ZeroMemory(secret); }
        }
        var fresh = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The parent directory must exist before WriteAllBytes, which does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(_keyFile)!);
            File.WriteAllBytes(_keyFile, _protector.Protect(fresh));
            return Convert.ToHexString(fresh);
        }
        finally { CryptographicOperations.ZeroMemory(fresh); }
    }

    /// <summary>Removes the wrapped key file if it exists.</summary>
    public void Delete()
    {
        if (File.Exists(_keyFile)) File.Delete(_keyFile);
    }
}
