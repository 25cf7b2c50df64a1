using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PDFPrintCSCL
{
	public static class StringCipher
	{
		/// <summary>
		/// Reads what "openssl enc -aes-256-cbc -pbkdf2 -md sha1 -iter 10000 -a -A" writes: base64 of
		/// "Salted__", an 8-byte salt and the cipher text, with key and IV derived from the passphrase.
		/// </summary>
		public static string Decrypt(string cipherText, string passPhrase)
		{
			byte[] data = Convert.FromBase64String(cipherText);
			byte[] salt = data.Skip(8).Take(8).ToArray();
			using (var derived = new Rfc2898DeriveBytes(passPhrase, salt, 10000))
			using (var aes = Aes.Create())
			{
				aes.Key = derived.GetBytes(32);
				aes.IV = derived.GetBytes(16);
				using (var decryptor = aes.CreateDecryptor())
				using (var stream = new CryptoStream(new MemoryStream(data, 16, data.Length - 16), decryptor, CryptoStreamMode.Read))
				using (var reader = new StreamReader(stream, Encoding.UTF8))
				{
					return reader.ReadToEnd();
				}
			}
		}
	}
}
