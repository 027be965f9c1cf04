/*
 * Turns samples of a cumulative download counter into a quiet decision: a sample is quiet when UDP
 * is not flagged and the rate since the previous sample stays under IdleKbps, and only IdleSec of
 * unbroken quiet returns true.
 */
namespace BraroLin
{
    /// 后台台账（Android IdleTracker 同构）：系统自己在收的流量（Windows 更新、
    /// 端点检测）只要看不见人，就不应该叫用户的设备着急。
    internal sealed class AutoIdleTracker
    {
        private long lastDown = -1;
        private long quietSinceMs;
        private long lastMs;

        /// 返回"这一拍之后该不该算静默满了"。
        internal bool Sample(long down, bool udp, long now, AutoParams p)
        {
            bool quiet = !udp; // UDP 连接秒级来去，看不真：按前台算
            if (lastDown >= 0 && down >= lastDown && now > lastMs)
            {
                // E.g. 250000 bytes over 2000 ms is 2000000 bits / 1000 / 2 s = 1000 kbps.
                var kbps = (down - lastDown) * 8.0 / 1000.0 / ((now - lastMs) / 1000.0);
                if (kbps >= p.IdleKbps) quiet = false;
            }
            lastDown = down;
            lastMs = now;
            if (!quiet)
            {
                quietSinceMs = 0;
                return false;
            }
            if (quietSinceMs == 0) quietSinceMs = now;
            return now - quietSinceMs >= p.IdleSec * 1000L;
        }
    }
}
