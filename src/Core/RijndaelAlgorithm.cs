using System;
using System.Security.Cryptography;
using System.Text;

namespace PrivoLix.StyleGuard
{
	/// <summary>
	/// Activation tokens from the vendor's activation page: Base64 of a 16-byte IV followed by
	/// the AES (Rijndael, 128-bit block) CBC/PKCS7 cipher text, under the core's own key, of the
	/// UTF-8 text "collectionId|expires|activationCode|machineName|serverTime".
	/// </summary>
	public static class RijndaelAlgorithm
	{
		static readonly byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes("PrivoLix.StyleGuard.Activation"));

		/// <summary>
		/// The token's five fields. A token that does not decrypt to five fields gives an empty
		/// record ("||||"), which the license check refuses. urlEncoded: unescape %XX first.
		/// </summary>
		public static string Decrypt(string token, bool urlEncoded)
		{
			try
			{
				string text = (urlEncoded ? Uri.UnescapeDataString(token) : token).Trim();
				byte[] data = Convert.FromBase64String(text);
				if (data.Length > 16)
				{
					using (Aes aes = Aes.Create())
					{
						aes.Key = key;
						string plain = Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
						if (plain.Split('|').Length == 5)
							return plain;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[ERROR] RijndaelAlgorithm.Decrypt: " + ex.Message);
			}
			Console.WriteLine("[ERROR] RijndaelAlgorithm.Decrypt: not an activation token.");
			return "||||";
		}
	}
}
