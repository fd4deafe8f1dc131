namespace Alvovio.GIR.GIRObjects
{
    using System.IO;

    /// <summary>
    /// Paths inside a mounted image.
    /// </summary>
    public static class SymbolicDirectory
    {
        /// <summary>
        /// true when a file or a folder stands at the path
        /// </summary>
        /// <param name="path">string</param>
        public static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }
    }
}
