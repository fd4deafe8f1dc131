namespace Alvovio.GIR.GIRObjects
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Represent a recovery point index (.sv2i) file: an XML root "SystemRecoveryPoint" whose
    /// "SDO" children hold "Volume" elements, each naming its image in the attribute "ImageFile".
    /// </summary>
    public sealed class Sv2iFile
    {
        //********************************************************************
        //Full path of the .sv2i file.
        private string fileName = string.Empty;

        //********************************************************************
        //SDO entries of the .sv2i file, in file order.
        private List<SystemRecoveryPointSDOInfo> sdoList = new List<SystemRecoveryPointSDOInfo>();

        /// <summary>
        /// Sv2iFile - reads a .sv2i file.
        /// </summary>
        /// <param name="path">string</param>
        public Sv2iFile(string path)
        {
            this.fileName = Path.GetFullPath(path);

            XmlDocument document = new XmlDocument();
            document.Load(this.fileName);

            foreach (XmlElement sdo in document.DocumentElement.SelectNodes("SDO"))
            {
                this.sdoList.Add(new SystemRecoveryPointSDOInfo(sdo));
            }
        }

        /// <summary>
        /// full path of the .sv2i file
        /// </summary>
        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        /// <summary>
        /// folder of the .sv2i file
        /// </summary>
        public string DirectoryName
        {
            get
            {
                return Path.GetDirectoryName(this.fileName);
            }
        }

        /// <summary>
        /// SDO entries of the .sv2i file
        /// </summary>
        public List<SystemRecoveryPointSDOInfo> SdoList
        {
            get
            {
                return this.sdoList;
            }
        }
    }

    /// <summary>
    /// One SDO entry of a .sv2i file.
    /// </summary>
    public sealed class SystemRecoveryPointSDOInfo
    {
        private List<SystemRecoveryPointVolumeInfo> volumeList = new List<SystemRecoveryPointVolumeInfo>();

        internal SystemRecoveryPointSDOInfo(XmlElement sdo)
        {
            foreach (XmlElement volume in sdo.SelectNodes("Volume"))
            {
                this.volumeList.Add(new SystemRecoveryPointVolumeInfo(volume.GetAttribute("ImageFile")));
            }
        }

        /// <summary>
        /// volumes of the SDO entry
        /// </summary>
        public List<SystemRecoveryPointVolumeInfo> VolumeList
        {
            get
            {
                return this.volumeList;
            }
        }
    }

    /// <summary>
    /// One volume of a .sv2i file.
    /// </summary>
    public sealed class SystemRecoveryPointVolumeInfo
    {
        private string imageFile = string.Empty;

        internal SystemRecoveryPointVolumeInfo(string imageFile)
        {
            this.imageFile = imageFile;
        }

        /// <summary>
        /// image file of the volume, empty when none is named
        /// </summary>
        public string ImageFile
        {
            get
            {
                return this.imageFile;
            }
        }
    }
}
