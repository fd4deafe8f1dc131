/*
 * Exercises RecoveryPointFolder against image files that StandInImage writes into a temporary
 * folder for each test, which Dispose removes afterwards because xUnit builds a new instance for
 * every test. The tests build a folder in one of two ways. One is from IV2iImageInfo entries read
 * back through RecoveryPointAccessor. The other is from an Sv2iFile whose XML lists volume image
 * files. Each is given a callback that receives an image and returns a password. The tests then
 * check grouping, order, mount lists and the selected default point, reducing V2iFile lists to
 * names or sorted file names so results compare as arrays.
 */
namespace Alvovio.GIR.MessageObjectProcessor.Tests
{
    using Alvovio.GIR.GIRObjects;
    using RPAM;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;

    public sealed class RecoveryPointFolderTests : IDisposable
    {
        /// <summary>
        /// Whole-second UTC times, because the header keeps only seconds; asserts compare against
        /// ToLocalTime since BackupTime is expected back in local time.
        /// </summary>
        private static readonly DateTime Older = new DateTime(2026, 10, 1, 8, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Newer = Older.AddDays(1);
        private static readonly DateTime Newest = Older.AddDays(2);
        private StandInImage images = new StandInImage();

        public void Dispose()
        {
            this.images.Dispose();
        }

        [Fact]
        public void GroupsImagesIntoRecoveryPointsNewestFirst()
        {
            // first, sameTime and sameJob should form one point: sameTime shares first's backup
            // time, and sameJob shares first's job GUID five minutes later. other and encrypted
            // each stand alone, which gives three points.
            Guid job = Guid.NewGuid();
            string first = this.images.Write("C_Drive001.v2i", null, @"C:\", Older, job);
            string sameTime = this.images.Write("D_Drive001.v2i", null, @"D:\", Older, Guid.NewGuid());
            string sameJob = this.images.Write("E_Drive001.v2i", null, @"E:\", Older.AddMinutes(5), job);
            string other = this.images.Write("C_Drive002.v2i", null, @"C:\", Newer, Guid.NewGuid());
            string encrypted = this.images.Write("C_Drive003.v2i", "folder-secret", @"C:\", Newest, Guid.NewGuid());

            RecoveryPointFolder folder = new RecoveryPointFolder();
            // The callback unlocks the image it is handed with VerifyPassword before returning the
            // same password, so the encrypted image still yields a point.
            RecoveryPointFolder.ErrorCode result = folder.Initialize(ImageInfos(first, sameTime, sameJob, other, encrypted), delegate(object image)
            {
                ((V2iFile)image).VerifyPassword("folder-secret");
                return "folder-secret";
            });

            Assert.Equal(RecoveryPointFolder.ErrorCode.Success, result);
            // Points come newest first: index 0 is Newest, index 1 is Newer, and the three images
            // of the Older group end up at index 2.
            Assert.Equal(3, folder.Count);
            Assert.Equal(Newest.ToLocalTime(), folder[0].BackupTime);
            Assert.Equal(Newer.ToLocalTime(), folder[1].BackupTime);
            Assert.Equal(3, folder[2].V2iFileList.Count);
            Assert.Equal(first, folder.GetRecoveryPointPath());
            // The mount list for the Older time holds first and sameTime but not sameJob, whose
            // backup time is five minutes later even though it sits in the same point.
            Assert.Equal(new string[] { first, sameTime }, Names(folder.GetMountList(Older.ToLocalTime())));

            // The callback never supplies this image's password, and returning an empty string
            // makes Initialize report Cancel instead of Success.
            string locked = this.images.Write("C_Drive004.v2i", "folder-never-given", @"C:\", Newest, Guid.NewGuid());
            Assert.Equal(RecoveryPointFolder.ErrorCode.Cancel, new RecoveryPointFolder().Initialize(ImageInfos(locked), delegate(object image) { return string.Empty; }));
        }

        [Fact]
        public void FindsTheImagesOfAnSv2iFile()
        {
            // Only the C_Drive base image and its _iNNN.iv2i incrementals are expected.
            // C_Drive_s01.v2i and F_Drive001.v2i are never listed, and the E_Drive .d2i/.id2i pair
            // appears only once dedupe is allowed.
            this.images.Write("C_Drive001.v2i", null, @"C:\", Older, Guid.NewGuid());
            this.images.Write("C_Drive001_i001.iv2i", null, @"C:\", Newer, Guid.NewGuid());
            this.images.Write("C_Drive_s01.v2i", null, @"C:\", Older, Guid.NewGuid());
            // This incremental is encrypted, and the callback passed to Initialize below returns
            // its password.
            this.images.Write("C_Drive002_i002.iv2i", "sv2i-secret", @"C:\", Newest, Guid.NewGuid());
            this.images.Write("E_Drive001.d2i", null, @"E:\", Older, Guid.NewGuid());
            this.images.Write("E_Drive001_i001.id2i", null, @"E:\", Newer, Guid.NewGuid());
            this.images.Write("F_Drive001.v2i", null, @"F:\", Older, Guid.NewGuid());
            // The sv2i names C_Drive001.v2i and E_Drive001.d2i as its volume images.
            Sv2iFile svi = WriteSv2i(this.images.Folder, "C_Drive001.v2i", "E_Drive001.d2i");

            RecoveryPointFolder folder = new RecoveryPointFolder();
            Assert.Equal(RecoveryPointFolder.ErrorCode.Success, folder.Initialize(svi, delegate(object image) { return "sv2i-secret"; }));
            // FileNames sorts ordinally, so this order does not depend on how the images were
            // grouped into points.
            Assert.Equal(new string[] { "C_Drive001.v2i", "C_Drive001_i001.iv2i", "C_Drive002_i002.iv2i" }, FileNames(folder));
            Assert.Equal(new string[] { Path.Combine(this.images.Folder, "C_Drive001.v2i") }, Names(folder.GetMountList(Older.ToLocalTime())));

            // AllowDedupe is static state shared by all tests, so the finally block resets it even
            // when an assert fails.
            RTCController.AllowDedupe = true;
            try
            {
                folder = new RecoveryPointFolder();
                // No callback is passed here, yet the encrypted incremental is still expected in
                // the list.
                folder.Initialize(svi, null);
                Assert.Equal(new string[] { "C_Drive001.v2i", "C_Drive001_i001.iv2i", "C_Drive002_i002.iv2i", "E_Drive001.d2i", "E_Drive001_i001.id2i" }, FileNames(folder));
            }
            finally
            {
                RTCController.AllowDedupe = false;
            }

            // A separate folder keeps this Recovery.sv2i and its locked image apart from the
            // earlier ones, since WriteSv2i always writes the same file name.
            using (StandInImage lockedImages = new StandInImage())
            {
                lockedImages.Write("C_Drive001.v2i", "sv2i-never-given", @"C:\", Older, Guid.NewGuid());
                Assert.Equal(RecoveryPointFolder.ErrorCode.Cancel, new RecoveryPointFolder().Initialize(WriteSv2i(lockedImages.Folder, "C_Drive001.v2i"), delegate(object image) { return string.Empty; }));
            }
        }

        [Fact]
        public void TheDefaultRecoveryPointIsTheOneSet()
        {
            RecoveryPointFolder folder = new RecoveryPointFolder();
            folder.Initialize(ImageInfos(this.images.Write("C_Drive001.v2i", null, @"C:\", Older, Guid.NewGuid()), this.images.Write("C_Drive002.v2i", null, @"C:\", Newer, Guid.NewGuid())), null);

            // Before any point has been selected, the default lookup is expected to throw.
            Assert.Throws<ArgumentOutOfRangeException>(delegate { folder.GetDefaultRecoveryPoint(); });

            // Selecting index 1 marks only that point, and the default returned afterwards is that
            // same instance.
            folder.SetDefaultRecoveryPoint(1);
            Assert.True(folder[1].IsSelected);
            Assert.False(folder[0].IsSelected);
            Assert.Same(folder[1], folder.GetDefaultRecoveryPoint());
        }

        /// <summary>
        /// Reads one image info per path through RecoveryPointAccessor, keeping the order of the
        /// paths.
        /// </summary>
        private static IV2iImageInfo[] ImageInfos(params string[] paths)
        {
            IV2iImageInfo[] infos = new IV2iImageInfo[paths.Length];

            for (int i = 0; i < paths.Length; i++)
            {
                infos[i] = RecoveryPointAccessor.GetImageInfo(paths[i]);
            }

            return infos;
        }

        /// <summary>
        /// Writes Recovery.sv2i into folder with one Volume element per image file, inserting names
        /// as given, and loads it as an Sv2iFile; for example, two names give an SDO element with
        /// two Volume children.
        /// </summary>
        private static Sv2iFile WriteSv2i(string folder, params string[] imageFiles)
        {
            string path = Path.Combine(folder, "Recovery.sv2i");
            string volumes = string.Empty;

            foreach (string imageFile in imageFiles)
            {
                volumes += "<Volume ImageFile=\"" + imageFile + "\"/>";
            }

            File.WriteAllText(path, "<SystemRecoveryPoint><SDO>" + volumes + "</SDO></SystemRecoveryPoint>");
            return new Sv2iFile(path);
        }

        /// <summary>
        /// Projects each V2iFile to its Name; the asserts compare these against the full paths
        /// returned by Write.
        /// </summary>
        private static string[] Names(List<V2iFile> files)
        {
            List<string> names = new List<string>();

            foreach (V2iFile file in files)
            {
                names.Add(file.Name);
            }

            return names.ToArray();
        }

        /// <summary>
        /// Flattens the files of every point to bare file names and sorts them with
        /// string.CompareOrdinal; since '.' sorts before '_', C_Drive001.v2i comes before
        /// C_Drive001_i001.iv2i.
        /// </summary>
        private static string[] FileNames(RecoveryPointFolder folder)
        {
            List<string> names = new List<string>();

            foreach (RecoveryPoint point in folder)
            {
                foreach (string name in Names(point.V2iFileList))
                {
                    names.Add(Path.GetFileName(name));
                }
            }

            names.Sort(string.CompareOrdinal);
            return names.ToArray();
        }
    }
}
