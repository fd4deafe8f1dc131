namespace Alvovio.GIR.GIRObjects
{
    using System;
    using System.Collections;

    /// <summary>
    /// Helpers for mounting images.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// The drive letters "C:" to "Z:" that are not logical drives.
        /// Throws OutOfDrivesException when none is free.
        /// </summary>
        public static ArrayList AvailableDrivesList
        {
            get
            {
                ArrayList logicalDrives = new ArrayList();
                ArrayList availableDrives = new ArrayList();

                foreach (string drive in Environment.GetLogicalDrives())
                {
                    logicalDrives.Add(drive.TrimEnd('\\').ToUpperInvariant());
                }

                for (char letter = 'C'; letter <= 'Z'; letter++)
                {
                    string drive = letter + ":";

                    if (!logicalDrives.Contains(drive))
                    {
                        availableDrives.Add(drive);
                    }
                }

                if (availableDrives.Count == 0)
                {
                    throw new OutOfDrivesException();
                }

                return availableDrives;
            }
        }
    }
}
