/*
 * Encrypts and decrypts strings with the Windows DPAPI calls in crypt32 so they can be stored as
 * Base64 text. Protect and Unprotect convert between UTF-8 text and Base64, and both go through
 * Transform. Transform copies the bytes into unmanaged memory, calls the API and copies the result
 * back out. Both map an empty input to an empty string.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Rentatra.Client.Shared;

public static class Dpapi
{
    /// <summary>
    /// Makes the call fail instead of showing any prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob pIn, string desc, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob pOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob pIn, IntPtr desc, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob pOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(plain), true));
    }

    /// <summary>
    /// Any failure, whether bad Base64 or data DPAPI will not decrypt for this user, yields an
    /// empty string, so callers cannot tell it from an empty secret.
    /// </summary>
    public static string Unprotect(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        try
        {
            return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(b64), false));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// No entropy and no scope flag are passed, so the output is tied to the current Windows user's
    /// key alone.
    /// </summary>
    private static byte[] Transform(byte[] input, bool encrypt)
    {
        var inBlob = new Blob();
        var outBlob = new Blob();
        var buffer = Marshal.AllocHGlobal(input.Length);
        try
        {
            Marshal.Copy(input, 0, buffer, input.Length);
            inBlob.cbData = input.Length;
            inBlob.pbData = buffer;
            bool ok = encrypt
                ? CryptProtectData(ref inBlob, "Rentatra Client", IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);
            // The error code must be read right after the native call, because SetLastError=true
            // captures it only for that call.
            if (!ok)
                throw new InvalidOperationException($"DPAPI 调用失败，Win32 错误码 {Marshal.GetLastWin32Error()}");

            var output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
            return output;
        }
        finally
        {
            // The API allocates the output itself, so it is released with LocalFree, while the
            // input buffer came from AllocHGlobal and goes back through FreeHGlobal.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count, then a pointer to the bytes.
    /// </summary>
    private struct Blob
    {
        public int cbData;
        public IntPtr pbData;
    }
}
