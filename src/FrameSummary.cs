namespace Overdrive
{
    /// <summary>
    /// Frame times of a run of frames (FrameStats.Summarize). A capture also fills the garbage
    /// collections, heap, exceptions and bullets seen while it ran. A struct, so a missing
    /// FrameStats gives zeros instead of a null.
    /// </summary>
    internal struct FrameSummary
    {
        internal int Frames;
        internal double Seconds;
        internal double AvgMs;
        internal double AvgFps;
        internal double Low1Fps;
        internal double Low01Fps;
        internal double P50Ms;
        internal double P95Ms;
        internal double P99Ms;
        internal double P999Ms;
        internal float MaxMs;
        internal int Over6Ms;
        internal int Over16Ms;
        internal int Over33Ms;
        internal int GcCollections;
        internal long HeapStartBytes;
        internal long HeapEndBytes;
        internal int Exceptions;
        internal int PeakBullets;
        internal double AvgBullets;
    }
}
