/*
 * Lists the available serial ports and creates a port by name at a given baud rate.
 */
using System.Collections.Generic;

namespace SimNest.Core.Serial
{
    /// <summary>
    /// 串口枚举/创建的抽象。
    /// </summary>
    public interface ISerialPortFactory
    {
        Task<IReadOnlyList<SerialPortInfo>> ListAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The baud rate is fixed when the port is created; the interface has no way to change it
        /// on an existing port.
        /// </summary>
        ISerialPort Create(string name, int baudRate);
    }
}
