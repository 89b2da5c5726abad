/*
 * Builds an archive from the given files, verifies it, reads its descriptor back and exports it.
 * Usage: dotnet run --project example -- SCRATCH_DIR OUT_DIR FINESS YEAR SIGNATURE FILE...
 */
using System;
using System.IO;
using GestionArchivePop;

namespace Example
{
	internal class Program
	{
		/// <summary>
		/// Returns 2 when fewer than six arguments are given, 1 with the message on stderr when any
		/// step throws, and 0 on success.
		/// </summary>
		private static int Main(string[] args)
		{
			if (args.Length < 6)
			{
				Console.Error.WriteLine("usage: SCRATCH_DIR OUT_DIR FINESS YEAR SIGNATURE FILE...");
				return 2;
			}
			try
			{
				string sRepertoireTemporaire = args[0];
				// The trailing separator matches the form the tests use for RepertoireTemporaire.
				if (!sRepertoireTemporaire.EndsWith(Path.DirectorySeparatorChar))
					sRepertoireTemporaire += Path.DirectorySeparatorChar;
				string sRepertoireEnvoi = args[1];

				ePOPArchive archive = new ePOPArchive();
				archive.RepertoireTemporaire = sRepertoireTemporaire;
				archive.Finess = args[2];
				archive.Annee = args[3];
				archive.ArchiveFilePath = Path.Combine(sRepertoireEnvoi, "archive.zip");
				// args[4] is kept for the export signature, so files start at index 5. With seven
				// arguments, args[5] and args[6] are queued.
				for (int i = 5; i < args.Length; i++)
					archive.ajoutFichier(args[i]);
				archive.construitArchive();

				string sArchive = archive.ArchiveFilePath;
				Console.WriteLine("verifieArchive: " + archive.verifieArchive(sArchive));
				// This reloads the fields from the archive's own descriptor, so the printed Finess
				// and Annee are the values read back.
				archive.recupereInfosArchive(sArchive);
				Console.WriteLine("Finess: " + archive.Finess);
				Console.WriteLine("Annee: " + archive.Annee);

				// bExportPop is false, so large archives may be split. Outputs are named from the
				// "export" prefix and therefore land in OUT_DIR, which the listing below then
				// prints.
				archive.genereFichierePMSI(sArchive, Path.Combine(sRepertoireEnvoi, "export"), args[4], false,
					sRepertoireEnvoi + Path.DirectorySeparatorChar);
				foreach (FileInfo fi in new DirectoryInfo(sRepertoireEnvoi).GetFiles())
					Console.WriteLine(fi.Name + " " + fi.Length);
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
