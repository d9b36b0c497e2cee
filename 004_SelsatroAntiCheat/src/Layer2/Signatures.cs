/*
 * Adds a NotTrusted test that treats the Otherwise and ExpiredOrRevoked signature states alike.
 */
namespace Selsatro.AntiCheat.Layer2;

public static class Signatures
{
    /// All ways a signature can fail to be trusted, grouped.
    public static bool NotTrusted(this SignatureState state) =>
        state is SignatureState.Otherwise or SignatureState.ExpiredOrRevoked;
}
