/*
 * Checks V2iFile against images written by StandInImage, covering four areas: reading header
 * fields, mounting an image to a folder and dismounting it, finding backup information files
 * inside a mounted image, and unlocking an encrypted image. Times are compared in local time and
 * GUIDs in their default string form, matching how the header stores them.
 */
namespace Alvovio.GIR.MessageObjectProcessor.Tests
{
    using System;
    using System.IO;
    using Xunit;

    public sealed class V2iFileTests : IDisposable
    {
        /// <summary>
        /// A whole-second UTC time, because the header keeps only seconds.
        /// </summary>
        private static readonly DateTime BackupDate = new DateTime(2026, 11, 2, 3, 4, 5, DateTimeKind.Utc);
        private StandInImage images = new StandInImage();

        public void Dispose()
        {
            this.images.Dispose();
        }

        [Fact]
        public void ReadsTheHeadersOfAnImage()
        {
            Guid job = Guid.NewGuid();

            // Both images share a job and differ only in mountpoint: a bare drive root such as E:\
            // is expected to report no mount point, while E:\Mounts\Mail does.
            V2iFile driveRoot = new V2iFile(this.images.Write("C_Drive001.v2i", null, @"E:\", BackupDate, job));
            V2iFile mountPoint = new V2iFile(this.images.Write("D_Drive001.v2i", null, @"E:\Mounts\Mail", BackupDate, job));

            Assert.Equal("MAILSERVER", driveRoot.ComputerName);
            Assert.Equal(BackupDate.ToLocalTime(), driveRoot.BackupTime);
            Assert.Equal(job.ToString(), driveRoot.JobInstanceId);
            Assert.False(driveRoot.PasswordProtectedImage);
            Assert.False(driveRoot.MountPointExist);
            Assert.True(mountPoint.MountPointExist);
        }

        [Fact]
        public void MountsAndDismountsAnImage()
        {
            V2iFile file = new V2iFile(this.images.Write("C_Drive001.v2i", null, @"E:\", BackupDate, Guid.NewGuid(), "Backup Information/ExchangeBackup.eif"));

            Assert.True(file.Mount());
            // The path is kept before Dismount so the test can check afterwards that the folder
            // has been removed.
            string mountedPath = file.MountedPath;
            Assert.True(File.Exists(Path.Combine(mountedPath, "Backup Information/ExchangeBackup.eif")));
            // VolumeLabel is expected to equal the last segment of the mounted folder's path.
            Assert.Equal(Path.GetFileName(mountedPath), file.VolumeLabel);
            Assert.NotEqual("0", file.SerialNumber);

            file.Dismount();
            Assert.False(file.Mounted);
            Assert.False(Directory.Exists(mountedPath));
        }

        [Fact]
        public void FindsTheBackupInformationFilesOfAMountedImage()
        {
            V2iFile exchange = new V2iFile(this.images.Write("C_Drive001.v2i", null, @"E:\", BackupDate, Guid.NewGuid(), "Backup Information/ExchangeBackup.eif"));
            V2iFile sharePoint = new V2iFile(this.images.Write("D_Drive001.v2i", null, @"F:\", BackupDate, Guid.NewGuid(), "Backup Information/spsinfo.xml"));

            // Before Mount no file can be found, so the lookup is expected to return an empty
            // string.
            Assert.Equal(string.Empty, exchange.GetExchangeInfoFilePath());

            exchange.Mount();
            sharePoint.Mount();
            // Paths come back with backslashes even though the entries were written with '/', and
            // each image reports only the kind of information file it holds.
            Assert.Equal(exchange.MountedPath + @"\Backup Information\ExchangeBackup.eif", exchange.GetExchangeInfoFilePath());
            Assert.Equal(string.Empty, exchange.GetSharePointFilePath());
            Assert.Equal(sharePoint.MountedPath + @"\Backup Information\spsinfo.xml", sharePoint.GetSharePointFilePath());
            Assert.Equal(string.Empty, sharePoint.GetExchangeInfoFilePath());
            exchange.Dismount();
            sharePoint.Dismount();
        }

        [Fact]
        public void VerifyPasswordUnlocksAnEncryptedImage()
        {
            Guid job = Guid.NewGuid();
            V2iFile file = new V2iFile(this.images.Write("C_Drive001.v2i", "verify-secret", @"E:\Mounts\Mail", BackupDate, job));

            Assert.True(file.PasswordProtectedImage);
            // Until the right password is given the header stays unreadable, so JobInstanceId
            // comes back as the empty GUID.
            Assert.False(file.VerifyPassword("wrong"));
            Assert.Equal(Guid.Empty.ToString(), file.JobInstanceId);
            Assert.Throws<NullReferenceException>(delegate { file.VerifyPassword(string.Empty); });

            // A correct password does not mount the image, but it makes the backup time, job and
            // mountpoint list readable.
            Assert.True(file.VerifyPassword("verify-secret"));
            Assert.False(file.Mounted);
            Assert.Equal(BackupDate.ToLocalTime(), file.BackupTime);
            Assert.Equal(job.ToString(), file.JobInstanceId);
            Assert.Equal(@"E:\Mounts\Mail", file.MountPointPathList[0]);
            Assert.True(file.MountPointExist);
        }
    }
}
