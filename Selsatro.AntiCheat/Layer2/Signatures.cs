/*
 * Adds a NotTrusted test that treats unsigned, invalid, expired or revoked and other failed signatures alike.
 */
namespace Selsatro.AntiCheat.Layer2;

public static class Signatures
{
    /// All ways a signature can fail to be trusted, grouped.
    public static bool NotTrusted(this SignatureState state) =>
        state is SignatureState.Unsigned or SignatureState.Invalid or SignatureState.ExpiredOrRevoked
            or SignatureState.Otherwise;
}
