/*
 * Signature states, a blind flag interface, and closing processes by id.
 */
namespace Selsatro.AntiCheat.Layer2;

public enum SignatureState { Trusted, Valid, Unsigned, Invalid, ExpiredOrRevoked, Otherwise, Unverified }

public interface IBlindAware { bool Blind { get; } }

public interface IProcessCloser
{
    bool TryClose(int pid);
}
