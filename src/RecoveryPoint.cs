namespace Alvovio.GIR.MessageObjectProcessor
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represent one recovery point: the v2i files of one backup.
    /// </summary>
    public sealed class RecoveryPoint
    {
        private DateTime backupTime;
        private string computerName = string.Empty;
        private string jobInstanceId = string.Empty;
        private List<V2iFile> v2iFileList = new List<V2iFile>();

        //********************************************************************
        //True if user has selected this recovery point.
        private bool isSelected = false;

        /// <summary>
        /// RecoveryPoint - Constructs a RecoveryPoint object.
        /// </summary>
        public RecoveryPoint(DateTime backupTime, string computerName, string jobInstanceId)
        {
            this.backupTime = backupTime;
            this.computerName = computerName;
            this.jobInstanceId = jobInstanceId;
        }

        /// <summary>
        /// the date and time of the backup
        /// </summary>
        public DateTime BackupTime
        {
            get
            {
                return this.backupTime;
            }
        }

        /// <summary>
        /// the computer that was backed up
        /// </summary>
        public string ComputerName
        {
            get
            {
                return this.computerName;
            }
        }

        /// <summary>
        /// the job instance id of the backup
        /// </summary>
        public string JobInstanceId
        {
            get
            {
                return this.jobInstanceId;
            }
        }

        /// <summary>
        /// the v2i files of the recovery point
        /// </summary>
        public List<V2iFile> V2iFileList
        {
            get
            {
                return this.v2iFileList;
            }
        }

        /// <summary>
        /// true if user has selected this recovery point
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                this.isSelected = value;
            }
        }
    }
}
