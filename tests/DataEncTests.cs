/*
 * Checks the RC4 class against a fixed expected ciphertext, both with a whole key array and with
 * the same key taken as a slice of a larger array. Also checks that CDataEnc round-trips text
 * containing non-ASCII characters and rejects input that is not Base64.
 */
using System.Text;
using DataEnc;
using Xunit;

namespace Tests
{
    public class DataEncTests
    {
        [Fact]
        public void RC4_MatchesPublishedVector()
        {
            byte[] plain = Encoding.ASCII.GetBytes("Attack at dawn");
            byte[] cipher = new byte[plain.Length];

            // The constructor without offset and length uses the whole array as the key.
            new RC4(Encoding.ASCII.GetBytes("Secret")).encrypt(plain, plain.Length, cipher);

            Assert.Equal("45A01F645FC35B383552544B9BF5", System.BitConverter.ToString(cipher).Replace("-", ""));

            // The same key taken from the middle of a larger array.
            new RC4(Encoding.ASCII.GetBytes("..Secret.."), 2, 6).encrypt(plain, plain.Length, cipher);
            // Offset 2 and length 6 pick out the same six key bytes, so the output must match the
            // first result.
            Assert.Equal("45A01F645FC35B383552544B9BF5", System.BitConverter.ToString(cipher).Replace("-", ""));
        }

        [Fact]
        public void CDataEnc_RoundTripsViewState()
        {
            string viewState = "{\"dlg_root\":\"https://bank.example/dlg\",\"dlg_inquiry\":\"/查詢.html\"}";
            CDataEnc dataEnc = new CDataEnc();

            Assert.True(dataEnc.DataEncrypt(viewState, out string cipher));
            // A ciphertext equal to the input would mean nothing was encrypted.
            Assert.NotEqual(viewState, cipher);
            Assert.True(dataEnc.DataDecrypt(cipher, out string plain));
            // The Chinese characters must survive the UTF-8 and Base64 round trip unchanged.
            Assert.Equal(viewState, plain);
        }

        [Fact]
        public void CDataEnc_RejectsTextThatIsNotACipher()
        {
            // Braces are not Base64 characters, so decoding fails and DataDecrypt returns false
            // with an empty plain text.
            Assert.False(new CDataEnc().DataDecrypt("{not base64}", out string plain));
            Assert.Equal(string.Empty, plain);
        }
    }
}
