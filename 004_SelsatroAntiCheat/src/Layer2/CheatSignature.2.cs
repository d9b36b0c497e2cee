/*
 * Signature states, a blind flag interface, and closing processes by id.
 */
namespace Selsatro.AntiCheat.Layer2;

public enum SignatureState { Valid, Unsigned, Invalid, Unknown }

public interface IBlindAware { bool Blind { get; } }

public interface IProcessCloser
{
    bool TryClose(int pid);
}
