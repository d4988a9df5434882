/*
 * Stores, reads and deletes string secrets as generic Windows credentials through advapi32, with
 * the target name formed as service.account. Set marshals the secret's UTF-16 bytes and the names
 * into unmanaged memory for CredWriteW and frees them whatever the outcome. Get copies the blob
 * back out and releases the returned buffer with CredFree. A not-found error becomes null or
 * false; any other Win32 error becomes InvalidOperationException. The ApiKey methods fix service
 * and account to the two constants.
 */
using System.Runtime.InteropServices;

namespace ZalraDex.Services.Storage;

/// <summary>
/// API Key 加密存储（Windows Credential Manager）。service/account 由调用方传入；
/// API Key 使用 <see cref="ServiceName"/> / <see cref="ApiKeyAccount"/> 这一单一凭据。
/// </summary>
public sealed class VaultService
{
    public const string ServiceName = "com.brivivio.cn.anyscp.credentials";
    public const string ApiKeyAccount = "brivivio-api-key";

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the failure code after these calls return
    /// false.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW([In] ref CREDENTIAL credential, [In] uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDeleteW(string target, uint type, int flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree([In] IntPtr cred);

    private const int CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// Keeps the credential for later logon sessions of the same user on this computer.
    /// </summary>
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    // 与 Win32 CREDENTIALW 内存布局一致（CredentialBlob 在其后），不可改字段顺序。
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    public string? GetApiKey() => Get(ServiceName, ApiKeyAccount);
    public void SetApiKey(string apiKey) => Set(ServiceName, ApiKeyAccount, apiKey);
    public bool DeleteApiKey() => Delete(ServiceName, ApiKeyAccount);

    public void Set(string service, string account, string secret)
    {
        // This UTF-16 encoding must match the Encoding.Unicode decode in Get; the blob carries no
        // terminating null.
        var bytes = System.Text.Encoding.Unicode.GetBytes(secret);
        var targetName = Target(service, account);
        // Fields not set stay zero, so no comment, alias or attributes are written.
        var cred = new CREDENTIAL
        {
            Flags = 0,
            Type = CRED_TYPE_GENERIC,
            TargetName = Marshal.StringToHGlobalUni(targetName),
            CredentialBlobSize = bytes.Length,
            CredentialBlob = Marshal.AllocHGlobal(bytes.Length),
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = Marshal.StringToHGlobalUni(account),
        };
        try
        {
            Marshal.Copy(bytes, 0, cred.CredentialBlob, bytes.Length);
            if (!CredWriteW(ref cred, 0))
            {
                var err = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"CredWrite 失败（{targetName}）：Win32 错误 {err}");
            }
        }
        finally
        {
            // Freed on both success and failure, so the unmanaged copies are released even when
            // the InvalidOperationException is thrown.
            Marshal.FreeHGlobal(cred.TargetName);
            Marshal.FreeHGlobal(cred.CredentialBlob);
            Marshal.FreeHGlobal(cred.UserName);
        }
    }

    public string? Get(string service, string account)
    {
        if (!CredReadW(Target(service, account), CRED_TYPE_GENERIC, 0, out var ptr))
        {
            var err = Marshal.GetLastWin32Error();
            if (err == ERROR_NOT_FOUND) return null;
            throw new InvalidOperationException($"CredRead 失败：Win32 错误 {err}");
        }
        try
        {
            // The pointer from CredReadW refers to a CREDENTIALW laid out as this struct.
            // CredentialBlobSize counts bytes, so an n-character secret reads back as 2n bytes.
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            return System.Text.Encoding.Unicode.GetString(bytes);
        }
        finally
        {
            // The blob has already been copied into a managed string, so the returned value stays
            // valid after the buffer is freed.
            CredFree(ptr);
        }
    }

    public bool Delete(string service, string account)
    {
        if (CredDeleteW(Target(service, account), CRED_TYPE_GENERIC, 0)) return true;
        var err = Marshal.GetLastWin32Error();
        if (err == ERROR_NOT_FOUND) return false;
        throw new InvalidOperationException($"CredDelete 失败：Win32 错误 {err}");
    }

    /// <summary>Credential Manager 的 TargetName 约定：service.account。</summary>
    private static string Target(string service, string account) => service + "." + account;
}
