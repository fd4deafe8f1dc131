namespace Alvovio.GIR.GIRObjects
{
    /// <summary>
    /// Run-time settings that the caller sets.
    /// </summary>
    public static class RTCController
    {
        //********************************************************************
        //True if deduplicated images (.d2i, .id2i) may be browsed.
        private static bool allowDedupe = false;

        /// <summary>
        /// true if deduplicated images may be browsed; false until set
        /// </summary>
        public static bool AllowDedupe
        {
            get
            {
                return RTCController.allowDedupe;
            }
            set
            {
                RTCController.allowDedupe = value;
            }
        }
    }
}
