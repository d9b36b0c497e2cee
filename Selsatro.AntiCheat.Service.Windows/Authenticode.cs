/*
 * Verifies a file's Authenticode signature with WinVerifyTrust: the signature embedded in the file
 * first and, for a file that carries none, the system catalogs that list its hash. A valid
 * signature whose signer TrustedPublishers lists is Trusted. Revocation is not fetched, so a check
 * never waits on the network. Results are cached per path, size and write time, so an unchanged
 * file is verified once.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

public static class Authenticode
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2, RevokeNone = 0, ChoiceFile = 1, ChoiceCatalog = 2;
    private const uint StateVerify = 1, StateClose = 2, CacheOnlyUrlRetrieval = 0x1000;

    private static readonly ConcurrentDictionary<(string Path, long Size, long Ticks), (SignatureState State, string? Subject)> Cache = new();

    /// <summary>What the file's signature is worth; Unverified when the file cannot be read.</summary>
    public static SignatureState Check(string path) => Verify(path).State;

    /// <summary>The signer certificate's subject, e.g. "CN=Valve Corp., O=Valve Corp., ...", or null.</summary>
    public static string? SignerSubject(string path) => Verify(path).Subject;

    private static (SignatureState State, string? Subject) Verify(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return (SignatureState.Unverified, null);
            if (Cache.Count > 4000) Cache.Clear();   // a bound, not an expiry
            return Cache.GetOrAdd((path, file.Length, file.LastWriteTimeUtc.Ticks), _ => Judge(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (SignatureState.Unverified, null);
        }
    }

    private static (SignatureState State, string? Subject) Judge(string path)
    {
        var (code, subject) = VerifyEmbedded(path);
        // No signature in the file: Windows' own files are mostly signed through a catalog.
        if (State(code) == SignatureState.Unsigned && VerifyCatalog(path) is { } catalog) (code, subject) = catalog;
        var state = State(code);
        return (state == SignatureState.Valid && TrustedPublishers.IsTrusted(subject) ? SignatureState.Trusted : state, subject);
    }

    private static SignatureState State(int code) => unchecked((uint)code) switch
    {
        0 => SignatureState.Valid,
        0x800B0100 or 0x800B0003 or 0x800B0001 => SignatureState.Unsigned,  // no signature, unknown form or provider
        0x80096010 or 0x80096004 => SignatureState.Invalid,                  // bad digest, bad certificate signature
        0x800B0101 or 0x800B010C or 0x80092010 => SignatureState.ExpiredOrRevoked,
        0x80092003 => SignatureState.Unverified,                             // the file could not be read
        _ => SignatureState.Otherwise,                                       // untrusted root, broken chain, distrusted
    };

    private static (int Code, string? Subject) VerifyEmbedded(string path)
    {
        var text = Marshal.StringToHGlobalUni(path);
        try
        {
            return Trust(ChoiceFile, new FileInfoData { Size = (uint)Marshal.SizeOf<FileInfoData>(), FilePath = text });
        }
        finally { Marshal.FreeHGlobal(text); }
    }

    /// <summary>The catalog verdict for the file's hash, or null when no catalog lists it.</summary>
    private static (int Code, string? Subject)? VerifyCatalog(string path)
    {
        foreach (var algorithm in (string[])["SHA256", "SHA1"])
        {
            if (!CryptCATAdminAcquireContext2(out var admin, 0, algorithm, 0, 0)) continue;
            try
            {
                using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var handle = file.DangerousGetHandle();
                uint size = 0;
                CryptCATAdminCalcHashFromFileHandle2(admin, handle, ref size, null, 0);
                var hash = new byte[size];
                if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(admin, handle, ref size, hash, 0)) continue;
                var catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, 0);
                if (catalog == 0) continue;
                try
                {
                    var info = new CatalogInfo { Size = (uint)Marshal.SizeOf<CatalogInfo>() };
                    if (!CryptCATCatalogInfoFromContext(catalog, ref info, 0)) continue;
                    nint catalogPath = Marshal.StringToHGlobalUni(info.CatalogFile), tag = Marshal.StringToHGlobalUni(Convert.ToHexString(hash)),
                        member = Marshal.StringToHGlobalUni(path);
                    try
                    {
                        return Trust(ChoiceCatalog, new CatalogInfoData
                        {
                            Size = (uint)Marshal.SizeOf<CatalogInfoData>(), CatalogFilePath = catalogPath, MemberTag = tag,
                            MemberFilePath = member, MemberFile = handle, CatAdmin = admin,
                        });
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(catalogPath);
                        Marshal.FreeHGlobal(tag);
                        Marshal.FreeHGlobal(member);
                    }
                }
                finally { CryptCATAdminReleaseCatalogContext(admin, catalog, 0); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
            finally { CryptCATAdminReleaseContext(admin, 0); }
        }
        return null;
    }

    /// <summary>One WinVerifyTrust pass: verify, read the signer while the state is open, close it.</summary>
    private static (int Code, string? Subject) Trust<T>(uint choice, T info) where T : struct
    {
        var block = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            Marshal.StructureToPtr(info, block, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = UiNone, RevocationChecks = RevokeNone,
                UnionChoice = choice, Info = block, StateAction = StateVerify, ProvFlags = CacheOnlyUrlRetrieval,
            };
            var action = GenericVerifyV2;
            var code = WinVerifyTrust(-1, ref action, ref data);
            var subject = Subject(data.StateData);
            data.StateAction = StateClose;
            WinVerifyTrust(-1, ref action, ref data);
            return (code, subject);
        }
        finally { Marshal.FreeHGlobal(block); }
    }

    private static string? Subject(nint state)
    {
        var provider = state == 0 ? 0 : WTHelperProvDataFromStateData(state);
        var signer = provider == 0 ? 0 : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        var cert = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer, 0);
        // CRYPT_PROVIDER_CERT: a DWORD size, then the PCCERT_CONTEXT at pointer alignment.
        var context = cert == 0 ? 0 : Marshal.ReadIntPtr(cert, nint.Size);
        if (context == 0) return null;
        using var certificate = new X509Certificate2(context);
        return certificate.Subject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint Info;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProvFlags, UiContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfoData
    {
        public uint Size;
        public nint FilePath, File, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CatalogInfoData
    {
        public uint Size, CatalogVersion;
        public nint CatalogFilePath, MemberTag, MemberFilePath, MemberFile, CalculatedFileHash;
        public uint CalculatedFileHashSize;
        public nint CatalogContext, CatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string CatalogFile;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperProvDataFromStateData(nint state);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvSignerFromChain(nint provider, uint signer, bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint cert);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminAcquireContext2(out nint admin, nint subsystem, string algorithm, nint policy, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint admin, nint file, ref uint size, [Out] byte[]? hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint admin, byte[] hash, uint size, uint flags, nint previous);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATCatalogInfoFromContext(nint catalog, ref CatalogInfo info, uint flags);

    [DllImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint admin, nint catalog, uint flags);

    [DllImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptCATAdminReleaseContext(nint admin, uint flags);
}
