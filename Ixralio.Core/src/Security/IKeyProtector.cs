/*
 * Declares a contract for wrapping secret bytes and unwrapping wrapped bytes.
 */
namespace Ixralio.Core.Security;

public interface IKeyProtector
{
    byte[] Protect(byte[] secret);
    byte[] Unprotect(byte[] wrapped);
}
