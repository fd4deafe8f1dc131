namespace Alvovio.GIR.GIRObjects
{
    using System.Diagnostics;

    /// <summary>
    /// Writes debug information to the trace output.
    /// </summary>
    public static class DebugController
    {
        /// <summary>
        /// Writes one line to the trace output.
        /// </summary>
        /// <param name="information">string</param>
        public static void OutputDebugInfo(string information)
        {
            Trace.WriteLine(information);
        }
    }
}
