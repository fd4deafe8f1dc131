/*
 * Opens either one .sv2i recovery point index or the image files named on the command line, builds
 * a RecoveryPointFolder from them, and prints each recovery point's backup time, computer name and
 * file names. The files of the recovery point at index 0 are then mounted one by one, their paths
 * printed, and dismounted. The Exchange engine is started last. AskPassword is handed to the
 * folder so that locked images can be opened from the console.
 */
namespace Alvovio.GIR.MessageObjectProcessor.Example
{
    using Alvovio.GIR.GIRObjects;
    using RPAM;
    using System;
    using System.IO;

    /// <summary>
    /// Browses the recovery points of the image files or the one .sv2i file on the command line,
    /// mounts the files of the newest and starts the engine.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                RecoveryPointFolder folder = new RecoveryPointFolder();
                PasswordCallBackDelegate passwordCallback = new PasswordCallBackDelegate(Program.AskPassword);
                RecoveryPointFolder.ErrorCode result;

                // The extension test is ordinal and case-sensitive, so "a.sv2i" takes this branch,
                // while "A.SV2I" or two .sv2i paths fall to the image list below.
                if (args.Length == 1 && Path.GetExtension(args[0]) == ".sv2i")
                {
                    result = folder.Initialize(new Sv2iFile(args[0]), passwordCallback);
                }
                else
                {
                    IV2iImageInfo[] images = new IV2iImageInfo[args.Length];

                    for (int i = 0; i < args.Length; i++)
                    {
                        // This overload takes no password callback, so a locked image's protected
                        // headers stay blank here.
                        images[i] = RecoveryPointAccessor.GetImageInfo(args[i]);
                    }

                    result = folder.Initialize(images, passwordCallback);
                }

                Console.WriteLine("Browsing: " + result);

                foreach (RecoveryPoint recoveryPoint in folder)
                {
                    Console.WriteLine("{0}  {1}", recoveryPoint.BackupTime, recoveryPoint.ComputerName);

                    foreach (V2iFile v2iFile in recoveryPoint.V2iFileList)
                    {
                        Console.WriteLine("    " + v2iFile.Name);
                    }
                }

                // SetDefaultRecoveryPoint(0) needs a recovery point to exist, so an empty folder
                // skips mounting and goes straight to starting the engine.
                if (folder.Count > 0)
                {
                    folder.SetDefaultRecoveryPoint(0);

                    foreach (V2iFile v2iFile in folder.GetDefaultRecoveryPoint().V2iFileList)
                    {
                        Console.WriteLine("Mounting " + v2iFile.Name + ": " + v2iFile.Mount());
                        Console.WriteLine("    volume label: " + v2iFile.VolumeLabel);
                        Console.WriteLine("    mounted path: " + v2iFile.MountedPath);
                        Console.WriteLine("    Exchange information: " + v2iFile.GetExchangeInfoFilePath());
                        Console.WriteLine("    SharePoint information: " + v2iFile.GetSharePointFilePath());
                        v2iFile.Dismount();
                    }
                }

                Console.WriteLine("Starting the engine: " + ExchangeEngine.Instance.StartEngine());
                return 0;
            }
            catch (Exception exception)
            {
                // Any exception from reading, mounting or starting ends the run with exit code 1.
                // Exit code 0 only means every step returned, whatever result codes were printed.
                Console.WriteLine("Error: " + exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Reads a password from the console; a V2iFile's password is asked again until it is
        /// verified or the answer is empty.
        /// </summary>
        private static string AskPassword(object image)
        {
            V2iFile v2iFile = image as V2iFile;
            // A V2iFile is named by its Name. Any other argument is cast to IV2iImageInfo and
            // named by its file path.
            string name = (v2iFile != null) ? v2iFile.Name : ((IV2iImageInfo)image).FilePath;

            while (true)
            {
                Console.Write("Password for " + name + " (empty to cancel): ");
                string password = Console.ReadLine();

                // Only a V2iFile's answer is verified here, and an image info's answer is returned
                // unchecked. An empty answer, or null once console input has ended, returns at
                // once and cancels.
                if (v2iFile == null || string.IsNullOrEmpty(password) || v2iFile.VerifyPassword(password))
                {
                    return password;
                }

                Console.WriteLine("The password is wrong.");
            }
        }
    }
}
