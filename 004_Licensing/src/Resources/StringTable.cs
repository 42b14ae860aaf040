/*
 * Holds one embedded UTF-8 string as masked bytes and unmasks them once in the static constructor.
 * GetString returns that string and caches it after the first call.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Resources;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringTable
{
    static StringTable()
    {
        EncodedBytes = new byte[] { 209, 208, 136, 219, 203, 222, 217, 200, 209, 215, 244, 216, 214, 194, 132, 152, 154, 192, 136, 196, 146, 159, 217, 208, 211, 218, 220, 145, 139, 151, 207, 132, 247, 171, 245, 244 };
        // Each byte is XORed with its own index and with 170, so the result depends on position.
        // The static constructor finishes before GetString can run, so the bytes are already
        // unmasked when they are read.
        for (int i = 0; i < EncodedBytes.Length; i++) { EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170); }
        CachedStrings = new string[1];
    }
    private static string CacheString(int index, int offset, int length)
    {
        string value = Encoding.UTF8.GetString(EncodedBytes, offset, length);
        CachedStrings[index] = value; return value;
    }
    public static string GetString()
    {
        // On the first call slot 0 is null, so all 36 bytes are decoded and stored. Later calls
        // return the cached string.
        return CachedStrings[0] ?? CacheString(0, 0, 36);
    }
    internal static byte[] EncodedBytes;
    internal static string[] CachedStrings;
}
