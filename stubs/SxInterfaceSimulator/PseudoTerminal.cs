// Stand-in for the SX interface hardware: the Linux pseudo-terminal whose slave side the program
// under test opens as its COM port, while the simulator answers on the master side.
using System.Runtime.InteropServices;
using System.Text;

namespace SxKonfigTool.Stubs;

public sealed class PseudoTerminal : IDisposable
{
    private const int ReadWrite = 2;
    private const int NoControllingTerminal = 0x100;
    private const short PollIn = 1;
    private readonly int _master;
    private readonly int _slave;

    public PseudoTerminal()
    {
        _master = Check(posix_openpt(ReadWrite | NoControllingTerminal));
        Check(grantpt(_master));
        Check(unlockpt(_master));
        var name = new byte[128];
        if (ptsname_r(_master, name, name.Length) != 0) throw new IOException("ptsname_r failed.");
        SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        // Holding the slave open keeps the master readable while the program under test closes
        // and reopens its port.
        _slave = Check(open(SlavePath, ReadWrite | NoControllingTerminal));
    }

    /// <summary>The device path to open as COM port, e.g. /dev/pts/3.</summary>
    public string SlavePath { get; }

    /// <summary>Waits up to timeoutMilliseconds for bytes; returns 0 when none came.</summary>
    public int Read(byte[] buffer, int timeoutMilliseconds)
    {
        var descriptor = new PollDescriptor { Descriptor = _master, Events = PollIn };
        if (poll(ref descriptor, 1, timeoutMilliseconds) <= 0 || (descriptor.ReturnedEvents & PollIn) == 0) return 0;
        return (int)Math.Max(0, read(_master, buffer, buffer.Length));
    }

    public void Write(byte[] data)
    {
        for (var offset = 0; offset < data.Length;)
        {
            var written = write(_master, data[offset..], data.Length - offset);
            if (written < 0) throw new IOException($"write failed: {Marshal.GetLastPInvokeError()}");
            offset += (int)written;
        }
    }

    public void Dispose()
    {
        close(_slave);
        close(_master);
    }

    private static int Check(int result) =>
        result >= 0 ? result : throw new IOException($"Pseudo-terminal call failed: {Marshal.GetLastPInvokeError()}");

    [StructLayout(LayoutKind.Sequential)]
    private struct PollDescriptor
    {
        public int Descriptor;
        public short Events;
        public short ReturnedEvents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int descriptor);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int descriptor);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int descriptor, byte[] buffer, nint length);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollDescriptor descriptors, nuint count, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int descriptor, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int descriptor, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int close(int descriptor);
}
