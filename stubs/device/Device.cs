// Stand-in for the radio receiver or transmitter, which these machines lack. It opens a
// pseudo-terminal, links its port at /dev/ttyUSB0 and plays the device's side of the serial
// protocol that src/Form1.cs speaks. Usage: Device ID OUTFILE [--normal] [--garble] [--silent]
//   ID        the model ID that the bootloader answers the handshake with, e.g. 52
//   OUTFILE   where the reboot command writes the firmware that was received
//   --normal  start in the normal firmware: only the line "$BOOT" is answered, with "BOOT",
//             and the bootloader takes over from then on
//   --garble  garble the first packet received once, as line noise would, so it is rejected
//   --silent  answer the first handshake, the search's, at once, and the next one, the
//             upload's, only after 30 s of silence
// It stops, and removes the link, when its standard input closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

static class Device
{
    const string Link = "/dev/ttyUSB0";
    const int O_RDWR = 2, O_NOCTTY = 0x100;

    [DllImport("libc.so.6")] static extern int posix_openpt(int flags);
    [DllImport("libc.so.6")] static extern int grantpt(int fd);
    [DllImport("libc.so.6")] static extern int unlockpt(int fd);
    [DllImport("libc.so.6")] static extern IntPtr ptsname(int fd);
    [DllImport("libc.so.6")] static extern int open(string path, int flags);
    [DllImport("libc.so.6")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc.so.6")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc.so.6")] static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc.so.6")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc.so.6")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

    static int master;
    static readonly byte[] received = new byte[256];
    static int receivedCount, receivedPos;

    static void Main(string[] args)
    {
        byte id = byte.Parse(args[0]);
        string outFile = args[1];
        bool normal = args.Contains("--normal");
        bool garble = args.Contains("--garble");
        bool silent = args.Contains("--silent"), shaken = false;

        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("no pseudo-terminal");
        string port = Marshal.PtrToStringAnsi(ptsname(master));
        // The stand-in keeps the port open itself, so the line stays up while the program closes
        // and reopens it; both directions carry raw bytes.
        int slave = open(port, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        File.CreateSymbolicLink(Link, port);
        new Thread(() => { Console.In.ReadToEnd(); File.Delete(Link); Environment.Exit(0); }) { IsBackground = true }.Start();

        var line = new StringBuilder();
        while (normal)
        {
            byte b = Next();
            if (b != '\n') { line.Append((char)b); continue; }
            if (line.ToString().EndsWith("$BOOT")) { Reply(Encoding.ASCII.GetBytes("BOOT")); normal = false; }
            line.Clear();
        }

        var firmware = new List<byte>();
        int size = 0;
        byte code = Next();
        while (true)
        {
            // A command is a code followed by its complement; anything else is skipped.
            byte check = Next();
            if (check != (byte)(code ^ 0xFF)) { code = check; continue; }
            switch (code)
            {
                case 0x90:
                    if (silent && shaken) { Thread.Sleep(30000); silent = false; }
                    shaken = true;
                    Reply(0x90, 0x6F, id);
                    break;
                case 0x10:
                    byte[] frame = Next(5);
                    if ((frame[0] ^ frame[1] ^ frame[2] ^ frame[3]) == frame[4])
                    {
                        size = frame[0] | frame[1] << 8 | frame[2] << 16 | frame[3] << 24;
                        firmware.Clear();
                        Reply(0x91, 0x6E);
                    }
                    else Reply(0x22, 0xDD);
                    break;
                case 0x12:
                    byte[] packet = Next(17);
                    if (garble) { packet[0] ^= 0x01; garble = false; }
                    byte sum = 0xFF;
                    for (int i = 0; i < 16; i++) sum ^= packet[i];
                    if (sum == packet[16])
                    {
                        firmware.AddRange(packet.Take(16));
                        Reply(0x21, 0xDE);
                    }
                    else Reply(0x22, 0xDD);
                    break;
                case 0x82:
                    File.WriteAllBytes(outFile, firmware.Take(size).ToArray());
                    Reply(0x91, 0x6E);
                    break;
                default:
                    code = check;
                    continue;
            }
            code = Next();
        }
    }

    static byte Next()
    {
        while (receivedPos == receivedCount)
        {
            receivedCount = Math.Max(0, (int)read(master, received, (IntPtr)received.Length));
            receivedPos = 0;
        }
        return received[receivedPos++];
    }

    static byte[] Next(int count)
    {
        var bytes = new byte[count];
        for (int i = 0; i < count; i++) bytes[i] = Next();
        return bytes;
    }

    // Each reply goes out in one write, as the program reads a reply once its first byte is there.
    static void Reply(params byte[] bytes)
    {
        write(master, bytes, (IntPtr)bytes.Length);
    }
}
