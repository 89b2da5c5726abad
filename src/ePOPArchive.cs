/*
 * Packs a list of data files into nested zip archives with hash manifests and an XML descriptor.
 * It can read the descriptor's fields back from such an archive, check its hashes, and re-pack it
 * for export, either whole or split into numbered parts. All work goes through one scratch
 * directory whose path, set through RepertoireTemporaire, fixes the five intermediate file paths.
 * Every public operation empties that directory first and again on exit, so it must be set before
 * any other call and must not hold the caller's output. The descriptor fields double as the
 * object's state: genereDesc writes them, recupereInfosArchive fills them, and genereFichierePMSI
 * reads, changes and rewrites them per part.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using UtilPOP;
using ATIH.API.PP.Commun.Utils;

namespace GestionArchivePop
{
	/// <summary>
	/// One instance keeps one scratch directory and one set of descriptor fields, so calls on it
	/// must not overlap; each operation overwrites the intermediate files left by the previous one.
	/// </summary>
	public class ePOPArchive
	{
		#region members

		// PRIVATES FIELD

		// files
		private string m_TarFilePath = "";
		/// <summary>
		/// These scratch paths, like m_TarFilePath, stay empty until RepertoireTemporaire is set,
		/// whose setter derives all five.
		/// </summary>
		private string m_PmsiZipFilePath = "";
		private string m_TarFileManifestePath = "";

		private string m_FileDescPath = "";
		private string m_FileDescManifestePath = "";

		// attributes
		private ArrayList m_ListeFichiers;
		/// <summary>
		/// Scratch directory; videRepertoireTemporaire deletes every file directly in it, so it
		/// must be used by this object alone.
		/// </summary>
		private string m_RepertoireTemporaire;
		private string m_Finess;
		private string m_Annee;
		private string m_ApplicationGeneratrice;
		private string m_SignatureApplicationGeneratrice;
		private string m_ChampPMSI;
		private string m_Statut;
		private string m_ApplicationCible;
		private string m_Periode;
		private string m_TypeArchive;
		private string m_ArchiveFilePath;
		/// <summary>
		/// Part count and zero-based part number, kept as text; genereFichierePMSI sets them for a
		/// whole export or for each split part.
		/// </summary>
		private string m_NbPartiesArchive;
		private string m_NumeroArchive;
		private string m_ArchiveID;
		private string m_SignaturePOP;
		private string m_DatafileName;
		private string m_Commentaire;

		// PROPERTIES

		public string RepertoireTemporaire
		{ // pub -> prv
			get { return this.m_RepertoireTemporaire; }
			// Each path is the directory string with a fixed suffix appended by plain
			// concatenation, with no separator added, so the value must already end the way those
			// suffixes expect; setting it again re-derives all five paths.
			set
			{
				this.m_RepertoireTemporaire = value;
				this.m_TarFilePath = this.m_RepertoireTemporaire + StringTable.Strings.Get(0);
				this.m_PmsiZipFilePath = this.m_RepertoireTemporaire + StringTable.Strings.Get(20);
				this.m_FileDescPath = this.m_RepertoireTemporaire + StringTable.Strings.Get(42);
				this.m_TarFileManifestePath = this.m_RepertoireTemporaire + StringTable.Strings.Get(62);
				this.m_FileDescManifestePath = this.m_RepertoireTemporaire + StringTable.Strings.Get(82);
			}
		}
		public string Finess
		{ // pub -> prv
			get { return this.m_Finess; }
			set { this.m_Finess = value; }
		}
		public string Annee
		{ // pub -> prv
			get { return this.m_Annee; }
			set { this.m_Annee = value; }
		}
		public string ApplicationGeneratrice
		{ // pub -> prv
			get { return this.m_ApplicationGeneratrice; }
			set { this.m_ApplicationGeneratrice = value; }
		}
		public string SignatureApplicationGeneratrice
		{ // pub -> prv
			get { return this.m_SignatureApplicationGeneratrice; }
			set { this.m_SignatureApplicationGeneratrice = value; }
		}
		public string ChampPMSI
		{ // pub -> prv
			get { return this.m_ChampPMSI; }
			set { this.m_ChampPMSI = value; }
		}
		public string Statut
		{ // pub -> prv
			get { return this.m_Statut; }
			set { this.m_Statut = value; }
		}
		public string ApplicationCible
		{ // pub -> prv
			get { return this.m_ApplicationCible; }
			set { this.m_ApplicationCible = value; }
		}
		public string Periode
		{ // pub -> prv
			get { return this.m_Periode; }
			set { this.m_Periode = value; }
		}
		public string TypeArchive
		{ // pub -> prv
			get { return this.m_TypeArchive; }
			set { this.m_TypeArchive = value; }
		}
		public string ArchiveFilePath
		{ // pub -> prv
			get { return this.m_ArchiveFilePath; }
			set { this.m_ArchiveFilePath = value; }
		}
		public string NbPartiesArchive
		{ // pub -> prv
			get { return this.m_NbPartiesArchive; }
			set { this.m_NbPartiesArchive = value; }
		}
		public string NumeroArchive
		{ // pub -> prv
			get { return this.m_NumeroArchive; }
			set { this.m_NumeroArchive = value; }
		}
		public string ArchiveID
		{ // pub -> prv
			get { return this.m_ArchiveID; }
			set { this.m_ArchiveID = value; }
		}
		public string SignaturePOP
		{ // pub -> prv
			get { return this.m_SignaturePOP; }
			set { this.m_SignaturePOP = value; }
		}
		public string DatafileName
		{ // pub -> prv
			get { return this.m_DatafileName; }
			set { this.m_DatafileName = value; }
		}
		public string Commentaire
		{ // pub -> prv
			get { return this.m_Commentaire; }
			set { this.m_Commentaire = value; }
		}
		#endregion

		#region Constructor

		/// <summary>
		/// Only the file list is created here; the descriptor string fields stay null until
		/// assigned or until razArchive sets them to empty strings.
		/// </summary>
		public ePOPArchive()
		{
			this.m_ListeFichiers = new ArrayList();
		}
		#endregion

		#region method

		/// <summary>
		/// Queues a path for construitArchive without checking that it exists or is already listed;
		/// files are zipped in the order added.
		/// </summary>
		public void ajoutFichier(string sFilePath)
		{
			try
			{
				this.m_ListeFichiers.Add(sFilePath);
			}
			catch (Exception ex) { throw ex; }
		}

		/// <summary>
		/// Clears the file list and every descriptor field, but keeps the scratch directory and its
		/// derived paths, so the object can be reused without setting RepertoireTemporaire again.
		/// </summary>
		public void razArchive()
		{
			this.m_ListeFichiers.Clear();

			this.m_Annee = "";
			this.m_ApplicationCible = "";
			this.m_ApplicationGeneratrice = "";
			this.m_ArchiveFilePath = "";
			this.m_ChampPMSI = "";
			this.m_Statut = "";
			this.m_SignaturePOP = "";
			this.m_Finess = "";
			this.m_NbPartiesArchive = "";
			this.m_NumeroArchive = "";
			this.m_Periode = "";
			this.m_SignatureApplicationGeneratrice = "";
			this.m_TypeArchive = "";
			this.m_ArchiveID = "";
			this.m_DatafileName = "";
			this.m_Commentaire = "";
		}

		/// <summary>
		///		Génère le décriptif du panier
		///		C'est un fichier XML et son manifeste d'intégrité
		///		Contenu du fichier XML, chaque valeur en CData :
		///			Finess, Annee, Type archive, Appli cible, Appli generatrice,
		///			Signature appli generatrice, Periode, ChampPMSI, Statut,
		///			Nb parties archive, Numero archive, ArchiveID, SignaturePOP,
		///			Datafilename, Commentaire
		///	</summary>
		public void genereDesc(string sFileDesc, string sFileManifesteDesc)
		{
			XmlWriter xmlWriter = null;
			StreamWriter sw = null;

			try
			{
				// Encoding.Default is the machine's ANSI code page; the writer records that
				// encoding in the XML declaration, so the reader in recupereInfosArchive decodes
				// the file the same way.
				xmlWriter = new XmlTextWriter(sFileDesc, Encoding.Default);

				xmlWriter.WriteStartDocument(true);
				xmlWriter.WriteStartElement(StringTable.Strings.Get(102));

				// Elements are written in a fixed order with no whitespace between them;
				// recupereInfosArchive relies on both.
				xmlWriter.WriteStartElement(StringTable.Strings.Get(126));
				xmlWriter.WriteCData(this.m_Finess);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(142));
				xmlWriter.WriteCData(this.m_Annee);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(156));
				xmlWriter.WriteCData(this.m_TypeArchive);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(182));
				xmlWriter.WriteCData(this.m_ApplicationCible);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(218));
				xmlWriter.WriteCData(this.m_ApplicationGeneratrice);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(266));
				xmlWriter.WriteCData(this.m_SignatureApplicationGeneratrice);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(332));
				xmlWriter.WriteCData(this.m_Periode);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(350));
				xmlWriter.WriteCData(this.m_ChampPMSI);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(372));
				xmlWriter.WriteCData(this.m_Statut);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(388));
				xmlWriter.WriteCData(this.m_NbPartiesArchive);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(424));
				xmlWriter.WriteCData(this.m_NumeroArchive);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(454));
				xmlWriter.WriteCData(this.m_ArchiveID);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(476));
				xmlWriter.WriteCData(this.m_SignaturePOP);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(504));
				xmlWriter.WriteCData(this.m_DatafileName);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteStartElement(StringTable.Strings.Get(532));
				xmlWriter.WriteCData(this.m_Commentaire);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteEndDocument();
				xmlWriter.Flush();
				// The writer is flushed and closed before hashing so the hash is taken over the
				// finished file.
				xmlWriter.Close();

				sw = new StreamWriter(sFileManifesteDesc, false);
				// The manifest holds one line, the descriptor's hash, which verifieArchive later
				// passes with the descriptor to ControlIntegrite.VerifieIntegrite.
				sw.WriteLine(ControlIntegrite.CalculHashFile(sFileDesc));
			}
			catch (Exception ex)
			{
				// Any failure, hashing included, is rethrown as a plain Exception whose message is
				// a fixed prefix plus the original message.
				throw new Exception(StringTable.Strings.Get(558) + ex.Message);
			}
			finally
			{
				if (xmlWriter != null)
					xmlWriter.Close();
				if (sw != null)
					sw.Close();
			}
		}

		/// <summary>
		/// Suppression des fichiers contenu dans le répertoire temporaire
		/// </summary>
		private void videRepertoireTemporaire()
		{
			// Only files directly in the directory are deleted; subdirectories and their contents
			// stay.
			DirectoryInfo di = new DirectoryInfo(this.m_RepertoireTemporaire);
			FileInfo[] afile = di.GetFiles();
			foreach (FileInfo fi in afile)
				supprimeFichier(fi.FullName);
		}

		public bool construitArchive()
		{
			AtihZipNetLib artzlZip = null;
			StreamWriter sw = null;
			try
			{
				// Starting from an empty scratch directory keeps files from an earlier call out of
				// the new archives.
				videRepertoireTemporaire();

				artzlZip = new AtihZipNetLib();

				// Ajout des fichiers PMSI au tar
				foreach (string sCurrentFile in this.m_ListeFichiers)
					artzlZip.AddFileToZip(sCurrentFile);

				// First pass: all listed files go into one inner zip at m_PmsiZipFilePath.
				artzlZip.ZipFileName = m_PmsiZipFilePath;
				artzlZip.Zip();

				// EmptyLOF precedes each new set of AddFileToZip calls; this second pass wraps the
				// inner zip alone into the file at m_TarFilePath, after removing any old copy.
				artzlZip.EmptyLOF();
				artzlZip.AddFileToZip(m_PmsiZipFilePath);
				artzlZip.ZipFileName = m_TarFilePath;
				supprimeFichier(artzlZip.ZipFileName);
				artzlZip.Zip();

				// Création du fichiers descriptif avec manifeste
				genereDesc(m_FileDescPath, m_FileDescManifestePath);

				// Création du Manifeste du tar à externaliser
				sw = null;
				try
				{
					// The tar manifest is the hash of the wrapped zip, so it is written only after
					// that zip is complete.
					sw = new StreamWriter(m_TarFileManifestePath, false);
					sw.WriteLine(ControlIntegrite.CalculHashFile(m_TarFilePath));
				}
				catch (Exception ex) { throw ex; }
				finally
				{
					if (sw != null)
					{
						sw.Close(); sw = null;
					}
				}

				// Creation de l'archive finale contenant le tar, son manifeste, le fichier descriptif
				// avec manifeste du fichier descriptif
				supprimeFichier(this.ArchiveFilePath);
				// Final pass bundles the four files into ArchiveFilePath; the finally block then
				// empties the scratch directory, so ArchiveFilePath must lie outside it or the
				// result is deleted.
				artzlZip.EmptyLOF();
				artzlZip.AddFileToZip(m_TarFilePath);
				artzlZip.AddFileToZip(m_TarFileManifestePath);
				artzlZip.AddFileToZip(m_FileDescPath);
				artzlZip.AddFileToZip(m_FileDescManifestePath);
				artzlZip.ZipFileName = this.ArchiveFilePath;
				artzlZip.Zip();


			}
			catch (Exception ex)
			{
				throw new Exception(StringTable.Strings.Get(596) + ex.Message);
			}
			finally
			{
				if (artzlZip != null) artzlZip.EmptyLOF();
				videRepertoireTemporaire();
			}
			// Reaching here means success; failures surface only as exceptions, never as false.
			return true;
		}

		public bool recupereInfosArchive(string sFile)
		{
			AtihZipNetLib artzlZip = null;
			XmlTextReader xmlTextReader = null;

			// Runs before the try, so the file list and every field are cleared even when the
			// archive cannot be read; fields absent from the descriptor stay empty.
			razArchive();
			try
			{
				artzlZip = new AtihZipNetLib();

				videRepertoireTemporaire();

				artzlZip.ZipFileName = sFile;
				artzlZip.OutputFolder = this.m_RepertoireTemporaire;
				// Only the descriptor is read from the unpacked files; all of them are removed
				// again by the finally block.
				artzlZip.Unzip();

				xmlTextReader = new XmlTextReader(this.m_FileDescPath);
				// DTD content is ignored and no external resource is resolved while reading the
				// descriptor.
				xmlTextReader.DtdProcessing = DtdProcessing.Ignore;
				xmlTextReader.XmlResolver = null;

				// The checks run in the order genereDesc writes the elements. ReadElementString
				// leaves the reader on the next node, which, with no whitespace between elements,
				// is the next element, so the following check consumes it in the same pass: from
				// the first element the reader walks all fifteen, then stops on the root end tag.
				// Reordering the checks would make the loop's Read step past elements.
				while (xmlTextReader.Read())
				{
					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(126)))
						this.Finess = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(142)))
						this.Annee = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(156)))
						this.TypeArchive = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(182)))
						this.ApplicationCible = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(218)))
						this.ApplicationGeneratrice = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(266)))
						this.SignatureApplicationGeneratrice = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(332)))
						this.Periode = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(350)))
						this.ChampPMSI = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(372)))
						this.Statut = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(388)))
						this.NbPartiesArchive = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(424)))
						this.NumeroArchive = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(454)))
						this.ArchiveID = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(476)))
						this.SignaturePOP = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(504)))
						this.DatafileName = xmlTextReader.ReadElementString();

					if (xmlTextReader.Name.Equals(StringTable.Strings.Get(532)))
						this.Commentaire = xmlTextReader.ReadElementString();

				}
			}
			catch (Exception ex)
			{
				// Failures are rethrown with a fixed prefix before the original message.
				throw new Exception(StringTable.Strings.Get(680) + ex.Message);
			}
			finally
			{
				if (xmlTextReader != null)
					xmlTextReader.Close();

				// Cleanup runs whether or not reading succeeded, so unpacked files never remain in
				// the scratch directory.
				if (artzlZip != null) artzlZip.EmptyLOF();
				videRepertoireTemporaire();
			}
			return true;
		}

		public bool verifieArchive(string sFileArchivePop)
		{
			// A missing archive gives false without touching the scratch directory.
			if (!File.Exists(sFileArchivePop))
				return false;

			AtihZipNetLib artzlZip = null;

			try
			{
				artzlZip = new AtihZipNetLib();

				videRepertoireTemporaire();

				artzlZip.ZipFileName = sFileArchivePop;
				artzlZip.OutputFolder = this.m_RepertoireTemporaire;
				artzlZip.Unzip();

				// All four entries must be present under the fixed names; an archive holding
				// anything else fails here.
				if (!File.Exists(m_TarFilePath) ||
					!File.Exists(m_TarFileManifestePath) ||
					!File.Exists(m_FileDescPath) ||
					!File.Exists(m_FileDescManifestePath))
					return false;

				// Each file is checked against its own manifest; the first mismatch returns false,
				// and the finally block still empties the scratch directory.
				if (!ControlIntegrite.VerifieIntegrite(m_TarFilePath, m_TarFileManifestePath))
					return false;

				if (!ControlIntegrite.VerifieIntegrite(m_FileDescPath, m_FileDescManifestePath))
					return false;

			}
			catch (Exception ex) { throw new Exception(StringTable.Strings.Get(770) + ex.Message); }
			finally
			{
				if (artzlZip != null)
                        artzlZip.EmptyLOF();
				
				videRepertoireTemporaire();
			}
			return true;
		}

		/// <summary>
		/// Génère le PMSI d'un établissement
		/// Si le fichier fait moins de 5Mo c'est un envoi normal
		/// Si il fait plus de 5Mo alors c'est un éclatement en fichiers comprenant chacun un descriptif de fichier
		/// ainsi qu'un manifeste d'intégrité
		/// </summary>
		/// <param name="sFileArchivePanier">Nom du fichier comprennant l'ensemble des fichiers PMSI à envoyé pour l'année N</param>
		/// <param name="sFileArchiveExportPop">Nom de l'archive POP à générer</param>
		/// <param name="sSignaturePOP">Signature du fichier contenu dans l'archive POP</param>
		/// <param name="bExportPop">Export de l'archive sans éclatement</param>
		/// <param name="sRepertoireEnvoi">Répertoire où est créé le dossier d'éclatement</param>
		public bool genereFichierePMSI(string sFileArchivePanier, string sFileArchiveExportPop, string sSignaturePOP,
									bool bExportPop, string sRepertoireEnvoi)
		{
			AtihZipNetLib artzlZip = null;

			try
			{
				artzlZip = new AtihZipNetLib();
				videRepertoireTemporaire();

				// Remplissage des informations du panier
				razArchive();
				// recupereInfosArchive loads the descriptor fields but empties the scratch
				// directory when done, so the archive is unpacked a second time below to get its
				// files.
				recupereInfosArchive(sFileArchivePanier);

				// Désarchive le fichier contenu dans l'archive panier
				artzlZip.ZipFileName = sFileArchivePanier;
				artzlZip.OutputFolder = this.m_RepertoireTemporaire;
				artzlZip.Unzip();

				// Set after reading the descriptor, since recupereInfosArchive resets every field
				// and would drop this value.
				this.m_SignaturePOP = sSignaturePOP;

				FileInfo finf = new FileInfo(sFileArchivePanier);

				// The threshold applies to the input archive's size, not the inner file's; 5120000
				// bytes is 5000 × 1024. A 4 000 000-byte archive, or any size when bExportPop is
				// true, is exported whole; a 6 000 000-byte one is split.
				if (finf.Length < 5120000 || bExportPop)
				{
					#region Ajout du PMSI + Manifeste + Desc avec manifeste à l'envoi au point de controle
					// Suppression du fichier descriptif
					supprimeFichier(this.m_FileDescPath);

					// Suppression du manifeste du fichier descriptif
					supprimeFichier(this.m_FileDescManifestePath);

					// Informations du fichier descriptifs
					this.m_NbPartiesArchive = StringTable.Strings.Get(848);
					// For a whole export the part count and number are fixed table values, not
					// computed.
					this.m_NumeroArchive = StringTable.Strings.Get(854);

					// informations du fichier fing
					this.m_DatafileName = StringTable.Strings.Get(860);

					// generation du descriptif
					genereDesc(m_FileDescPath, m_FileDescManifestePath);

					// Création de l'archive POP a envoyé au point de controle
					artzlZip.EmptyLOF();
					// The tar and its manifest are reused unchanged from the unpacked input; only
					// the descriptor and its manifest are regenerated, now carrying the new
					// signature.
					artzlZip.AddFileToZip(m_TarFilePath);
					artzlZip.AddFileToZip(m_TarFileManifestePath);
					artzlZip.AddFileToZip(m_FileDescPath);
					artzlZip.AddFileToZip(m_FileDescManifestePath);

					// Any earlier output with the same name is removed before zipping.
					artzlZip.ZipFileName = sFileArchiveExportPop + StringTable.Strings.Get(880);
					supprimeFichier(artzlZip.ZipFileName);
					artzlZip.Zip();
					#endregion
				}
				else
				{
					#region Eclatement du fichier PMSI + Manifeste + Desc avec manifeste en plusieurs éléments envoyable au ministère
					// The split folder path is the send directory plus a fixed suffix joined by
					// concatenation; creeDossier deletes and recreates it, so it always starts
					// empty.
					string sDossierEclate = sRepertoireEnvoi + StringTable.Strings.Get(900);
					#region Création du dossier d'éclatement
					 creeDossier(sDossierEclate);
					#endregion

					// Éclatement du fichier
					eclateFichier(m_TarFilePath , sDossierEclate, 5120000);

					#region Création des archive
					// Création des archives contenant
					// un fichier de l'eclatement
					// un manifeste du fichier descriptif
					// un fichier descriptif
					DirectoryInfo di = new DirectoryInfo(sDossierEclate);
					// Pieces are sorted by the number before the first dot in their names so parts
					// follow the byte order of the split, 1, 2, …, 10 rather than 1, 10, 2;
					// GetFiles guarantees no order.
					FileInfo[] afile = di.GetFiles();
					List<FileInfo> lfiToSortedFile = new List<FileInfo>(afile);
					lfiToSortedFile.Sort(compareNumeroFichier);
					afile = lfiToSortedFile.ToArray();
					// For a 12 000 000-byte tar the split gives pieces of 5 120 000, 5 120 000 and
					// 1 760 000 bytes, so the count is 3 and parts are numbered 0 to 2.
					int iNbParties = afile.Length;
					m_NbPartiesArchive = iNbParties.ToString();

					for (int i = 0; i < iNbParties; i++)
					{
						// Part numbers are zero-based while piece file numbers start at 1, so
						// piece 1 becomes part 0.
						m_NumeroArchive = i.ToString();

						// Suppression des fichiers temporaires
						supprimeFichier(m_FileDescPath);
						// The descriptor and its manifest are rebuilt for every part so each
						// carries its own part number and piece name.
						supprimeFichier(m_FileDescManifestePath);

						// generation du descriptif
						m_DatafileName = afile[i].Name;
						genereDesc(m_FileDescPath, m_FileDescManifestePath);

						// Manifeste de chaque élément
						StreamWriter sw = null;
						try
						{
							// The tar manifest file is overwritten with this piece's hash, so in
							// each part it describes the piece, not the whole tar; it must be
							// written before zipping.
							sw = new StreamWriter(m_TarFileManifestePath, false);
							sw.WriteLine(ControlIntegrite.CalculHashFile(afile[i].FullName));
						}
						catch (Exception ex) { throw ex; }
						finally
						{
							if (sw != null)
							{
								sw.Close(); sw = null;
							}
						}

						// Création du Paquét à envoyé
						artzlZip.EmptyLOF();
						artzlZip.AddFileToZip(afile[i].FullName);
						artzlZip.AddFileToZip(m_TarFileManifestePath);
						artzlZip.AddFileToZip(m_FileDescPath);
						artzlZip.AddFileToZip(m_FileDescManifestePath);

						// Each part's output name is the export name, a fixed separator, the
						// zero-based part number and the archive suffix.
						artzlZip.ZipFileName = sFileArchiveExportPop + StringTable.Strings.Get(912) + i.ToString() + StringTable.Strings.Get(880);
						supprimeFichier(artzlZip.ZipFileName);
						artzlZip.Zip();
					}
					#endregion

					#region Suppression des dossiers et fichiers temporaires
					// The split folder is removed only on success; after a failure it stays until
					// creeDossier deletes it on the next split.
					supprimeDossier(sDossierEclate);
					#endregion

					#endregion
				}

			}
			catch (Exception ex)
			{
				// Failures are rethrown with a fixed prefix before the original message.
				throw new Exception(StringTable.Strings.Get(918) + ex.Message);
			}
			finally
			{
				// Only the scratch directory is emptied; outputs under sFileArchiveExportPop and
				// sRepertoireEnvoi stay.
				videRepertoireTemporaire();
			}
			return true;
		}

		#region supprimeFichier , supprimeDossier & creeDossier

		/// <summary>
		/// Does nothing for a missing file; a failed delete is rethrown with the path in the
		/// message.
		/// </summary>
		private void supprimeFichier(string sFile)
		{
			if (File.Exists(sFile))
			{
				try
				{
					File.Delete(sFile);
				}
				catch (Exception ex)
				{
					throw new Exception(StringTable.Strings.Get(1004) + sFile + StringTable.Strings.Get(1032) + ex.Message);
				}
			}
		}

		/// <summary>
		/// Deletes the folder recursively with all its contents; a missing folder is a no-op.
		/// </summary>
		private void supprimeDossier(string sFolder)
		{
			if (Directory.Exists(sFolder))
			{
				try
				{
					Directory.Delete(sFolder , true);
				}
				catch (Exception ex)
				{
					throw new Exception(StringTable.Strings.Get(1142) + sFolder + StringTable.Strings.Get(1032) + ex.Message);
				}
			}
		}

		/// <summary>
		/// Deleting first means the new folder is always empty, so nothing from an earlier split
		/// gets into the piece list.
		/// </summary>
		private void creeDossier(string sFolder)
		{
			// Efface le répertoire s'il existe
			supprimeDossier(sFolder);

			// crée le répertoire 
			try
			{
				Directory.CreateDirectory(sFolder);
			}
			catch (Exception ex)
			{
				throw new Exception(StringTable.Strings.Get(1142) + sFolder + StringTable.Strings.Get(1176) + ex.Message);
			}	
		}

		#endregion

		/// <summary>
		/// Writes consecutive chunks of iEclatement bytes from sFile to files whose names are
		/// sFileOut, a counter starting at 1 and a fixed suffix, joined by concatenation.
		/// </summary>
		private bool eclateFichier(string sFile , string sFileOut, int iEclatement)
		{
			FileStream fs = null;
			BinaryReader reader = null;


			try
			{
				fs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read, 10000,true);
				reader = new BinaryReader(fs);
				byte[] temp;
				int i = 1 ;
				do {
					// ReadBytes returns fewer bytes than asked only at the end of the stream, so a
					// short chunk is the last and ends the loop.
					temp = reader.ReadBytes(iEclatement);
					// An empty read writes nothing: an empty source gives no pieces, and a 10 240
					// 000-byte source gives two full pieces followed by one zero-byte read.
					if (temp.Length > 0) {
						FileStream fsFileNext = null;
						BinaryWriter binWriter= null;
						try
						{
							// OpenOrCreate keeps existing bytes beyond those written, so target
							// files must not already exist; genereFichierePMSI ensures this by
							// recreating the folder first.
							fsFileNext = new FileStream(sFileOut + i.ToString() + StringTable.Strings.Get(1278), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write, 10000, true);
							binWriter = new BinaryWriter(fsFileNext);
							binWriter.Write(temp);
						}
						catch (Exception ex) {throw ex;}
						finally
						{
							if (fsFileNext != null)
							{ 
								fsFileNext.Close();
								fsFileNext = null; 
							}
							
							if (binWriter != null) 
							{ 
								binWriter.Close(); 
								binWriter = null;
							}
							
						}
						i++;
					}
				} while(temp.Length == iEclatement);
			}
			catch (Exception ex) {throw new Exception(StringTable.Strings.Get(1290) + ex.Message);}
			finally
			{
				if (fs != null)
				{
					fs.Close();
					fs = null;
				}

				if (reader != null)
				{
					reader.Close();
					reader = null;
				}

			}

			// Always true on return; errors arrive as exceptions with a fixed prefix.
			return true;
		}

		private static int compareNumeroFichier(FileInfo fiEl1, FileInfo fiEl2)
		{
			// Compares by the integer before the first dot, so 2.x sorts before 10.x where a
			// string compare would not; a name not starting with a number makes int.Parse throw
			// and fails the whole export.
			return int.Parse(Path.GetFileName(fiEl1.Name).Split('.')[0]).CompareTo(int.Parse(Path.GetFileName(fiEl2.Name).Split('.')[0]));
		}
		#endregion
	}
}
