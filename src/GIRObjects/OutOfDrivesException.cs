namespace Alvovio.GIR.GIRObjects
{
    using System;

    /// <summary>
    /// Thrown when no drive letter is free to mount an image.
    /// </summary>
    public class OutOfDrivesException : Exception
    {
        public OutOfDrivesException() : base("No drive letter is free.")
        {
        }
    }
}
