/*
 * Decodes UTF-8 after replacing every byte above 0x7F with 0x0D, writing that change into the
 * caller's array, and returns null instead of throwing when decoding fails. UTF8 returns one
 * shared instance.
 */
using System.Text;

namespace SWModules
{
    public class SafeEncoding : UTF8Encoding
    {
        #region Members, Fields and Singleton Implementation
        const byte Nonprintreplacement = 0x0D;

        private static SafeEncoding _utf8;
        public static new SafeEncoding UTF8
        {
            get { return _utf8 ?? (_utf8 = new SafeEncoding()); }
        }

        public static new char[] GetChars(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; ++i)
                if ((bytes[i] > 0x7F)) bytes[i] = Nonprintreplacement;
            try { return Encoding.UTF8.GetChars(bytes); }
            catch { return null; }
        }

        public static new char[] GetChars(byte[] bytes, int byteIndex, int byteCount)
        {
            // Only bytes from byteIndex to byteIndex + byteCount - 1 are changed.
            for (int i = byteIndex; i < byteIndex + byteCount; ++i)
                if (bytes[i] > 0x7F) bytes[i] = Nonprintreplacement;
            try { return Encoding.UTF8.GetChars(bytes, byteIndex, byteCount); }
            catch { return null; }
        }
        #endregion
    }
}
