namespace SimNest.Core.Providers.SerialAt
{
    /// <summary>端口状态机的状态。</summary>
    public enum PortState
    {
        /// <summary>打开串口前的空白态。</summary>
        Init,
        /// <summary>正在打开串口并做自动波特率试探。</summary>
        Probing,
        /// <summary>打开成功,但 CPIN 是 READY 之外的状态(PIN/PUK/缺位)。</summary>
        NoSim,
        /// <summary>SIM 就绪,等网络注册。</summary>
        Registering,
        /// <summary>注册成功、信号读到,可以收发。</summary>
        Ready,
        /// <summary>SIM 就绪,但信号读不到或 0/99 —— 卡在机器上没信号。</summary>
        NoSignal,
        /// <summary>打开失败 / 探测不到模块 / IO 错误。</summary>
        Error,
        /// <summary>被配置禁用。</summary>
        Disabled,
        /// <summary>端口被关闭后的终态 —— 与打开失败的 <see cref="Error"/> 分开记录,
        /// 否则关掉一个口反而报成设备故障。</summary>
        Closed,
    }
}
