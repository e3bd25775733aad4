/*
 * The serial ports of this machine over System.IO.Ports. Listing takes SerialPort.GetPortNames()
 * and, on Windows, the USB device behind each name from the registry. Each port reads its
 * BaseStream on a thread of its own (Mono never raises SerialPort.DataReceived) and raises
 * DataReceived per chunk, ErrorOccurred on a read error and Closed once closed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SimNest.Core.Serial;

namespace SimNest.App.Windows
{
    public sealed class SystemSerialPortFactory : ISerialPortFactory
    {
        /// <summary>
        /// Runs synchronously, ignores the token and returns a completed task. Each port name picks
        /// up the registry details for that name, or a blank info when there are none, and its Name
        /// and Path are then set to the name.
        /// </summary>
        public Task<IReadOnlyList<SerialPortInfo>> ListAsync(CancellationToken cancellationToken)
        {
            var devices = UsbDevices();
            var list = new List<SerialPortInfo>();
            foreach (var name in SerialPort.GetPortNames())
            {
                // On a miss, TryGetValue leaves info null, and the next line replaces it with a
                // blank info.
                devices.TryGetValue(name, out var info);
                info = info ?? new SerialPortInfo();
                info.Name = name;
                info.Path = name;
                list.Add(info);
            }

            return Task.FromResult<IReadOnlyList<SerialPortInfo>>(list);
        }

        public ISerialPort Create(string name, int baudRate)
        {
            return new SystemSerialPort(name, baudRate);
        }

        /// <summary>
        /// HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_xxxx&amp;PID_xxxx\instance, whose Device
        /// Parameters name the port. Nothing is found where that key does not exist.
        /// </summary>
        private static Dictionary<string, SerialPortInfo> UsbDevices()
        {
            // The comparer ignores case, so a registry PortName of "com3" still matches "COM3"
            // from GetPortNames.
            var found = new Dictionary<string, SerialPortInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    // A missing USB key gives an empty array, so the loop is skipped and the
                    // dictionary stays empty.
                    foreach (var id in usb?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var device = usb.OpenSubKey(id))
                        {
                            foreach (var instance in device?.GetSubKeyNames() ?? new string[0])
                            {
                                using (var key = device.OpenSubKey(instance))
                                using (var parameters = key?.OpenSubKey("Device Parameters"))
                                {
                                    // Instances whose Device Parameters hold no string PortName
                                    // are skipped.
                                    if (!(parameters?.GetValue("PortName") is string port)) continue;
                                    // When two instances name the same port, the one enumerated
                                    // later overwrites the earlier entry.
                                    found[port] = new SerialPortInfo
                                    {
                                        FriendlyName = key.GetValue("FriendlyName") as string,
                                        Manufacturer = key.GetValue("Mfg") as string,
                                        VendorId = Part(id, "VID_"),
                                        ProductId = Part(id, "PID_"),
                                        SerialNumber = instance,
                                        PnpId = @"USB\" + id + @"\" + instance,
                                    };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No registry to read: the ports stay without USB identity.
            }

            return found;
        }

        private static string Part(string id, string prefix)
        {
            var at = id.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            // Takes up to four characters after the prefix. Example: "VID_1A86&PID_7523" with
            // "PID_" finds it at 9 and returns the four characters from 13, "7523". A shorter tail
            // gives fewer characters, and a missing prefix gives null.
            return at < 0 ? null : id.Substring(at + prefix.Length, Math.Min(4, id.Length - at - prefix.Length));
        }

        private sealed class SystemSerialPort : ISerialPort
        {
            private readonly SerialPort _port;
            private Thread _reader;
            private volatile bool _closing;

            public SystemSerialPort(string name, int baudRate)
            {
                // The 200 ms read timeout makes Read return regularly, so ReadLoop can check
                // _closing again. Writes give up after 5000 ms.
                _port = new SerialPort(name, baudRate) { ReadTimeout = 200, WriteTimeout = 5000 };
            }

            public event EventHandler<byte[]> DataReceived;
            public event EventHandler<Exception> ErrorOccurred;
            public event EventHandler Closed;

            public string Name => _port.PortName;

            public bool IsOpen => _port.IsOpen;

            public Task OpenAsync(CancellationToken cancellationToken)
            {
                // If Open throws, no reader thread is started.
                _port.Open();
                // A background thread does not keep the process alive on exit.
                _reader = new Thread(ReadLoop) { IsBackground = true, Name = "serial " + Name };
                _reader.Start();
                return Task.CompletedTask;
            }

            public Task CloseAsync(CancellationToken cancellationToken)
            {
                // A repeated call returns at once, so Dispose after an explicit close does not
                // raise Closed again.
                if (_closing) return Task.CompletedTask;
                _closing = true;
                // Closing makes a pending Read throw. Because _closing is already set, ReadLoop
                // returns without raising ErrorOccurred.
                if (_port.IsOpen) _port.Close();
                // Waits at most one second for the reader, then raises Closed whether or not the
                // thread has ended.
                _reader?.Join(1000);
                Closed?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            }

            public Task WriteAsync(byte[] data, CancellationToken cancellationToken)
            {
                // The write blocks the caller and ignores the token, and it can throw once the
                // 5000 ms write timeout passes.
                _port.BaseStream.Write(data, 0, data.Length);
                _port.BaseStream.Flush();
                return Task.CompletedTask;
            }

            public void Dispose()
            {
                // Closes first, so Closed still fires before the port object is disposed.
                CloseAsync(CancellationToken.None).GetAwaiter().GetResult();
                _port.Dispose();
            }

            private void ReadLoop()
            {
                // One buffer is reused for every read.
                var buffer = new byte[4096];
                while (!_closing)
                {
                    try
                    {
                        var count = _port.BaseStream.Read(buffer, 0, buffer.Length);
                        if (count <= 0) continue;
                        // The bytes are copied out, so handlers keep their own array while the
                        // next read refills the buffer.
                        var chunk = new byte[count];
                        Array.Copy(buffer, chunk, count);
                        // Handlers run on the reader thread, not the caller's.
                        DataReceived?.Invoke(this, chunk);
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception e)
                    {
                        // After one ErrorOccurred the reader thread ends. The event does not close
                        // the port.
                        if (_closing) return;
                        ErrorOccurred?.Invoke(this, e);
                        return;
                    }
                }
            }
        }
    }
}
