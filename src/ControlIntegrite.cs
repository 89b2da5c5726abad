/*
 * Integrity manifests: a manifest is one line, the SHA-256 digest of a file's bytes in hex.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace UtilPOP
{
	public static class ControlIntegrite
	{
		public static string CalculHashFile(string sFile)
		{
			using (FileStream fs = File.OpenRead(sFile))
				return Convert.ToHexString(SHA256.HashData(fs));
		}

		/// <summary>
		/// True when the manifest's first line equals the digest of the file.
		/// </summary>
		public static bool VerifieIntegrite(string sFile, string sFileManifeste)
		{
			string sLigne;
			using (StreamReader sr = new StreamReader(sFileManifeste))
				sLigne = sr.ReadLine();
			return CalculHashFile(sFile).Equals(sLigne);
		}
	}
}
