/*
 * Exercises ePOPArchive end to end inside a fresh random folder under the system temp path.
 * Construit fills every descriptor property, queues seeded random files and builds the archive.
 * Each test then reopens the output with System.IO.Compression to check entry nesting, descriptor
 * round trips, manifests, export and splitting. Entry and field names come from StringTable
 * through Nom, so the expectations follow whatever that table returns. Most tests also require the
 * scratch folder to be left empty afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Xunit;

namespace GestionArchivePop.Tests
{
	/// <summary>
	/// xUnit creates a new instance for each test, so the constructor and Dispose give every test
	/// its own folder.
	/// </summary>
	public class ePOPArchiveTests : IDisposable
	{
		// The fifteen descriptor fields, in the order genereDesc writes them.
		private static readonly string[] Champs = { "Finess", "Annee", "TypeArchive", "ApplicationCible",
			"ApplicationGeneratrice", "SignatureApplicationGeneratrice", "Periode", "ChampPMSI", "Statut",
			"NbPartiesArchive", "NumeroArchive", "ArchiveID", "SignaturePOP", "DatafileName", "Commentaire" };
		private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

		/// <summary>
		/// m_Temp is a subfolder of this one and ends with a separator, the form passed to
		/// RepertoireTemporaire.
		/// </summary>
		private readonly string m_Dossier = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string m_Temp;

		public ePOPArchiveTests()
		{
			m_Temp = Path.Combine(m_Dossier, "tmp") + Sep;
			Directory.CreateDirectory(m_Temp);
		}

		public void Dispose()
		{
			// The recursive delete also removes the archives and export outputs, since all of them
			// are written under this folder.
			Directory.Delete(m_Dossier, true);
		}

		private static string Nom(int id)
		{
			return StringTable.Strings.Get(id);
		}

		private static byte[] Aleatoire(int iTaille)
		{
			byte[] ab = new byte[iTaille];
			// Seeding with the size makes the content repeatable. Aleatoire(10) returns the same
			// bytes on every call, while different sizes give different data.
			new Random(iTaille).NextBytes(ab);
			return ab;
		}

		private string Fichier(string sNom, byte[] abContenu)
		{
			string sFichier = Path.Combine(m_Dossier, sNom);
			File.WriteAllBytes(sFichier, abContenu);
			return sFichier;
		}

		private static byte[] Lit(ZipArchiveEntry entree)
		{
			using (Stream s = entree.Open())
			using (MemoryStream ms = new MemoryStream())
			{
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private static byte[] Lit(string sZip, string sEntree)
		{
			using (ZipArchive zip = ZipFile.OpenRead(sZip))
				return Lit(zip.GetEntry(sEntree));
		}

		private ePOPArchive Nouvelle()
		{
			ePOPArchive archive = new ePOPArchive();
			archive.RepertoireTemporaire = m_Temp;
			return archive;
		}

		/// <summary>
		/// Reflection sets each of the fifteen fields to its own name plus "-valeur", for example
		/// Finess becomes "Finess-valeur". This lets a reader check every field comes back
		/// unchanged.
		/// </summary>
		private string Construit(ePOPArchive archive, params string[] asFichiers)
		{
			foreach (string sChamp in Champs)
				typeof(ePOPArchive).GetProperty(sChamp).SetValue(archive, sChamp + "-valeur");
			archive.ArchiveFilePath = Path.Combine(m_Dossier, "archive.zip");
			foreach (string sFichier in asFichiers)
				archive.ajoutFichier(sFichier);
			Assert.True(archive.construitArchive());
			return archive.ArchiveFilePath;
		}

		[Fact]
		public void construitArchive_emboite_les_fichiers_en_quatre_entrees()
		{
			byte[] abA = Aleatoire(1000), abB = Aleatoire(3000);
			string sArchive = Construit(Nouvelle(), Fichier("a.txt", abA), Fichier("b.bin", abB));

			using (ZipArchive zip = ZipFile.OpenRead(sArchive))
			{
				// The outer zip must hold exactly these four entries in this order. Entry Nom(0)
				// is itself a zip, and its Nom(20) entry is a further zip holding the queued files
				// under their bare names.
				Assert.Equal(new[] { Nom(0), Nom(62), Nom(42), Nom(82) }, zip.Entries.Select(e => e.Name));
				using (ZipArchive tar = new ZipArchive(zip.GetEntry(Nom(0)).Open()))
				using (ZipArchive pmsi = new ZipArchive(tar.GetEntry(Nom(20)).Open()))
				{
					Assert.Equal(new[] { "a.txt", "b.bin" }, pmsi.Entries.Select(e => e.Name));
					Assert.Equal(abA, Lit(pmsi.GetEntry("a.txt")));
					Assert.Equal(abB, Lit(pmsi.GetEntry("b.bin")));
				}
			}
			Assert.Empty(Directory.GetFiles(m_Temp));
		}

		[Fact]
		public void recupereInfosArchive_relit_chaque_champ_du_descriptif()
		{
			string sArchive = Construit(Nouvelle(), Fichier("a.txt", Aleatoire(10)));

			ePOPArchive lecteur = Nouvelle();
			Assert.True(lecteur.recupereInfosArchive(sArchive));
			foreach (string sChamp in Champs)
				Assert.Equal(sChamp + "-valeur", typeof(ePOPArchive).GetProperty(sChamp).GetValue(lecteur));
			Assert.Empty(Directory.GetFiles(m_Temp));
		}

		[Fact]
		public void verifieArchive_refuse_une_archive_absente_ou_modifiee()
		{
			ePOPArchive archive = Nouvelle();
			// A missing file yields false rather than an exception.
			Assert.False(archive.verifieArchive(Path.Combine(m_Dossier, "absente.zip")));

			// The tar and the descriptor are each checked against their own manifest.
			foreach (int iEntree in new[] { 0, 42 })
			{
				string sArchive = Construit(Nouvelle(), Fichier("a.txt", Aleatoire(10)));
				Assert.True(archive.verifieArchive(sArchive));

				// Update mode lets the test append one space to the entry. That changes its
				// digest, so the check against its manifest must then fail; the same archive
				// object is reused for both entries.
				using (ZipArchive zip = ZipFile.Open(sArchive, ZipArchiveMode.Update))
				using (Stream s = zip.GetEntry(Nom(iEntree)).Open())
				{
					s.Seek(0, SeekOrigin.End);
					s.WriteByte((byte)' ');
				}
				Assert.False(archive.verifieArchive(sArchive));
			}
		}

		/// <summary>
		/// Random bytes hardly compress, so the tar size tracks the file size. 1,000 bytes is
		/// exported whole even without bExportPop. 6,000,000 bytes is exported whole here only
		/// because bExportPop is true, while the 12,000,000-byte case in the next test is split.
		/// </summary>
		[Theory]
		[InlineData(1000, false)]
		[InlineData(6000000, true)]
		public void genereFichierePMSI_exporte_entier_une_petite_archive_ou_sur_demande(int iTaille, bool bExportPop)
		{
			ePOPArchive archive = Nouvelle();
			string sArchive = Construit(archive, Fichier("a.bin", Aleatoire(iTaille)));
			string sExport = Path.Combine(m_Dossier, "export");

			Assert.True(archive.genereFichierePMSI(sArchive, sExport, "nouvelle-signature", bExportPop, m_Dossier + Sep));

			// A whole export is written as sExport plus Nom(880). It keeps the tar bytes
			// identical, replaces the signature and sets the part fields to fixed table values,
			// while other fields such as Finess are kept.
			string sSortie = sExport + Nom(880);
			Assert.True(archive.verifieArchive(sSortie));
			Assert.Equal(Lit(sArchive, Nom(0)), Lit(sSortie, Nom(0)));
			archive.recupereInfosArchive(sSortie);
			Assert.Equal("nouvelle-signature", archive.SignaturePOP);
			Assert.Equal(Nom(848), archive.NbPartiesArchive);
			Assert.Equal(Nom(854), archive.NumeroArchive);
			Assert.Equal(Nom(860), archive.DatafileName);
			Assert.Equal("Finess-valeur", archive.Finess);
			Assert.Empty(Directory.GetFiles(m_Temp));
		}

		[Fact]
		public void genereFichierePMSI_eclate_une_grosse_archive_en_parties()
		{
			ePOPArchive archive = Nouvelle();
			string sArchive = Construit(archive, Fichier("a.bin", Aleatoire(12000000)));
			string sExport = Path.Combine(m_Dossier, "export");

			Assert.True(archive.genereFichierePMSI(sArchive, sExport, "nouvelle-signature", false, m_Dossier + Sep));

			using (MemoryStream msMorceaux = new MemoryStream())
			{
				// Parts are named sExport + Nom(912) + index + Nom(880) for indexes 0 to 2. Each
				// part's descriptor gives the count "3" and its own index. Concatenating each
				// part's DatafileName entry in order must rebuild the original tar byte for byte.
				for (int i = 0; i < 3; i++)
				{
					string sPartie = sExport + Nom(912) + i + Nom(880);
					archive.recupereInfosArchive(sPartie);
					Assert.Equal("3", archive.NbPartiesArchive);
					Assert.Equal(i.ToString(), archive.NumeroArchive);
					Assert.Equal("nouvelle-signature", archive.SignaturePOP);
					msMorceaux.Write(Lit(sPartie, archive.DatafileName));
				}
				Assert.Equal(Lit(sArchive, Nom(0)), msMorceaux.ToArray());
			}
			// There must be no fourth part, and the Nom(900) folder under the last argument must
			// be gone afterwards.
			Assert.False(File.Exists(sExport + Nom(912) + "3" + Nom(880)));
			Assert.False(Directory.Exists(m_Dossier + Sep + Nom(900)));
			Assert.Empty(Directory.GetFiles(m_Temp));
		}

		[Fact]
		public void genereDesc_ecrit_le_descriptif_et_son_hash()
		{
			ePOPArchive archive = Nouvelle();
			archive.Finess = "123456789";
			string sDesc = Path.Combine(m_Dossier, "desc.xml"), sManifeste = Path.Combine(m_Dossier, "desc.man");

			archive.genereDesc(sDesc, sManifeste);

			// The manifest's first line must be the SHA-256 hex digest of the descriptor file. The
			// comparison ignores case, so either hex case passes.
			Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sDesc))), File.ReadAllLines(sManifeste)[0], ignoreCase: true);
			XmlDocument doc = new XmlDocument();
			doc.Load(sDesc);
			Assert.Equal("123456789", doc.DocumentElement[Nom(126)].InnerText);
		}

		[Fact]
		public void razArchive_vide_fichiers_et_champs_pour_reutiliser_l_objet()
		{
			ePOPArchive archive = Nouvelle();
			Construit(archive, Fichier("a.txt", Aleatoire(10)));

			// After the reset, the second archive contains only b.txt and Finess reads back as an
			// empty string. This shows that both the queued files and the fields were cleared.
			archive.razArchive();
			archive.ArchiveFilePath = Path.Combine(m_Dossier, "seconde.zip");
			archive.ajoutFichier(Fichier("b.txt", Aleatoire(20)));
			archive.construitArchive();

			using (ZipArchive tar = new ZipArchive(new MemoryStream(Lit(archive.ArchiveFilePath, Nom(0)))))
			using (ZipArchive pmsi = new ZipArchive(tar.GetEntry(Nom(20)).Open()))
				Assert.Equal(new[] { "b.txt" }, pmsi.Entries.Select(e => e.Name));
			archive.recupereInfosArchive(archive.ArchiveFilePath);
			Assert.Equal("", archive.Finess);
		}

		[Fact]
		public void erreurs_levent_une_exception_et_vident_le_repertoire_temporaire()
		{
			ePOPArchive archive = Nouvelle();
			archive.ArchiveFilePath = Path.Combine(m_Dossier, "archive.zip");
			archive.ajoutFichier(Fichier("a.txt", Aleatoire(10)));
			// The second queued file does not exist. Assert.Throws demands exactly Exception, not
			// a subclass, and the temp folder must still be emptied.
			archive.ajoutFichier(Path.Combine(m_Dossier, "absent.txt"));
			Assert.Throws<Exception>(() => archive.construitArchive());
			Assert.Empty(Directory.GetFiles(m_Temp));

			// Random bytes are not a zip, so reading them must throw and again leave the temp
			// folder empty.
			Assert.Throws<Exception>(() => archive.recupereInfosArchive(Fichier("pas_une_archive.zip", Aleatoire(100))));
			Assert.Empty(Directory.GetFiles(m_Temp));
		}
	}
}
