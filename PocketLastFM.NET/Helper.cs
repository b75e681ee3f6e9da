/*
 * Holds a P/Invoke of the Windows CE idle-timer reset and two string functions that encrypt text
 * to Base64 and back with Rijndael under a static key and IV. Encrypt and Decrypt work only as a
 * pair, since both rely on the same key, IV, UTF-16 text encoding and default Rijndael mode and
 * padding.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;

namespace PocketLastFM.NET
{
	public class Helper
	{
		private static byte[] key = new byte[]{0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                               0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                               0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                               0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00};
        private static byte[] IV = new byte[]{0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                              0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00};

		private static System.Text.UnicodeEncoding textConverter = new System.Text.UnicodeEncoding();

		/// <summary>
		/// StreamingCallback calls this for each received chunk.
		/// </summary>
		[DllImport("coredll.dll")]
		internal static extern void SystemIdleTimerReset();

		/// <summary>
		/// The text becomes UTF-16 bytes, then padded cipher blocks, then Base64; for example 5
		/// characters give 10 bytes, padded to one 16-byte block, which is 24 Base64 characters.
		/// </summary>
		public static string Encrypt(string s)
		{
			RijndaelManaged rm = new RijndaelManaged(); // create symmetric rijndael thingy instance
			byte[] outArray, inArray;

			ICryptoTransform encTransform = rm.CreateEncryptor(key, IV); // Create some transformation thing from the key and IV array
			MemoryStream ms	= new MemoryStream();
			CryptoStream outStream = new CryptoStream(ms, encTransform, CryptoStreamMode.Write);

			inArray = textConverter.GetBytes(s);

			outStream.Write(inArray, 0, inArray.Length);
			// Writes the padded last block; without it the final block would not reach the memory
			// stream.
			outStream.FlushFinalBlock();

			outArray = ms.ToArray();
			string encrypted = Convert.ToBase64String(outArray);
			return encrypted;
		}

		public static string Decrypt(string s)
		{
			RijndaelManaged aes = new RijndaelManaged(); // create symmetric rijndael thingy instance
			ICryptoTransform decTrans = aes.CreateDecryptor(key, IV); // create decryptor from the key

			byte[] inArray = Convert.FromBase64String(s);
			MemoryStream ms = new MemoryStream(inArray);
			CryptoStream inStream = new CryptoStream(ms, decTrans, CryptoStreamMode.Read);
			// Padding only adds bytes, so the ciphertext length is enough room for the plaintext;
			// bytesRead marks the part that was filled.
			byte[] outArray = new Byte[inArray.Length];
			int bytesRead = inStream.Read(outArray, 0, outArray.Length);

			string decrypted = textConverter.GetString(outArray, 0, bytesRead);
			return decrypted.ToString();
		}
	}
}
