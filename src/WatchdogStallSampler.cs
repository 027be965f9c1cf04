namespace BraroLin
{
    /// <summary>
    /// Compares the core's traffic totals between two samples taken 10 s apart. A sample is a
    /// stall when connections are open and more was sent since the previous sample but nothing
    /// was received; idle connections that send nothing do not count. The first sample, and one
    /// whose totals went down (a restarted core), only set the baseline.
    /// </summary>
    internal sealed class WatchdogStallSampler
    {
        private long lastDown = -1;
        private long lastUp = -1;

        internal void Reset()
        {
            lastDown = -1;
            lastUp = -1;
        }

        internal bool Sample(long down, long up, bool hasConnections)
        {
            bool baseline = lastDown < 0 || down < lastDown || up < lastUp;
            bool stalled = !baseline && hasConnections && down == lastDown && up > lastUp;
            lastDown = down;
            lastUp = up;
            return stalled;
        }
    }
}
