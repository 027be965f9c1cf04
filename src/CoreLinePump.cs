using System;
using System.Collections.Generic;
using System.Threading;

namespace BraroLin
{
    /// <summary>
    /// Carries the core's output lines to the log writer on one background thread, so the
    /// process's output readers never wait on the disk. While more than the limit of lines is
    /// queued, lines the filter marks as connection detail are dropped and counted; every other
    /// line is still kept, and the next line written after a drop says how many were lost.
    /// </summary>
    internal sealed class CoreLinePump
    {
        private readonly Action<string> writer;
        private readonly Func<string, bool> isDetail;
        private readonly int limit;
        private readonly Queue<string> queue = new Queue<string>();
        private Thread worker;
        private int dropped;

        internal CoreLinePump(Action<string> writer, Func<string, bool> isDetail, int limit)
        {
            this.writer = writer;
            this.isDetail = isDetail;
            this.limit = Math.Max(1, limit);
        }

        internal void Add(string line)
        {
            if (line == null) return;
            lock (queue)
            {
                if (queue.Count >= limit && isDetail != null && isDetail(line))
                {
                    dropped++;
                    return;
                }
                queue.Enqueue(line);
                // The worker is started with the first line and lives as long as the process:
                // the pump is made once and serves every core start.
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "core log pump" };
                    worker.Start();
                }
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                string line;
                int lost;
                lock (queue)
                {
                    while (queue.Count == 0) Monitor.Wait(queue);
                    line = queue.Dequeue();
                    lost = dropped;
                    dropped = 0;
                }
                if (lost > 0) Write("[log] " + lost + " connection line(s) dropped: the log could not keep up");
                Write(line);
            }
        }

        private void Write(string line)
        {
            // A failing writer (a log file closed by a stop) loses the line, never the pump.
            try { writer(line); }
            catch { }
        }
    }
}
