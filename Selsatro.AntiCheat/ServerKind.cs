/*
 * Four server kinds, named Public, Mix, Awp and Fun.
 */
namespace Selsatro.AntiCheat;

public enum ServerKind { Public, Mix, Awp, Fun }
