// Stand-in for the image access module (RPAM): the information read from an image's header.
// The real module cannot be had here; see README.md for the stand-in image format.
namespace RPAM
{
    using System;

    /// <summary>
    /// How an image is encrypted.
    /// </summary>
    public enum eIMAGE_ENCRYPTION
    {
        IMAGE_ENCRYPTION_NONE = 0,
        IMAGE_ENCRYPTION_PASSWORD = 1,
    }

    /// <summary>
    /// The headers of an image file.
    /// </summary>
    public interface IV2iImageInfo
    {
        /// <summary>
        /// The full path of the image file.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// The headers that are readable without a password.
        /// </summary>
        ExposedHeaders ExposedHeaders { get; }

        /// <summary>
        /// The headers that are blank while the image is encrypted and its password unknown.
        /// </summary>
        ProtectedHeaders ProtectedHeaders { get; }
    }

    /// <summary>
    /// The headers that are readable without a password.
    /// </summary>
    public sealed class ExposedHeaders
    {
        private string machineName;
        private eIMAGE_ENCRYPTION encryption;

        internal ExposedHeaders(string machineName, eIMAGE_ENCRYPTION encryption)
        {
            this.machineName = machineName;
            this.encryption = encryption;
        }

        public string MachineName
        {
            get
            {
                return this.machineName;
            }
        }

        public eIMAGE_ENCRYPTION Encryption
        {
            get
            {
                return this.encryption;
            }
        }
    }

    /// <summary>
    /// The headers that are blank while the image is encrypted and its password unknown.
    /// </summary>
    public sealed class ProtectedHeaders
    {
        private string mountpoint;
        private DateTime backupDate;
        private Guid jobInstanceGUID;

        internal ProtectedHeaders(string mountpoint, DateTime backupDate, Guid jobInstanceGUID)
        {
            this.mountpoint = mountpoint;
            this.backupDate = backupDate;
            this.jobInstanceGUID = jobInstanceGUID;
        }

        public string Mountpoint
        {
            get
            {
                return this.mountpoint;
            }
        }

        public DateTime BackupDate
        {
            get
            {
                return this.backupDate;
            }
        }

        public Guid JobInstanceGUID
        {
            get
            {
                return this.jobInstanceGUID;
            }
        }
    }

    /// <summary>
    /// The headers of one stand-in image, with its password for the accessor and the mount driver.
    /// </summary>
    internal sealed class V2iImageInfo : IV2iImageInfo
    {
        private string filePath;
        private ExposedHeaders exposedHeaders;
        private ProtectedHeaders protectedHeaders;
        private string password;
        private bool locked;

        internal V2iImageInfo(string filePath, ExposedHeaders exposedHeaders, ProtectedHeaders protectedHeaders, string password, bool locked)
        {
            this.filePath = filePath;
            this.exposedHeaders = exposedHeaders;
            this.protectedHeaders = protectedHeaders;
            this.password = password;
            this.locked = locked;
        }

        public string FilePath
        {
            get
            {
                return this.filePath;
            }
        }

        public ExposedHeaders ExposedHeaders
        {
            get
            {
                return this.exposedHeaders;
            }
        }

        public ProtectedHeaders ProtectedHeaders
        {
            get
            {
                return this.protectedHeaders;
            }
        }

        /// <summary>
        /// The image's password, or null when its header names none.
        /// </summary>
        internal string Password
        {
            get
            {
                return this.password;
            }
        }

        /// <summary>
        /// True while the image is encrypted and no known password matches it.
        /// </summary>
        internal bool Locked
        {
            get
            {
                return this.locked;
            }
        }
    }
}
