/*
 * Stand-in for the maker's zip library, which no registry serves: a small working replacement
 * with only the members ePOPArchive calls, handing the zip work on to System.IO.Compression.
 * Each queued file is stored under its own file name, without folders, in the order queued.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ATIH.API.PP.Commun.Utils
{
	public class AtihZipNetLib
	{
		private List<string> m_ListeFichiers = new List<string>();

		public string ZipFileName { get; set; }
		public string OutputFolder { get; set; }

		public void AddFileToZip(string sFile)
		{
			this.m_ListeFichiers.Add(sFile);
		}

		public void EmptyLOF()
		{
			this.m_ListeFichiers.Clear();
		}

		public void Zip()
		{
			using (ZipArchive zip = ZipFile.Open(this.ZipFileName, ZipArchiveMode.Create))
			{
				foreach (string sFile in this.m_ListeFichiers)
					zip.CreateEntryFromFile(sFile, Path.GetFileName(sFile));
			}
		}

		public void Unzip()
		{
			ZipFile.ExtractToDirectory(this.ZipFileName, this.OutputFolder, true);
		}
	}
}
