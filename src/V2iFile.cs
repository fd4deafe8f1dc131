namespace Alvovio.GIR.MessageObjectProcessor
{
    using RPAM;
    using Alvovio.GIR.GIRObjects;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Represent a recovery point (.v2i) file.
    /// </summary>
    public sealed class V2iFile
    {
        //********************************************************************
        //Recovery Point Accessor object to gather information from v2i files
        private IV2iImageInfo imageInfo = null;

        //********************************************************************
        //True if v2i file is mounted sucessfully.
        private bool isMounted = false;

        //********************************************************************
        //When ever user select the v2i file, it will be initialized by reading
        //the content of v2i file. Sometime, it is required that content of v2i
        //need to re-read to refresh some of the image information.
        private bool isImageHasBeenRead = false;

        //********************************************************************
        //Flag to indicate that v2i is encrypted and have restricted mount path.
        private bool isMountPointExist = false;

        #region constructor

        /// <summary>
        /// v2iFile - Constructs a V2iFile object.
        /// </summary>
        /// <param name="path" type="String">
        /// The full file path to the recovery point.
        /// </param>
        public V2iFile(string path) : this(RecoveryPointAccessor.GetImageInfo(path))
        {
        }

        //********************************************************************
        //Mount path of the v2i
        private string mountedPath = string.Empty;

        //********************************************************************
        //This event will set when mounting is in progress, will reset when
        //mounting completed. This will prevent application from closing
        //before mounting completed.
        private ManualResetEvent mountingThreadEvent = new ManualResetEvent(false);

        //********************************************************************
        //User supplied password to mount the password protected v2i.
        private string password = string.Empty;

        //********************************************************************
        //Mount point list of the v2i. Usually, they are set by previliged user
        //while scheduling the backup.
        private List<string> mountPointPathList = new List<string>();

        //********************************************************************
        //Volume serail number after v2i is mounted.
        private string serialNumber = string.Empty;

        //********************************************************************
        //Volumen label after v2i is mounted.
        private string volumeLabel = string.Empty;

        #endregion constructor

        /// <summary>
        /// V2iFile alternate ctor
        /// </summary>
        /// <param name="image">c#:      IV2iImageInfo        vb:         RPAM.IV2iImageInfo
        ///                     c++/cli: IV2iImageInfo^       vb/cli:     IV2iImageInfo
        /// </param>
        public V2iFile(IV2iImageInfo image)
        {
            this.imageInfo = image;

            // Get the Mount path
            string mountPath = this.imageInfo.ProtectedHeaders.Mountpoint;

            // In case if it is empty due to some reason, default to autoassign
            if (string.IsNullOrEmpty(mountPath))
            {
                // The wildcard drive form means "auto-assign a letter".
                mountPath = "*:\\";
            }

            // Always should be one path initialized with the v2i files.
            this.mountPointPathList.Add(mountPath);

            // A bare drive root such as "E:\\" is 3 characters long and counts as having no fixed
            // mount point; any longer path counts as a fixed one.
            this.isMountPointExist = !(mountPath.Length == 3);
            this.isMounted = false;
            this.isImageHasBeenRead = false;
            this.password = string.Empty;
        }

        /// <summary>
        /// return true if mount point exist
        /// </summary>
        public bool MountPointExist
        {
            get
            {
                return this.isMountPointExist;
            }
        }

        /// <summary>
        /// serial number
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return this.serialNumber;
            }
        }

        /// <summary>
        /// MountPointPathList.
        /// Actually handle only one mount point.
        /// </summary>
        public List<string> MountPointPathList
        {
            get
            {
                return this.mountPointPathList;
            }
        }

        /// <summary>
        /// true if the image is mounted
        /// </summary>
        public bool Mounted
        {
            get
            {
                return this.isMounted;
            }
        }

        /// <summary>
        /// true is mount is in progress
        /// </summary>
        public bool MountInProgress
        {
            get
            {
                // The event is set while a mount is running; a zero timeout makes this a
                // non-blocking check.
                return this.mountingThreadEvent.WaitOne(0, false);
            }
        }

        /// <summary>
        /// mount path
        /// </summary>
        public string MountedPath
        {
            get
            {
                return this.mountedPath;
            }
        }

        /// <summary>
        /// return the full path for v2i file
        /// </summary>
        public string Name
        {
            get
            {
                return this.imageInfo.FilePath;
            }
        }

        /// <summary>
        /// return the computer name associted with this v2i
        /// </summary>
        public string ComputerName
        {
            get
            {
                return this.imageInfo.ExposedHeaders.MachineName;
            }
        }

        /// <summary>
        /// return true if image protected by a password
        /// </summary>
        public bool PasswordProtectedImage
        {
            get
            {
                // Reading headers lazily runs Initialize on first access; Initialize itself only
                // sets the flag and fills the mount point list.
                if (!this.isImageHasBeenRead)
                {
                    this.Initialize();
                }

                if (this.imageInfo.ExposedHeaders.Encryption == eIMAGE_ENCRYPTION.IMAGE_ENCRYPTION_NONE)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// return the the date and time associated with the v2i file
        /// </summary>
        public DateTime BackupTime
        {
            get
            {
                if (!this.isImageHasBeenRead)
                {
                    this.Initialize();
                }

                // The header date is converted to local time, so grouping and GetMountList compare
                // local times.
                return this.imageInfo.ProtectedHeaders.BackupDate.ToLocalTime();
            }
        }

        /// <summary>
        /// return the job instance id string asscociated with the v2i file
        /// </summary>
        public string JobInstanceId
        {
            get
            {
                if (!this.isImageHasBeenRead)
                {
                    this.Initialize();
                }

                return this.imageInfo.ProtectedHeaders.JobInstanceGUID.ToString();
            }
        }

        /// <summary>
        /// return the volume associated with the v2i file
        /// </summary>
        public string VolumeLabel
        {
            get
            {
                // Mount the image is not already mounted
                if (string.IsNullOrEmpty(this.volumeLabel) && !this.Mounted)
                {
                    this.Mount();

                    while (this.MountInProgress)
                    {
                        Application.DoEvents();
                    }
                }

                return this.volumeLabel;
            }
        }

        /// <summary>
        /// Extracting some knowlege about the mounted v2i files.
        /// Should be called after enumeration of v2i files.
        /// </summary>
        public void Initialize()
        {
            // If the headers are missing, the image stays unread, and later property reads keep
            // calling Initialize.
            if (this.imageInfo == null || this.imageInfo.ExposedHeaders == null || this.imageInfo.ProtectedHeaders == null)
            {
                return;
            }

            // If path has not been intialized due to some reason, initialize it now (this can happen if we have mounted via C# MOP APIs)

            if (this.mountPointPathList.Count <= 0 && !string.IsNullOrEmpty(this.imageInfo.ProtectedHeaders.Mountpoint))
            {
                this.mountPointPathList.Add(this.imageInfo.ProtectedHeaders.Mountpoint);
                this.isMountPointExist = !(this.imageInfo.ProtectedHeaders.Mountpoint.Length == 3);
            }

            this.isImageHasBeenRead = true;
        }

        /// <summary>
        /// Mount v2i. Return true if mount succeeds.
        /// </summary>
        public bool Mount()
        {
            if (this.Mounted)
            {
                return true;
            }

            string driveLetter = string.Empty;

            // By default, we want to mount with the first drive letter 
            // in our available drive list.
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                try
                {
                    ArrayList diskPartDriveLetters = Utilities.AvailableDrivesList;

                    // If the list is empty, this throws ArgumentOutOfRangeException rather than
                    // OutOfDrivesException.
                    driveLetter = (string)diskPartDriveLetters[0];

                }
                catch (OutOfDrivesException ex)
                {

                    throw ex;
                }

            }

            return this.Mount(driveLetter, this.password);
        }

        /// <summary>
        /// Mount v2i (unprotected). Return true if mount succeeds.
        /// </summary>
        /// <param name="driveLetter">string</param>
        public bool Mount(string driveLetter)
        {
            if (this.Mounted)
            {
                return true;
            }

            return Mount(driveLetter, this.password);
        }


        /// <summary>
        /// Mount v2i.  Return true if mount succeeds.
        /// </summary>
        /// <param name="driveLetter">string</param>
        /// <param name="password">string</param>
        public bool Mount(string driveLetter, string password)
        {
            if (this.Mounted)
            {
                return true;
            }

            // Set comes before queuing, so a mount that completes at once cannot have its Reset
            // undone by a late Set. A failed queue resets it, so false returns at once.
            this.mountingThreadEvent.Set();

            MountArgs mountArgs = new MountArgs();

            mountArgs.ImageFilename = this.imageInfo.FilePath;
            mountArgs.Password = password;
            mountArgs.MountThreadComplete = new MountThreadCompleteDelegate(this.MountCompleteCallback);
            mountArgs.Win2kDriveLetter = driveLetter;

            if (!ThreadPool.QueueUserWorkItem(new WaitCallback(RecoveryPointMountDriver.Instance.Mount), mountArgs))
            {
                this.mountingThreadEvent.Reset();
            }

            // This blocks the caller while pumping messages; MountCompleteCallback ends the loop
            // by resetting the event.
            while (this.MountInProgress)
            {
                Application.DoEvents();
            }

            return this.isMounted;
        }

        /// <summary>
        /// verify if a v2i can be mounted with a password. Default password for a
        /// password protected v2i(s) is the credentails used to access the data
        /// sources during a backup
        /// </summary>
        /// <param name="password">
        /// </param>
        public bool VerifyPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                // Empty input is rejected with an exception instead of returning false.
                throw new NullReferenceException("Password cannot be null or empty");
            }

            bool passwordVerified = false;

            try
            {
                // A mounted image is dismounted first, as Mount does not try the password of a
                // mounted image.
                this.Dismount();

                // An empty drive letter lets the mount driver choose one; a successful mount is
                // taken as proof that the password is right.
                passwordVerified = this.Mount(string.Empty, password);

                // Assuming that if mount is successful, we have the right password
                // Authentication Vista CAT Performance Fix: Applying the password 
                // only on successful mounting of the v2i instead of having it for 
                // every time we hit the cell containing v2i
                if (passwordVerified)
                {
                    // Apply the password to Configuration and the file
                    RecoveryPointAccessor.Config.AddPassword(password);

                    // We need to reread the image info as password was not supplied for ealier reads
                    this.imageInfo = RecoveryPointAccessor.GetImageInfo(this.Name);

                    // Clean out anything that was added during Initialize()
                    this.mountPointPathList.Clear();

                    // Let this v2i file and its image info know about the password
                    this.Initialize();
                }

                // Rather than keep mounted, let us dismount
                this.Dismount();
            }

            catch (Exception ex)
            {

                DebugController.OutputDebugInfo("User supplied password Failed : " + ex.ToString());

                // Values are default already
            }

            return passwordVerified;
        }


        /// <summary>
        /// returns Microsoft Exchange Server related Backup infomation file path
        /// </summary>
        /// <returns>       string</returns>
        public string GetExchangeInfoFilePath()
        {
            string backupInfoFilePath = string.Empty;

            while (this.MountInProgress)
            {
                Application.DoEvents();
            }

            if (this.Mounted)
            {
                // This only returns a path while the image is mounted; otherwise it returns an
                // empty string.
                string mailboxInfoFileName = this.MountedPath + @"\Backup Information\ExchangeBackup.eif";

                // SymbolicDirectory.Exists decides whether the file path is returned.
                if (SymbolicDirectory.Exists(mailboxInfoFileName))
                {
                    backupInfoFilePath = mailboxInfoFileName;
                }
            }

            return backupInfoFilePath;
        }

        /// <summary>
        /// returns Microsoft SharePoint Server related Backup infomation file path
        /// </summary>
        /// <returns>       string</returns>
        public string GetSharePointFilePath()
        {
            string backupInfoFilePath = string.Empty;

            while (this.MountInProgress)
            {
                Application.DoEvents();
            }

            if (this.Mounted)
            {
                string spsinfoFileName = this.MountedPath + @"\Backup Information\spsinfo.xml";

                if (SymbolicDirectory.Exists(spsinfoFileName))
                {
                    backupInfoFilePath = spsinfoFileName;
                }
            }

            return backupInfoFilePath;
        }

        /// <summary>
        /// dismount v2i
        /// </summary>
        public void Dismount()
        {
            if (!this.isMounted)
            {
                return;
            }

            // The volume label and serial number are kept after dismount, so VolumeLabel does not
            // remount.
            RecoveryPointMountDriver.Instance.Dismount(this.mountedPath);
            this.isMounted = false;
        }

        /// <summary>
        /// MountCompleteCallback
        /// </summary>
        private void MountCompleteCallback(int result, string mountedPath)
        {
            if (result == (int)ErrorList.ERROR_SUCCESS)
            {
                this.isMounted = true;

                /* Fetch Volume information for mounted v2i */
                SetVolumeInformation(mountedPath, ref this.volumeLabel, ref this.serialNumber);
                this.mountedPath = mountedPath;
            }
            else
            {
                this.isMounted = false;
            }

            this.mountingThreadEvent.Reset();
        }

        /// <summary>
        /// Set Volume Label and Serial Number for an input Mounted Directory path.
        /// </summary>
        /// <param name="mountedPath">
        /// directory path, assumed to be of a mounted virtual Image.
        /// </param>
        /// <param name="volumeLabel">
        /// output param pass by reference
        /// </param>
        ///  <returns>
        /// Volume Label by reference parameter.
        /// </returns>
        /// <param name="volumeSerialNumber">
        /// output param pass by reference
        /// </param>
        ///  <returns>
        /// Volume Serial Number by reference parameter.
        /// </returns>
        private void SetVolumeInformation(string mountedPath, ref string volumeLabel, ref string volumeSerialNumber)
        {
            // GetVolumeInformation needs a root path ending in a backslash, so a bare "E:" becomes
            // "E:\\".
            if (!mountedPath.EndsWith(@"\"))
            {
                mountedPath = mountedPath + @"\";
            }

            //Setting up params for Windows API GetVolumeInformation() from kernel.dll
            uint serialNumber = 0;
            uint componentLength = 0;
            StringBuilder nameBuffer = new StringBuilder(256);
            uint flags = 0;
            StringBuilder fsnameBuffer = new StringBuilder(256);

            //get vol parameters into nameBuffer, serialNumber
            GetVolumeInformation(mountedPath, nameBuffer, (uint)nameBuffer.Capacity, ref serialNumber, ref componentLength, ref flags, fsnameBuffer, (uint)fsnameBuffer.Capacity);

            //Set out param to the Parsed value according to flags
            volumeLabel = nameBuffer.ToString();
            volumeSerialNumber = serialNumber.ToString();
            return;
        }

        /// <summary>
        /// Win32 API call for getting virual volume information when mount complete.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern long GetVolumeInformation(string PathName,
                                                        StringBuilder VolumeNameBuffer,
                                                        UInt32 VolumeNameSize,
                                                        ref UInt32 VolumeSerialNumber,
                                                        ref UInt32 MaximumComponentLength,
                                                        ref UInt32 FileSystemFlags,
                                                        StringBuilder FileSystemNameBuffer,
                                                        UInt32 FileSystemNameSize);
    }
}
