/*
 * Reads, writes and deletes a licence key stored as a generic Windows credential under one fixed
 * target name, by calling the advapi32 credential functions through P/Invoke. Citeste first looks
 * at the test environment variables, then reads the credential, copies its blob out as UTF-8 text
 * and frees the native buffer. Scrie copies the UTF-8 bytes into unmanaged memory only for the
 * duration of CredWrite. DinText turns pasted text into a bare key before it is stored.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BriveTro.AutoCad;

/// <summary>
/// Cheia de licență, păstrată în Windows Credential Manager. Variabila
/// DALTELOR_CHEIE_PROBA are prioritate doar pe serverul de probă (DALTELOR_SERVER).
/// </summary>
internal static class Cheie
{
    private const string Tinta = "DALTELOR/brivetro.ro";
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    public static string Citeste()
    {
        // The test key is honoured only while DALTELOR_SERVER is non-blank. A blank or whitespace
        // test key falls through to the stored credential.
        string? doarProba = Environment.GetEnvironmentVariable("DALTELOR_SERVER");
        if (!string.IsNullOrWhiteSpace(doarProba))
        {
            string? proba = Environment.GetEnvironmentVariable("DALTELOR_CHEIE_PROBA");
            if (!string.IsNullOrWhiteSpace(proba)) return proba.Trim();
        }
        // A failed read or a null pointer gives an empty string instead of an exception, so
        // callers must treat "" as "no key stored".
        if (!CredRead(Tinta, CRED_TYPE_GENERIC, 0, out IntPtr cred) || cred == IntPtr.Zero)
            return "";
        // The finally block returns the buffer allocated by CredRead through CredFree, even when
        // marshalling or decoding throws.
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(cred);
            // A credential with no blob, or a size of zero or less, also reads as an empty key.
            if (c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize <= 0) return "";
            var bytes = new byte[c.CredentialBlobSize];
            Marshal.Copy(c.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes).Trim();
        }
        finally { CredFree(cred); }
    }

    public static bool Scrie(string valoare)
    {
        // A null value is stored as zero bytes rather than failing.
        byte[] data = Encoding.UTF8.GetBytes(valoare ?? "");
        IntPtr blob = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, blob, data.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Tinta,
                UserName = "daltelor",
                CredentialBlobSize = data.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            // CredWrite replaces any existing credential with the same target and type, and
            // failure is reported only as false. The blob is freed afterwards because CredWrite
            // has finished with it by then.
            return CredWrite(ref c, 0);
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// The delete result is discarded, so deleting a missing credential is silent.
    /// </summary>
    public static void Sterge() => CredDelete(Tinta, CRED_TYPE_GENERIC, 0);

    /// <summary>
    /// Acceptă cheia lipită brută sau dintr-un link cu „/mcp/", fără zgomot în jur.
    /// </summary>
    public static string DinText(string text)
    {
        string t = (text ?? "").Trim();
        int i = t.IndexOf("/mcp/", StringComparison.OrdinalIgnoreCase);
        if (i >= 0) t = t.Substring(i + 5);
        // Cutting at the first '/', '?', '#' or space turns "abc123?x=1" into "abc123"; text
        // without "/mcp/" is only trimmed and cut in the same way.
        int q = t.IndexOfAny(new[] { '/', '?', '#', ' ' });
        if (q >= 0) t = t.Substring(0, q);
        return t;
    }

    /// <summary>
    /// The sequential Unicode layout must follow the native credential structure field by field,
    /// with strings marshalled as wide-character pointers; reordering fields would corrupt
    /// PtrToStructure and CredWrite.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);
}
