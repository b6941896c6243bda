using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VelveNix
{
    /// <summary>
    /// Byte and hex conversions and the input rules of the card commands. The format rules give
    /// the fields their fixed APDU lengths; each returns false, leaving the value as it was, when
    /// the rule fails.
    /// </summary>
    internal class Util
    {
        private static readonly Random random = new Random();

        public static Byte[] SubArray(Byte[] data, int index, int length)
        {
            Byte[] result = new Byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// The text of the bytes up to the first 0 byte.
        /// </summary>
        public static string BytesToString(Byte[] bytes)
        {
            return BytesToString(bytes, 0, bytes.Length);
        }

        public static string BytesToString(Byte[] bytes, int index, int count)
        {
            int end = Array.IndexOf<Byte>(bytes, 0, index, count);
            if (end < 0)
                end = index + count;
            return Encoding.Default.GetString(bytes, index, end - index);
        }

        public static Byte[] StringToBytes(string text)
        {
            return Encoding.Default.GetBytes(text);
        }

        /// <summary>
        /// Hex text of the first len bytes, e.g. { 0x12, 0xAB } gives "12AB".
        /// </summary>
        public static string unpack(Byte[] bytes, int len)
        {
            return BitConverter.ToString(bytes, 0, len).Replace("-", "");
        }

        /// <summary>
        /// The bytes of hex text, the reverse of unpack.
        /// </summary>
        public static Byte[] pack(string hex)
        {
            Byte[] bytes = new Byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// The PIN padded with 'F' to 16 hex digits, which pack turns into the 8 PIN bytes.
        /// </summary>
        public static string pad_password(string pin)
        {
            return pin.PadRight(16, 'F');
        }

        public static bool Verify_NumberStr(string s)
        {
            return !string.IsNullOrEmpty(s) && s.All(c => c >= '0' && c <= '9');
        }

        public static bool Verify_NumberStr(string s, int minLen, int maxLen)
        {
            return Verify_NumberStr(s) && s.Length >= minLen && s.Length <= maxLen;
        }

        /// <summary>
        /// 帳號: 1 to 16 digits, padded on the left with '0' to 16.
        /// </summary>
        public static bool formatAccount(ref string acno)
        {
            if (!Verify_NumberStr(acno, 1, 16))
                return false;
            acno = acno.PadLeft(16, '0');
            return true;
        }

        /// <summary>
        /// 銀行代號: 3 to 8 digits, padded on the right with '0' to 8.
        /// </summary>
        public static bool formatIssueNo(ref string bk)
        {
            if (!Verify_NumberStr(bk, 3, 8))
                return false;
            bk = bk.PadRight(8, '0');
            return true;
        }

        /// <summary>
        /// 端末代號: 1 to 8 letters or digits, padded on the right with spaces to 8.
        /// </summary>
        public static bool formatTermId(ref string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 8 ||
                !id.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')))
                return false;
            id = id.PadRight(8, ' ');
            return true;
        }

        /// <summary>
        /// 銷帳編號: exactly 16 printable ASCII characters.
        /// </summary>
        public static bool formatCancelNo(string no)
        {
            return no != null && no.Length == 16 && no.All(c => c >= ' ' && c <= '~');
        }

        /// <summary>
        /// A random number from min up to, not including, max.
        /// </summary>
        public static int GenerateRandomInt(int min, int max)
        {
            lock (random)
            {
                return random.Next(min, max);
            }
        }

        public static string make_random_b64_string(int len)
        {
            Byte[] bytes = new Byte[len];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Substring(0, len);
        }
    }
}
