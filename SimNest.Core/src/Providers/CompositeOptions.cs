using System.Collections.Generic;

namespace SimNest.Core.Providers
{
    /// <summary>
    /// Composite provider 的附加选项(端口映射、号码来源、等待在线)。
    ///
    /// Extra options for the composite provider: port remapping, number source, readiness wait.
    /// </summary>
    public sealed class CompositeOptions
    {
        /// <summary>
        /// 端口重映射: 端口名 → 通道号
        /// Port remap: port name → channel.
        /// </summary>
        public IReadOnlyDictionary<string, int>? ChannelMap { get; set; }

        /// <summary>
        /// 手机号来源文件路径
        /// File backing the phone-number source.
        /// </summary>
        public string? NumbersPath { get; set; }

        /// <summary>
        /// 等待端口在线的超时(ms),默认 120000 ms。
        /// Timeout (ms) for a port to come online; default 120000 ms.
        /// </summary>
        public int ReadyTimeoutMs { get; set; } = 120000;

        /// <summary>
        /// 等待端口在线的轮询间隔(ms),默认 2000 ms。
        /// Poll interval (ms) while waiting for a port to come online; default 2000 ms.
        /// </summary>
        public int ReadyPollMs { get; set; } = 2000;
    }
}
