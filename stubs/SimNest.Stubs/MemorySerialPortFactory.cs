/*
 * Stand-in for the machine's serial ports, for the tests: an in-memory ISerialPortFactory over the
 * bench's devices. Listing names each device by its pty path (/dev/ttyUSB101 …), and a port is
 * created by that path or by its COM name; an unknown name fails at open, as a missing port does.
 * Bytes written go straight to the device, and its answers are raised as DataReceived, in order,
 * on a task of the port's own, as a serial driver's read thread would raise them.
 */
using System.Threading.Channels;
using SimNest.Core.Serial;

namespace SimNest.Stubs;

internal sealed class MemorySerialPortFactory : ISerialPortFactory
{
    private readonly DeviceBench _bench;

    public MemorySerialPortFactory(DeviceBench bench)
    {
        _bench = bench;
    }

    public Task<IReadOnlyList<SerialPortInfo>> ListAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<SerialPortInfo>>(_bench.Devices.Select(d => new SerialPortInfo { Name = d.Path, Path = d.Path }).ToList());

    public ISerialPort Create(string name, int baudRate) => new MemorySerialPort(name, _bench.Find(name));

    private sealed class MemorySerialPort : ISerialPort
    {
        private readonly Device? _device;
        private Channel<byte[]>? _rx;

        public MemorySerialPort(string name, Device? device)
        {
            Name = name;
            _device = device;
        }

        public event EventHandler<byte[]>? DataReceived;
        /// <summary>Memory does not fail while receiving, so this is never raised.</summary>
        public event EventHandler<Exception>? ErrorOccurred { add { } remove { } }
        public event EventHandler? Closed;

        public string Name { get; }

        public bool IsOpen => _rx != null;

        public Task OpenAsync(CancellationToken cancellationToken)
        {
            if (_device == null) throw new IOException("没有这个串口 / no such port: " + Name);
            var rx = _rx = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
            _device.Output += Enqueue;
            _ = Task.Run(async () =>
            {
                await foreach (var chunk in rx.Reader.ReadAllAsync().ConfigureAwait(false)) DataReceived?.Invoke(this, chunk);
            });
            return Task.CompletedTask;
        }

        public Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            if (_rx == null) throw new InvalidOperationException("串口没有打开 / port not open: " + Name);
            _device!.Receive(data);
            return Task.CompletedTask;
        }

        public Task CloseAsync(CancellationToken cancellationToken)
        {
            var rx = _rx;
            if (rx == null) return Task.CompletedTask;
            _rx = null;
            _device!.Output -= Enqueue;
            rx.Writer.TryComplete();
            Closed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public void Dispose() => CloseAsync(CancellationToken.None);

        private void Enqueue(byte[] chunk) => _rx?.Writer.TryWrite(chunk);
    }
}
