// Stand-in for the laser drive hardware, for runs and tests on machines without the drive.
// It serves the drive's frame protocol on a pseudo-terminal and runs a command in a private mount
// namespace where that terminal is /dev/ttyS0, the only serial port there; the machine's real
// ports are never opened. Needs root with util-linux's unshare and mount.
// Usage: LaserDrive [name=v1,v2,...]... COMMAND [ARGS...]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

static class LaserDrive
{
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);

    const int O_RDWR = 0x2, O_NOCTTY = 0x100;
    const string Namespace = "mount -t tmpfs none /sys/class/tty && mkdir -p /sys/class/tty/ttyS0/device/of_node"
        + " && mount --bind \"$0\" /dev/ttyS0 && exec \"$@\"";

    // Readings: channel maxima in amps, laser temperatures in degrees C, PD values, PD state bytes
    // and the over and lower temperature flags of lasers 1..4.
    static readonly Dictionary<string, double[]> Readings = new Dictionary<string, double[]>
    {
        ["max"] = new double[] { 5, 3, 4 },
        ["temp"] = new double[] { 25.5, 26.25, 27, 28.75 },
        ["pd"] = new double[] { 100, 200, 300, 400 },
        ["pdstate"] = new double[] { 0, 32, 64, 16 },
        ["over"] = new double[] { 0, 1, 0, 0 },
        ["lower"] = new double[] { 0, 0, 1, 0 },
    };
    static int Mask, Total;
    static readonly int[] SetPoint = new int[3];

    static int Main(string[] args)
    {
        int k = 0;
        for (; k < args.Length && args[k].Contains('='); k++)
        {
            string[] pair = args[k].Split('=');
            Readings[pair[0]] = pair[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }
        if (k == args.Length)
        {
            Console.Error.WriteLine("usage: LaserDrive [name=v1,v2,...]... COMMAND [ARGS...]");
            return 2;
        }
        int master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        }
        string slave = Marshal.PtrToStringAnsi(ptsname(master));
        // Held for the whole run, so the line stays up while the library closes and reopens it.
        using var line = File.OpenHandle(slave, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        var port = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 0);
        new Thread(() => Serve(port)) { IsBackground = true }.Start();

        var start = new ProcessStartInfo("unshare");
        foreach (string arg in new[] { "--mount", "sh", "-c", Namespace, slave }.Concat(args.Skip(k)))
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["LASER_DRIVE_PID"] = Environment.ProcessId.ToString();
        using Process child = Process.Start(start);
        child.WaitForExit();
        return child.ExitCode;
    }

    // Frame: 0x50, 0x00, 0x00, type, n, n payload bytes, sum and xor of bytes 1..n+4, CR, LF.
    static void Serve(Stream port)
    {
        var received = new List<byte>();
        var chunk = new byte[4096];
        int count;
        while ((count = port.Read(chunk, 0, chunk.Length)) > 0)
        {
            received.AddRange(chunk.Take(count));
            while (received.Count >= 5)
            {
                if (received[0] != 0x50) { received.RemoveAt(0); continue; }
                int length = received[4] + 9;
                if (received.Count < length) { break; }
                byte[] frame = received.GetRange(0, length).ToArray();
                received.RemoveRange(0, length);
                byte xor = frame[length - 3];
                if (Seal(frame)[length - 3] != xor) { continue; }
                byte[] reply = Answer(frame);
                if (reply != null) { port.Write(reply, 0, reply.Length); }
            }
        }
    }

    static byte[] Answer(byte[] frame)
    {
        switch (frame[3])
        {
            case 0x04:
                {
                    byte[] status = Frame(0x44, 64);
                    status[9] = (byte)Mask;
                    for (int k = 0; k < 3; k++) { Put(status, 12 + 7 * k, (Mask >> k & 1) != 0 ? SetPoint[k] : 0); }
                    for (int k = 0; k < 4; k++)
                    {
                        Put(status, 33 + 2 * k, Readings["pd"][k]);
                        status[41 + k] = (byte)Readings["pdstate"][k];
                        if (Readings["lower"][k] != 0) { status[45] |= (byte)(1 << k); }
                        if (Readings["over"][k] != 0) { status[46] |= (byte)(1 << k); }
                        Put(status, 47 + 2 * k, Readings["temp"][k] * 100);
                    }
                    return Seal(status);
                }
            case 0x01:
                {
                    byte[] maximum = Frame(0x41, 45);
                    for (int k = 0; k < 3; k++) { Put(maximum, 6 + 15 * k, Readings["max"][k] * 100); }
                    return Seal(maximum);
                }
            case 0x30:
                if ((frame[5] & 7) != Mask) { Mask = frame[5] & 7; Spread(); }
                return Seal(Frame(0x40, 0));
            case 0x81:
                SetPoint[frame[5]] = frame[6] * 256 + frame[7];
                return Seal(Frame(0x40, 0));
            case 0xA1:
                if (frame[5] * 256 + frame[6] != Total) { Total = frame[5] * 256 + frame[6]; Spread(); }
                return Seal(Frame(0x40, 0));
            default:
                return null;
        }
    }

    // The total goes to the enabled channels in the order 1, 2, 3, each up to its maximum.
    static void Spread()
    {
        int left = Total;
        for (int k = 0; k < 3; k++)
        {
            SetPoint[k] = (Mask >> k & 1) == 0 ? 0 : Math.Min(left, (int)Math.Round(Readings["max"][k] * 100));
            left -= SetPoint[k];
        }
    }

    static byte[] Frame(byte type, int n)
    {
        var frame = new byte[n + 9];
        frame[0] = 0x50; frame[3] = type; frame[4] = (byte)n;
        return frame;
    }

    static byte[] Seal(byte[] frame)
    {
        int n = frame[4];
        frame[n + 5] = 0; frame[n + 6] = 0;
        for (int i = 1; i < n + 5; i++) { frame[n + 5] += frame[i]; frame[n + 6] ^= frame[i]; }
        frame[n + 7] = 0x0D; frame[n + 8] = 0x0A;
        return frame;
    }

    static void Put(byte[] frame, int at, double value)
    {
        int v = (int)Math.Round(value);
        frame[at] = (byte)(v >> 8); frame[at + 1] = (byte)v;
    }
}
