/*
 * Stand-in for a USB serial adapter, for running here: carries one bench device over a
 * pseudo-terminal linked as the device's path (/dev/ttyUSB101 …), so the program opens it as a
 * serial port (Mono needs stubs/ptyshim.so preloaded for that). The link sets the line raw and keeps
 * a slave descriptor open itself, so a close by the program does not hang the line up. One thread
 * reads the master into the device; another writes the device's answers, so a full line never
 * blocks the bench.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace SimNest.Stubs;

internal sealed class PtyLink : IDisposable
{
    private const int ReadWrite = 2;
    private const int NoCtty = 0x100;

    private readonly Device _device;
    private readonly int _master;
    private readonly int _slave;
    private readonly BlockingCollection<byte[]> _tx = new();

    public PtyLink(Device device)
    {
        _device = device;
        _master = posix_openpt(ReadWrite | NoCtty);
        var name = new byte[128];
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0 || ptsname_r(_master, name, name.Length) != 0)
        {
            throw new IOException("打不开伪终端 / cannot open a pty: " + Marshal.GetLastPInvokeErrorMessage());
        }

        SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        _slave = open(SlavePath, ReadWrite | NoCtty);
        var termios = new byte[256];
        if (_slave < 0 || tcgetattr(_slave, termios) != 0) throw new IOException("pty " + SlavePath + ": " + Marshal.GetLastPInvokeErrorMessage());
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        chmod(SlavePath, 0b110_110_110);

        // Only a link may be replaced (one left by an earlier run), never a real device.
        var existing = new FileInfo(device.Path);
        if (existing.LinkTarget != null) existing.Delete();
        else if (existing.Exists) throw new IOException(device.Path + " 已存在且不是链接 / exists and is not a link");
        File.CreateSymbolicLink(device.Path, SlavePath);

        device.Output += _tx.Add;
        new Thread(ReadLoop) { IsBackground = true, Name = "rx " + device.Com }.Start();
        new Thread(WriteLoop) { IsBackground = true, Name = "tx " + device.Com }.Start();
    }

    public string SlavePath { get; }

    public void Dispose()
    {
        var link = new FileInfo(_device.Path);
        if (link.LinkTarget == SlavePath) link.Delete();
    }

    private void ReadLoop()
    {
        var buffer = new byte[4096];
        while (true)
        {
            var count = read(_master, buffer, buffer.Length);
            if (count < 0 && Marshal.GetLastPInvokeError() == 4) continue; // EINTR
            if (count <= 0) return;
            _device.Receive(buffer.AsSpan(0, (int)count).ToArray());
        }
    }

    private void WriteLoop()
    {
        foreach (var chunk in _tx.GetConsumingEnumerable())
        {
            for (var done = 0; done < chunk.Length;)
            {
                var count = write(_master, chunk[done..], chunk.Length - done);
                if (count < 0 && Marshal.GetLastPInvokeError() != 4) return;
                if (count > 0) done += (int)count;
            }
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int unlockpt(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int ptsname_r(int fd, byte[] buffer, nint length);

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcsetattr(int fd, int action, byte[] termios);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buffer, nint count);
}
