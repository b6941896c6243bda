using System;
using System.Security.Cryptography;
using System.Text;

namespace DataEnc {
	/// <summary>
	/// Encrypts the text passed between the page and the helper (viewState, dialog data):
	/// Base64 of RC4 over the UTF-8 text, keyed with the 128-bit MD5 of PASSPHRASE.
	/// </summary>
	public class CDataEnc {
		private const string PASSPHRASE = "DataEnc.CDataEnc/viewState";

		public bool DataEncrypt(string plain, out string cipher)
		{
			byte[] data = Encoding.UTF8.GetBytes(plain);
			Crypt(data);
			cipher = Convert.ToBase64String(data);
			return true;
		}
		public bool DataDecrypt(string cipher, out string plain)
		{
			byte[] data;
			try
			{
				data = Convert.FromBase64String(cipher);
			}
			catch (FormatException)
			{
				plain = string.Empty;
				return false;
			}
			Crypt(data);
			plain = Encoding.UTF8.GetString(data);
			return true;
		}
		private static void Crypt(byte[] data)
		{
			byte[] key;
			using (MD5 md5 = MD5.Create())
				key = md5.ComputeHash(Encoding.UTF8.GetBytes(PASSPHRASE));

			// RC4 encrypts and decrypts alike, in place.
			new RC4(key, 0, RC4.KEY_LENGTH / 8).encrypt(data, data.Length, data);
		}
	}
}
