// Stand-in for the image access module (RPAM): reads the header of a stand-in image (a zip
// archive whose entry "header" holds lines Name=Value) and keeps the passwords given so far.
// The real module cannot be had here; see README.md.
namespace RPAM
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Asks for the password of a locked image; null or empty gives up.
    /// </summary>
    public delegate string PasswordCallBackDelegate(object image);

    /// <summary>
    /// Reads image headers.
    /// </summary>
    public static class RecoveryPointAccessor
    {
        /// <summary>
        /// Reads the headers of an image; they stay blank while it is locked.
        /// </summary>
        public static IV2iImageInfo GetImageInfo(string path)
        {
            return RecoveryPointAccessor.Read(path);
        }

        /// <summary>
        /// Reads the headers of an image, asking the callback for the password of a locked one
        /// until an answer matches. Returns null when the callback answers null or empty.
        /// </summary>
        public static IV2iImageInfo GetImageInfo(string path, PasswordCallBackDelegate passwordCallback)
        {
            V2iImageInfo info = RecoveryPointAccessor.Read(path);

            while (info.Locked)
            {
                string password = passwordCallback.Invoke(info);

                if (string.IsNullOrEmpty(password))
                {
                    return null;
                }

                if (password == info.Password)
                {
                    Config.AddPassword(password);
                    info = RecoveryPointAccessor.Read(path);
                }
            }

            return info;
        }

        /// <summary>
        /// Reads the header entry of a stand-in image.
        /// </summary>
        internal static V2iImageInfo Read(string path)
        {
            string filePath = Path.GetFullPath(path);
            Dictionary<string, string> header = new Dictionary<string, string>();

            using (ZipArchive archive = ZipFile.OpenRead(filePath))
            {
                using (StreamReader reader = new StreamReader(archive.GetEntry("header").Open()))
                {
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        int separator = line.IndexOf('=');

                        if (separator > 0)
                        {
                            header[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                        }
                    }
                }
            }

            eIMAGE_ENCRYPTION encryption = (eIMAGE_ENCRYPTION)Enum.Parse(typeof(eIMAGE_ENCRYPTION), header["Encryption"]);
            string password;
            header.TryGetValue("Password", out password);
            bool locked = encryption != eIMAGE_ENCRYPTION.IMAGE_ENCRYPTION_NONE && !Config.Knows(password);

            ProtectedHeaders protectedHeaders = new ProtectedHeaders(string.Empty, default(DateTime), Guid.Empty);

            if (!locked)
            {
                DateTime backupDate = DateTime.Parse(header["BackupDate"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                protectedHeaders = new ProtectedHeaders(header["Mountpoint"], backupDate, new Guid(header["JobInstanceGUID"]));
            }

            return new V2iImageInfo(filePath, new ExposedHeaders(header["MachineName"], encryption), protectedHeaders, password, locked);
        }

        /// <summary>
        /// The passwords known to this process.
        /// </summary>
        public static class Config
        {
            private static List<string> passwords = new List<string>();

            /// <summary>
            /// Adds a password that unlocks the images it matches.
            /// </summary>
            public static void AddPassword(string password)
            {
                lock (Config.passwords)
                {
                    Config.passwords.Add(password);
                }
            }

            internal static bool Knows(string password)
            {
                lock (Config.passwords)
                {
                    return password != null && Config.passwords.Contains(password);
                }
            }
        }
    }
}
