/*
 * Supplies the Windows DPAPI encryption that the file-based secret store applies to each secret,
 * tied to the current user account and a fixed entropy value.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Garvora.Core.Platform;
using Garvora.Core.Session;

namespace Garvora.Platform;

/// <summary>Secrets encrypted for the current Windows user (DPAPI), one file each under
/// <c>secrets/{name}/</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : FileSecretStore
{
    /// <summary>
    /// Protect and Unprotect must pass identical entropy, so changing these bytes leaves secrets
    /// already written unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "Garvora.secrets"u8.ToArray();

    private DpapiSecretStore(string dir) : base(dir) { }

    public static DpapiSecretStore For(AppDataLayout layout, string name) =>
        new(Path.Combine(layout.Root, "secrets", name));

    protected override byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    protected override byte[] Unprotect(byte[] stored) =>
        ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser);
}
