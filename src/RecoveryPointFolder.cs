namespace Alvovio.GIR.MessageObjectProcessor
{
    using RPAM;
    using Alvovio.GIR.GIRObjects;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Represent a recovery point (.rpt) folder, which should contain
    /// collections of v2i images. Contents of the .rpt folder will
    /// be mounted if user want to display any of the recovery point.
    /// </summary>
    public class RecoveryPointFolder : List<RecoveryPoint>
    {
        public enum ErrorCode : byte
        {
            Success = 0,
            BackupInProgress = 1,
            Cancel = 2,
        };

        //********************************************************************
        //List of v2i image that exist in .rpt folder.
        private List<V2iFile> v2iImageInfoList = new List<V2iFile>();

        //********************************************************************
        //.rpt folder can have more than one recovery point, one of them
        //must be default, which will be used to mount
        //based on users selection.
        private int defaultRecoveryPointIndex = -1;

        //********************************************************************
        //.rpt path
        private string recoveryPointPath = string.Empty;

        #region Constructors

        public RecoveryPointFolder()
        {

        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// return the default recovery point in .rpt folder
        /// </summary>
        /// <returns>RecoveryPoint</returns>
        public RecoveryPoint GetDefaultRecoveryPoint()
        {
            // Throws ArgumentOutOfRangeException until SetDefaultRecoveryPoint has been given a
            // valid index, because the index starts at -1.
            return this[this.defaultRecoveryPointIndex];
        }

        /// <summary>
        /// return the default recovery point index in .rpt folder
        /// </summary>
        /// <returns>int</returns>
        public int GetDefaultRecoveryPointIndex()
        {
            return this.defaultRecoveryPointIndex;
        }

        /// <summary>
        /// set the default recovery point in .rpt folder
        /// </summary>
        /// <param name="index">int</param>
        public void SetDefaultRecoveryPoint(int index)
        {
            this.defaultRecoveryPointIndex = index;
            // The index is stored before the bounds check in the indexer; an invalid index still
            // replaces the stored value before the exception.
            this[this.defaultRecoveryPointIndex].IsSelected = true;
        }

        /// <summary>
        /// return the the v2i files with the given date
        /// </summary>
        /// <param name="datetime">c#:      DateTime            vb:         DateTime
        ///                       c++/cli:  DateTime^           vb/cli:     DateTime
        /// </param>
        /// <returns>                       List(Of V2iFile)</returns>
        public List<V2iFile> GetMountList(DateTime dateTime)
        {
            List<V2iFile> list = new List<V2iFile>();

            foreach (V2iFile v2iFile in this.v2iImageInfoList)
            {
                // This is an exact DateTime match, in local time as returned by
                // V2iFile.BackupTime.
                if (v2iFile.BackupTime == dateTime)
                {
                    list.Add(v2iFile);
                }
            }

            return list;
        }

        /// <summary>
        /// return the recovery point folder path
        /// </summary>
        /// <returns>string</returns>
        public string GetRecoveryPointPath()
        {
            return this.recoveryPointPath;
        }

        /// <summary>
        /// Initialize using RPAM.IV2iImageInfo[] recoveryPoints.
        /// This method called internally to browse recovery point.
        /// </summary>
        /// <param name="recoveryPoints">c#:      IV2iImageInfo[]     vb:         RPAMIV2iImageInfo()
        ///                                c++/cli:  array<IV2iImageInfo^>^
        ///                                vb/cli:   array<IV2iImageInfo>
        /// </param>
        /// <param name="passwordCallback">c#:     PasswordCallBackDelegate    vb:         PasswordCallBackDelegate
        ///                                  c++/cli: PasswordCallBackDelegate^
        ///                                  vb/cli:  PasswordCallBackDelegate
        /// </param>
        /// <returns>An ErrorCode.</returns>
        public RecoveryPointFolder.ErrorCode Initialize(IV2iImageInfo[] recoveryPoints, PasswordCallBackDelegate passwordCallback)
        {
            DebugController.OutputDebugInfo("RecoveryPointFolder::Initialize using RPAM.IV2iImageInfo[]");

            try
            {
                //
                // Extract relevant informations and intialize all V2iImageInfo.
                //
                foreach (IV2iImageInfo recoveryPoint in recoveryPoints)
                {
                    // Every image is wrapped first, so v2iImageInfoList keeps every image even if
                    // processing stops early below.
                    v2iImageInfoList.Add(new V2iFile(recoveryPoint));
                }

                foreach (V2iFile v2iFile in this.v2iImageInfoList)
                {
                    try
                    {
                        v2iFile.Initialize();

                        //
                        // Set .Rpt path with first found name.
                        //
                        if (string.IsNullOrEmpty(this.recoveryPointPath))
                        {
                            this.recoveryPointPath = v2iFile.Name;
                        }

                        DebugController.OutputDebugInfo(string.Format("RecoveryPointFolder::Initialize: Mounting file - '{0}'", v2iFile.Name));

                        // Mount is attempted only for encrypted images. If it fails, the user is
                        // asked for a password, and an empty answer cancels the whole folder.
                        if (v2iFile.PasswordProtectedImage && !v2iFile.Mount())
                        {
                            string password = passwordCallback.Invoke(v2iFile);

                            if (string.IsNullOrEmpty(password))
                            {
                                DebugController.OutputDebugInfo(string.Format("RecoveryPointFolder::Initialize: Mounting cancelled for file - '{0}'", v2iFile.Name));
                                return RecoveryPointFolder.ErrorCode.Cancel;
                            }
                        }

                        // The image was mounted only as a probe, so it is dismounted again; a
                        // dismount failure is logged and ignored.
                        try
                        {
                            if (v2iFile.Mounted)
                            {
                                v2iFile.Dismount();
                            }
                        }
                        catch (Exception e)
                        {
                            DebugController.OutputDebugInfo(string.Format("Dismount failed: {0}", e.ToString()));
                        }

                        this.Add(v2iFile);

                    }
                    catch (System.Exception exception)
                    {
                        DebugController.OutputDebugInfo(exception.ToString());
                        // Any failure on one image aborts the rest, and the caller sees it as a
                        // backup in progress.
                        return RecoveryPointFolder.ErrorCode.BackupInProgress;
                    }
                }
            }
            catch (System.Exception exception)
            {
                DebugController.OutputDebugInfo(exception.ToString());
                return RecoveryPointFolder.ErrorCode.BackupInProgress;
            }

            //
            // Sort by date.
            //
            this.Sort(new RecoveryPointFolder.SortByDate());

            return RecoveryPointFolder.ErrorCode.Success;
        }

        /// <summary>
        /// Initialize using svi file. This method called internally to replicate recover wizard.
        /// </summary>
        /// <param name="svi">c#:      Sv2iFile        vb:         Sv2iFile
        ///                       c++/cli: Sv2iFile^       vb/cli:     Sv2iFile
        /// </param>
        /// <param name="passwordCallback">c#:     PasswordCallBackDelegate           vb:      PasswordCallBackDelegate
        ///                                  c++/cli: PasswordCallBackDelegate^          vb/cli:  PasswordCallBackDelegate
        /// </param>
        /// <returns>An ErrorCode.</returns>
        public RecoveryPointFolder.ErrorCode Initialize(Sv2iFile svi, PasswordCallBackDelegate passwordCallback)
        {
            DebugController.OutputDebugInfo("RecoveryPointFolder::Initialize using Sv2iFile");

            List<V2iFile> v2iFileList = new List<V2iFile>();
            RecoveryPointFolder.ErrorCode errorCode = RecoveryPointFolder.ErrorCode.Success;

            this.recoveryPointPath = svi.FileName;

            //
            // Extract information from svi and initialize all V2iImageInfo.
            //
            foreach (SystemRecoveryPointSDOInfo sdoItem in svi.SdoList)
            {
                foreach (SystemRecoveryPointVolumeInfo volItem in sdoItem.VolumeList)
                {
                    if (!string.IsNullOrEmpty(volItem.ImageFile))
                    {
                        string v2iFileName = Path.GetFileName(volItem.ImageFile);
                        string v2iFileSearchName = string.Empty;
                        //
                        // Recovery Point path should have V2i name, hopefully :(
                        //
                        if (Path.GetExtension(v2iFileName) == ".v2i")
                        {
                            // The last 7 characters are dropped and replaced by a wildcard, so all
                            // the incremental and sibling files of the same base match. Example:
                            // "C_Drive001.v2i" becomes "C_Drive*.*".
                            v2iFileSearchName = v2iFileName.Substring(0, v2iFileName.Length - 7) + "*.*";
                        }
                        else if (Path.GetExtension (v2iFileName) == ".d2i")
                        {
                            // When dedupe is not allowed, the search name stays empty, and
                            // then no files are searched for.
                            if (RTCController.AllowDedupe)
                            {
                                v2iFileSearchName = v2iFileName.Substring(0, v2iFileName.Length - 7) + "*.*";
                            }
                        }
                        else
                        {
                            // Any other extension is assumed to carry a 13-character suffix; a
                            // shorter name throws ArgumentOutOfRangeException.
                            v2iFileSearchName = v2iFileName.Substring(0, v2iFileName.Length - 13) + "*.*";
                        }


                        string[] v2iFiles = (v2iFileSearchName.Length == 0) ? new string[0] : Directory.GetFiles(svi.DirectoryName, v2iFileSearchName);

                        //
                        // Avoid System State file, *_s01.v2i or *_s1.v2i
                        //
                        Regex regex = new Regex(@"\w+_s\d{1,2}.[vd]2i");

                        foreach (string v2iFile in v2iFiles)
                        {
                            //
                            // Avoid System State file
                            //
                            string ext = Path.GetExtension(v2iFile);
                            string name = Path.GetFileName(v2iFile);

                            // Accepted are full images other than system state, all incremental
                            // .iv2i files, and .d2i/.id2i files only when dedupe is allowed.
                            if ((!(regex.IsMatch(name)) && (ext == ".v2i")) ||
                                (ext == ".iv2i" ||
                                 (ext == ".d2i" && RTCController.AllowDedupe ||
                                  (ext == ".id2i" && RTCController.AllowDedupe && ext != ".d3i"))))
                            {
                                //
                                // This might prompt user for password.
                                IV2iImageInfo v2i = RecoveryPointAccessor.GetImageInfo(v2iFile, passwordCallback);

                                if (v2i == null)
                                {
                                    // A null result means the user cancelled the password prompt;
                                    // the files collected so far are discarded.
                                    return RecoveryPointFolder.ErrorCode.Cancel;
                                }

                                v2iFileList.Add(new V2iFile(v2i));
                            }
                        }
                    }
                }
            }

            this.v2iImageInfoList.AddRange(v2iFileList);

            foreach (V2iFile v2i in v2iFileList)
            {
                // Unlike the other Initialize overload, a failing image is skipped and the rest
                // are still added, and the error is reported at the end.
                try
                {
                    v2i.Initialize();
                    this.Add(v2i);
                }
                catch (System.Exception exception)
                {
                    DebugController.OutputDebugInfo(exception.ToString());
                    errorCode = RecoveryPointFolder.ErrorCode.BackupInProgress;
                }
            }

            //
            // Sort by date.
            //
            this.Sort(new RecoveryPointFolder.SortByDate());

            return errorCode;
        }

        /// <summary>
        /// add V2iFile
        /// </summary>
        /// <param name="v2iFile">c#:      V2iFile         vb:         V2iFile
        ///                        c++/cli: V2iFile^        vb/cli:     V2iFile
        /// </param>
        private void Add(V2iFile v2iFile)
        {
            RecoveryPointFolder.SearchByDate predicate = new SearchByDate(v2iFile.BackupTime, v2iFile.JobInstanceId);
            RecoveryPoint recoveryPoint = this.Find(predicate.Match);

            if (recoveryPoint != null)
            {
                recoveryPoint.V2iFileList.Add(v2iFile);
                return;
            }

            recoveryPoint = new RecoveryPoint(v2iFile.BackupTime, v2iFile.ComputerName, v2iFile.JobInstanceId);
            recoveryPoint.V2iFileList.Add(v2iFile);
            base.Add(recoveryPoint);
        }
        #endregion Public Methods

        /// <summary>
        /// SortByDate
        /// </summary>
        internal sealed class SortByDate : IComparer<RecoveryPoint>
        {

            #region IComparer Members

            public int Compare(RecoveryPoint x, RecoveryPoint y)
            {
                // Arguments are reversed so the sort is descending, newest first.
                return y.BackupTime.CompareTo(x.BackupTime);
            }

            #endregion IComparer Members
        }

        /// <summary>
        /// SearchByDate
        /// </summary>
        internal sealed class SearchByDate
        {
            private DateTime backupTime = DateTime.Now;
            private string jobInstance = string.Empty;

            /// <summary>
            /// SearchByDate alternate ctor
            /// </summary>
            /// <param name="dt">c#:      DateTime         vb:         DateTime
            ///                       c++/cli: DateTime^        vb/cli:     DateTime
            /// </param>
            internal SearchByDate(DateTime dt, string jobInstanceId)
            {
                this.backupTime = dt;
                this.jobInstance = jobInstanceId;
            }

            internal Predicate<RecoveryPoint> Match
            {
                get
                {
                    return new Predicate<RecoveryPoint>(this.IsMatch);
                }
            }

            /// <summary>
            /// predicate to search recovery point by date
            /// </summary>
            /// <param name="rp">c#:      RecoveryPoint         vb:         RecoveryPoint
            ///                           c++/cli:  RecoveryPoint^        vb/cli:     RecoveryPoint
            /// </param>
            /// <returns>                      bool</returns>
            private bool IsMatch(RecoveryPoint rp)
            {
                // Match date and time
                if (rp.BackupTime == this.backupTime)
                {
                    return true;
                }

                // Match job instance id
                if (rp.JobInstanceId == this.jobInstance)
                {
                    return true;
                }

                // No match
                return false;
            }
        }
    }
}
