namespace Alvovio.GIR.MessageObjectProcessor.Tests
{
    using System;
    using Xunit;

    public sealed class V2iFileTests : IDisposable
    {
        private StandInImage images = new StandInImage();

        public void Dispose()
        {
            this.images.Dispose();
        }

        [Fact]
        public void ReadsTheHeadersOfAnImage()
        {
            DateTime backupDate = new DateTime(2026, 11, 2, 3, 4, 5, DateTimeKind.Utc);
            Guid job = Guid.NewGuid();

            V2iFile driveRoot = new V2iFile(this.images.Write("C_Drive001.v2i", null, @"E:\", backupDate, job));
            V2iFile mountPoint = new V2iFile(this.images.Write("D_Drive001.v2i", null, @"E:\Mounts\Mail", backupDate, job));

            Assert.Equal("MAILSERVER", driveRoot.ComputerName);
            Assert.Equal(backupDate.ToLocalTime(), driveRoot.BackupTime);
            Assert.Equal(job.ToString(), driveRoot.JobInstanceId);
            Assert.False(driveRoot.PasswordProtectedImage);
            Assert.False(driveRoot.MountPointExist);
            Assert.True(mountPoint.MountPointExist);
        }
    }
}
