namespace Alvovio.GIR.MessageObjectProcessor
{
    /// <summary>
    /// Reports the end of a launch attempt from RunProgram.
    /// </summary>
    public delegate void ConnectTheadCompleteDelegate(ThreadStartResult result);
}
