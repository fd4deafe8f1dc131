/*
 * Each instance owns a unique temporary folder, which the constructor creates and Dispose deletes
 * with all its contents, so every test must dispose it. Write produces a zip holding a header
 * entry of key=value lines plus one entry per extra file name. It returns the full path, which
 * tests pass on to V2iFile, RecoveryPointAccessor or an sv2i file.
 */
namespace Alvovio.GIR.MessageObjectProcessor.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text;

    /// <summary>
    /// Writes stand-in images (zip archives with a header entry) into a folder of its own.
    /// </summary>
    internal sealed class StandInImage : IDisposable
    {
        /// <summary>
        /// The GUID in N format, 32 hex digits without hyphens, keeps the folders of concurrent
        /// instances apart.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), "MOP-" + Guid.NewGuid().ToString("N"));

        internal StandInImage()
        {
            Directory.CreateDirectory(this.folder);
        }

        internal string Folder
        {
            get
            {
                return this.folder;
            }
        }

        /// <summary>
        /// Writes an image of machine "MAILSERVER"; a null password leaves it unencrypted. Each
        /// file holds its own name.
        /// </summary>
        internal string Write(string fileName, string password, string mountpoint, DateTime backupDate, Guid jobInstance, params string[] files)
        {
            string path = Path.Combine(this.folder, fileName);

            // Disposing the archive also closes the FileStream opened by File.Create.
            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                StringBuilder header = new StringBuilder();
                header.AppendLine("MachineName=MAILSERVER");
                header.AppendLine("Encryption=" + (password == null ? "IMAGE_ENCRYPTION_NONE" : "IMAGE_ENCRYPTION_PASSWORD"));
                if (password != null)
                {
                    header.AppendLine("Password=" + password);
                }

                header.AppendLine("Mountpoint=" + mountpoint);
                // Stored as UTC to whole seconds; T and Z are not custom format specifiers, so
                // they are copied literally.
                header.AppendLine("BackupDate=" + backupDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
                // The default GUID format written here matches job.ToString() in the asserts.
                header.AppendLine("JobInstanceGUID=" + jobInstance);
                this.AddEntry(archive, "header", header.ToString());

                // Entry names may contain folders, such as "Backup
                // Information/ExchangeBackup.eif", and each entry's content is its own name.
                foreach (string file in files)
                {
                    this.AddEntry(archive, file, file);
                }
            }

            return path;
        }

        private void AddEntry(ZipArchive archive, string name, string content)
        {
            // The writer is disposed before the next entry is created, because a zip archive in
            // Create mode allows only one open entry at a time.
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }

        public void Dispose()
        {
            // The recursive delete also removes any sv2i files that tests wrote into Folder.
            Directory.Delete(this.folder, true);
        }
    }
}
