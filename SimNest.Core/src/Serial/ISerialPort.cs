/*
 * A byte-level serial port abstraction. It opens, writes bytes and closes, while incoming data,
 * errors and closure arrive as events instead of from read calls.
 */
namespace SimNest.Core.Serial
{
    /// <summary>
    /// 串口抽象,上层(At/、Pdu/、Providers/)都只认这个接口。
    /// </summary>
    public interface ISerialPort : IDisposable
    {
        /// <summary>收到的一段原始字节。调用方在回调里不允许阻塞,重活自己挪走。</summary>
        event EventHandler<byte[]> DataReceived;
        /// <summary>
        /// With no read method, failures while receiving can only reach callers through this event.
        /// </summary>
        event EventHandler<Exception> ErrorOccurred;
        event EventHandler Closed;

        string Name { get; }

        bool IsOpen { get; }

        /// <summary>
        /// 打开串口。
        /// </summary>
        Task OpenAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 关闭串口。
        /// </summary>
        Task CloseAsync(CancellationToken cancellationToken);

        Task WriteAsync(byte[] data, CancellationToken cancellationToken);
    }
}
