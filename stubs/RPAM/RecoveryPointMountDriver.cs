// Stand-in for the image access module's mount driver (RPAM), which cannot be had here: a mount
// extracts the files of a stand-in image into <temp>/RPAM/<letter>, and a dismount deletes them.
namespace RPAM
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Reports the end of a mount: 0 and the mounted path, or a non-zero code and an empty path.
    /// </summary>
    public delegate void MountThreadCompleteDelegate(int result, string mountedPath);

    /// <summary>
    /// What to mount, and whom to tell when it is done.
    /// </summary>
    public sealed class MountArgs
    {
        private string imageFilename = string.Empty;
        private string password = string.Empty;
        private MountThreadCompleteDelegate mountThreadComplete;
        private string win2kDriveLetter = string.Empty;

        public string ImageFilename
        {
            get
            {
                return this.imageFilename;
            }
            set
            {
                this.imageFilename = value;
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                this.password = value;
            }
        }

        public MountThreadCompleteDelegate MountThreadComplete
        {
            get
            {
                return this.mountThreadComplete;
            }
            set
            {
                this.mountThreadComplete = value;
            }
        }

        public string Win2kDriveLetter
        {
            get
            {
                return this.win2kDriveLetter;
            }
            set
            {
                this.win2kDriveLetter = value;
            }
        }
    }

    /// <summary>
    /// Mounts and dismounts images.
    /// </summary>
    public sealed class RecoveryPointMountDriver
    {
        private const int MountFailed = 1;
        private static RecoveryPointMountDriver instance = new RecoveryPointMountDriver();
        private string mountRoot = Path.Combine(Path.GetTempPath(), "RPAM");

        private RecoveryPointMountDriver()
        {
        }

        public static RecoveryPointMountDriver Instance
        {
            get
            {
                return RecoveryPointMountDriver.instance;
            }
        }

        /// <summary>
        /// Mounts the image that a MountArgs names, as a WaitCallback; always reports back.
        /// </summary>
        public void Mount(object mountArgs)
        {
            MountArgs args = (MountArgs)mountArgs;
            int result = RecoveryPointMountDriver.MountFailed;
            string mountedPath = string.Empty;

            try
            {
                V2iImageInfo info = RecoveryPointAccessor.Read(args.ImageFilename);
                string letter = this.FreeLetter(args.Win2kDriveLetter);

                if (letter != null && (!info.Locked || (info.Password != null && info.Password == args.Password)))
                {
                    string target = Path.Combine(this.mountRoot, letter);
                    this.Extract(info.FilePath, target);
                    mountedPath = target;
                    result = 0;
                }
            }
            catch (Exception exception)
            {
                // An image that cannot be read or extracted does not mount.
                Trace.WriteLine(exception.ToString());
            }

            args.MountThreadComplete.Invoke(result, mountedPath);
        }

        /// <summary>
        /// Dismounts the image mounted at the given path.
        /// </summary>
        public void Dismount(string mountedPath)
        {
            if (Directory.Exists(mountedPath))
            {
                Directory.Delete(mountedPath, true);
            }
        }

        /// <summary>
        /// The asked letter without ':' and '\'; when it is empty or in use, the first free
        /// letter C to Z; null when none is free.
        /// </summary>
        private string FreeLetter(string driveLetter)
        {
            string letter = (driveLetter == null) ? string.Empty : driveLetter.Replace(":", string.Empty).Replace("\\", string.Empty);

            if (letter.Length > 0 && !Directory.Exists(Path.Combine(this.mountRoot, letter)))
            {
                return letter;
            }

            for (char free = 'C'; free <= 'Z'; free++)
            {
                if (!Directory.Exists(Path.Combine(this.mountRoot, free.ToString())))
                {
                    return free.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts every entry but the header into the mounted path.
        /// </summary>
        private void Extract(string imagePath, string mountedPath)
        {
            Directory.CreateDirectory(mountedPath);

            using (ZipArchive archive = ZipFile.OpenRead(imagePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.FullName == "header" || entry.Name.Length == 0)
                    {
                        continue;
                    }

                    string target = Path.Combine(mountedPath, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                }
            }
        }
    }
}
