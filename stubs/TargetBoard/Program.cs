// Stand-in for the target board's boot loaders, not the board's firmware: a plain model of the
// native serial boot loader and of the replacement loader that connect installs, served on a
// pseudo-terminal so that s32v_serialboot can run here without a board. Baud rates are not modelled.
// Start: TargetBoard PORT MEMDIR [N]; the first N write frames are refused as if the line had
// corrupted them.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TargetBoard
{
  class Program
  {
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);

    static FileStream line;
    static string memdir;
    static uint runStart, runEnd;
    static bool hasRun;

    static void Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.WriteLine("usage: TargetBoard PORT MEMDIR [N]");
        return;
      }
      int refuse = args.Length > 2 ? int.Parse(args[2]) : 0;
      int master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
      if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
      string slave = Marshal.PtrToStringAnsi(ptsname(master));
      // Kept open so that the master's reads don't fail each time the tool closes the port.
      using FileStream keep = new FileStream(slave, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
      line = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 0);
      File.Delete(args[0]);
      File.CreateSymbolicLink(args[0], slave);
      memdir = Directory.CreateDirectory(args[1]).FullName;
      Console.WriteLine("board ready on {0} ({1}), native boot loader", args[0], slave);

      // Native loader: echoes every byte until the serial boot marker, then takes the address and
      // the length (big-endian, top bit of the length set) and that many data bytes, all echoed.
      ulong marker = 0;
      while (marker != 0xFEEDFACECAFEBEEF)
        marker = (marker << 8) | echo();
      uint address = (uint)echo() << 24 | (uint)echo() << 16 | (uint)echo() << 8 | echo();
      uint length = ((uint)echo() << 24 | (uint)echo() << 16 | (uint)echo() << 8 | echo()) & 0x7FFFFFFF;
      byte[] data = new byte[length];
      for (int i = 0; i < data.Length; i++)
        data[i] = echo();
      store(address, data);
      Console.WriteLine("native loader: {0} bytes at 0x{1:X8}, now running the replacement loader", length, address);

      // Replacement loader: 0x77 is answered 0xCC; write (0x00) and run (0x01) frames are
      // little-endian and answered 0x00 when their checksum holds, else 0xFF.
      while (true)
      {
        switch (next())
        {
          case 0x77:
            send(0xCC);
            break;
          case 0x00:
            address = le32();
            length = le32();
            data = new byte[length];
            for (int i = 0; i < data.Length; i++)
              data[i] = next();
            int sum = words(words(0, address), length);
            for (int i = 0; i < data.Length; i += 2)
              sum = add(sum, data[i] | (i + 1 < data.Length ? data[i + 1] << 8 : 0));
            if (checksumHolds(sum) && refuse-- <= 0)
            {
              store(address, data);
              Console.WriteLine("write: {0} bytes at 0x{1:X8}", length, address);
              send(0x00);
            }
            else
            {
              Console.WriteLine("write: {0} bytes at 0x{1:X8} refused", length, address);
              send(0xFF);
            }
            break;
          case 0x01:
            address = le32();
            int core = next() | next() << 8;
            if (checksumHolds(add(words(0, address), core)))
            {
              Console.WriteLine("run: {0} at 0x{1:X8}", core == 1 ? "A53" : "M4", address);
              send(0x00);
            }
            else
              send(0xFF);
            break;
        }
      }
    }

    static byte next()
    {
      int b = line.ReadByte();
      if (b < 0)
        throw new EndOfStreamException("the pseudo-terminal closed");
      return (byte)b;
    }

    static void send(byte b)
    {
      line.WriteByte(b);
      line.Flush();
    }

    static byte echo()
    {
      byte b = next();
      send(b);
      return b;
    }

    static uint le32()
    {
      return next() | (uint)next() << 8 | (uint)next() << 16 | (uint)next() << 24;
    }

    // Ones'-complement sum: a carry out of 16 bits is added back in.
    static int add(int sum, int word)
    {
      sum += word;
      return (sum & 0xFFFF) + (sum >> 16);
    }

    static int words(int sum, uint value)
    {
      return add(add(sum, (int)(value & 0xFFFF)), (int)(value >> 16));
    }

    // The frame ends with the ones' complement of the sum, low byte first.
    static bool checksumHolds(int sum)
    {
      return (next() | next() << 8) == (~sum & 0xFFFF);
    }

    // Memory is kept as one file per contiguous run, named by the address where the run began.
    static void store(uint address, byte[] data)
    {
      bool append = hasRun && address == runEnd;
      if (!append)
        runStart = address;
      using (FileStream f = new FileStream(Path.Combine(memdir, runStart.ToString("X8") + ".bin"), append ? FileMode.Append : FileMode.Create))
        f.Write(data, 0, data.Length);
      runEnd = address + (uint)data.Length;
      hasRun = true;
    }
  }
}
