/*
 * Command-line host tool that drives a target's serial boot protocol over one shared SerialPort.
 * Main picks a command from the arguments. connect streams a file to the native bootloader,
 * checking the echo of every byte. load and run send checksummed packets to the bootloader that
 * answers 0xCC; its error text says connect must have put it in place. ping reports which of the
 * two is answering. connect, load and run each parse their text arguments, open the port through
 * openComPort, repeat a one-byte 0x77 handshake up to five times, then transfer and close the
 * port.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.IO;

namespace s32vSerialBoot
{
  class Program
  {
    /// <summary>
    /// Shared by every command. It starts closed, and each command opens it once through
    /// openComPort and closes it before returning on the paths that got it open.
    /// </summary>
    static private System.IO.Ports.SerialPort ComPort = new SerialPort();
        static void Main(string[] args)
    {
      printf("\n\n********S32V234 Serial Boot Loader Tool******** \n");
            // More than three arguments go to the command switch, with args[0] as the command
            // word, args[1] the port, args[2] the baud rate and the rest command-specific. Exactly
            // two arguments are accepted only as "PORT ping". Any other count prints the usage
            // text.
            if (args.Length > 3)
            {
                // The command word is lowered first, so "LOAD" and "load" match alike. "ping"
                // given with four or more arguments lands in default and prints usage.
                switch (args[0].ToLower())
                {
                    case "connect":
                        if (args.Length == 5)
                        {
                            printf("Connecting and overriding intial bootloader\n\n");
                            connect(args[1], args[2], args[3], args[4]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'connect' is 4\n");
                        }
                        break;
                    case "load":
                        if (args.Length == 6)
                        {
                            printf("Loading binary file\n\n");
                            load(args[1], args[2], args[3], args[4], args[5]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'load' is 5\n");
                        }
                        break;
                    case "run":
                        if (args.Length == 5)
                        {
                            printf("Launching exection command\n\n");
                            execute(args[1], args[2], args[3], args[4]);
                        }
                        else
                        {
                            printf("ERROR: the number of arguments for 'run' is 4\n");
                        }
                        break;
                    default:
                        printf("\nERROR: Only valid commands are: connect, load, ping and run\n");
                        printf("Utility to load a program serially on the S32V234\n\n");
                        printf("\nUSAGE:");
                        printf("\nTo connect and override the basic bootloader use the command connect\n");
                        printf("Syntax: s32v_serialboot PORT connect FILE ADDRESS\n");
                        printf("Example: s32v_serialboot connect COM5 48000 file.bin 0x1e000000\n");
                        printf("\nTo load a file to a specific address or location use the command load\n");
                        printf("Syntax: s32v_serialboot PORT connect FILE ADDRESS PACKETSIZE\n");
                        printf("Example: s32v_serialboot load COM5 1000000 file.bin 0xC0000000 1024\n");
                        printf("\nTo start execution, there is the option to start with the M4 or A53 core\n");
                        printf("Syntax: s32v_serialboot PORT run CORE ADDRESS\n");
                        printf("Example: s32v_serialboot run COM5 1000000 A53 0xC0020000\n");
                        printf("\nTo ping the status of the targed, use the ping command\n");
                        printf("Syntax: s32v_serialboot PORT ping\n");
                        printf("Example: s32v_serialboot COM5 ping\n");
                        break;
                }
            }
            else if(args.Length == 2)
            {
                // Here the order is reversed against the switch: the port comes first and the
                // command word second.
                if (args[1].ToLower() == "ping")
                {
                    ping(args[0]);
                }
                else
                {
                    printf("\nERROR: Only valid commands are: connect, load, ping and run\n");
                    printf("Utility to load a program serially on the S32V234\n\n");
                    printf("\nUSAGE:");
                    printf("\nTo connect and override the basic bootloader use the command connect\n");
                    printf("Syntax: s32v_serialboot PORT connect FILE ADDRESS\n");
                    printf("Example: s32v_serialboot connect COM5 48000 file.bin 0x1e000000\n");
                    printf("\nTo load a file to a specific address or location use the command load\n");
                    printf("Syntax: s32v_serialboot PORT connect FILE ADDRESS PACKETSIZE\n");
                    printf("Example: s32v_serialboot load COM5 1000000 file.bin 0xC0000000 1024\n");
                    printf("\nTo start execution, there is the option to start with the M4 or A53 core\n");
                    printf("Syntax: s32v_serialboot PORT run CORE ADDRESS\n");
                    printf("Example: s32v_serialboot run COM5 1000000 A53 0xC0020000\n");
                    printf("\nTo ping the status of the targed, use the ping command\n");
                    printf("Syntax: s32v_serialboot PORT ping\n");
                    printf("Example: s32v_serialboot COM5 ping\n");
                }
            }
            else
            {
                printf("\nERROR: Wrong number of arguments, check the USAGE\n");
                printf("Utility to load a program serially on the S32V234\n\n");
                printf("\nUSAGE:");
                printf("\nTo connect and override the basic bootloader use the command connect\n");
                printf("Syntax: s32v_serialboot PORT connect FILE ADDRESS\n");
                printf("Example: s32v_serialboot connect COM5 48000 file.bin 0x1e000000\n");
                printf("\nTo load a file to a specific address or location use the command load\n");
                printf("Syntax: s32v_serialboot PORT connect FILE ADDRESS PACKETSIZE\n");
                printf("Example: s32v_serialboot load COM5 1000000 file.bin 0xC0000000 1024\n");
                printf("\nTo start execution, there is the option to start with the M4 or A53 core\n");
                printf("Syntax: s32v_serialboot PORT run CORE ADDRESS\n");
                printf("Example: s32v_serialboot run COM5 1000000 A53 0xC0020000\n");
                printf("\nTo ping the status of the targed, use the ping command\n");
                printf("Syntax: s32v_serialboot PORT ping\n");
                printf("Example: s32v_serialboot COM5 ping\n");
            }
            
    }
    /// <summary>
    /// Thin wrapper over Console.Write that adds no newline, so every message carries its own "\n".
    /// </summary>
    static void printf(string s)
    {
      Console.Write(s);
    }

    
    /// <summary>
    /// Configures 8 data bits, one stop bit, no parity and no handshake, then opens the port. It
    /// returns false without a message when the port is already open. It also returns false after
    /// printing an error when Open throws IOException or UnauthorizedAccessException. Callers stop
    /// on false.
    /// </summary>
    static bool openComPort(string port, int baudrate)
    {
      if (!ComPort.IsOpen)
      {
        ComPort.PortName = port;
        ComPort.BaudRate = baudrate;
        ComPort.DataBits = 8;
        ComPort.StopBits = StopBits.One;
        ComPort.Handshake = Handshake.None;
        ComPort.Parity = Parity.None;
        try
        {
          ComPort.Open();
        }
        catch (System.IO.IOException)
        {
          printf("ERROR: port error: IOException\n");
          return false;
        }
        catch (System.UnauthorizedAccessException)
        {
          printf("ERROR: port error: UnauthorizedAccessException\n");
          return false;
        }
        
        return true;
      }
      return false;
    }
    /// <summary>
    /// Sends a fixed eight-byte marker one byte at a time through the echo-checked uart_txrx(byte),
    /// so each byte must come back before the next is sent. connect sends it right after a
    /// successful handshake and before the address and length.
    /// </summary>
    static void sendSerialBootMarker()
    {
      uart_txrx(0xFE);
      uart_txrx(0xED);
      uart_txrx(0xFA);
      uart_txrx(0xCE);
      uart_txrx(0xCA);
      uart_txrx(0xFE);
      uart_txrx(0xBE);
      uart_txrx(0xEF);
    }
    /// <summary>
    /// Sends the 32-bit address most significant byte first. For example, 0x1E000000 goes out as 1E
    /// 00 00 00.
    /// </summary>
    static void sendSerialBootAddress(uint address)
    {
      uart_txrx((byte)((address & 0xFF000000)>>24));
      uart_txrx((byte)((address & 0x00FF0000)>>16));
      uart_txrx((byte)((address & 0x0000FF00)>>8));
      uart_txrx((byte)((address & 0x000000FF)>>0));
    }
    /// <summary>
    /// Sets bit 31 before sending, then sends big-endian like the address. A 0x1234-byte file goes
    /// out as 80 00 12 34. Lengths that already use bit 31 cannot be told apart.
    /// </summary>
    static void sendSerialBootLength(uint length)
    {
      length |= 0x80000000;
      uart_txrx((byte)((length & 0xFF000000)>>24));
      uart_txrx((byte)((length & 0x00FF0000)>>16));
      uart_txrx((byte)((length & 0x0000FF00)>>8));
      uart_txrx((byte)((length & 0x000000FF)>>0));
    }
    /// <summary>
    /// Writes one byte, then reads incoming bytes until one equals it. Bytes that differ are
    /// dropped, and the loop counts its reads.
    /// </summary>
    static void uart_txrx(byte b)
    {
      byte readback;
      int timeout = 0;
      byte[] writebyte = { b };
      ComPort.Write(writebyte, 0, writebyte.Length);
      do
      {
        readback = (byte)ComPort.ReadByte();
        if (timeout++ == 10)
        {
          while (true)
          {
          }
        }
      }
      while (readback != b);
    }
    /// <summary>
    /// Writes each byte separately and busy-waits 20000 ticks (2 ms, at 100 ns per tick) after
    /// each. Only then does it read the whole echo back and compare it position by position.
    /// readbackbuf holds 64 bytes, which matches the at-most-64-byte chunks that connect passes in.
    /// </summary>
    static void uart_txrx(byte[] bytes)
    {
      int readback;
      for (int i = 0; i < bytes.Length; ++i)
      {
        ComPort.Write(bytes, i, 1);
        // DateTime ticks are 100 ns, so this deadline is 2 ms after the write.
        DateTime time = new DateTime(DateTime.Now.Ticks + 20000);
        while (DateTime.Now < time)
        {
        }
      }
      byte[] readbackbuf = new byte[64];
      for (int i = 0; i < bytes.Length; ++i)
      {
        readback = (byte)ComPort.ReadByte();
        readbackbuf[i] = (byte)readback;
        if (readback != bytes[i])
        {
          Console.WriteLine("error on transmission");
          ComPort.Close();
          while (true)
          {
          }
        }
      }
    }

    /// <summary>
    /// Parses a decimal baud rate and a hex address, for example "0x1e000000" through
    /// Convert.ToUInt32(address, 16). It opens the file before the port, so a missing file fails
    /// without touching the serial line. Only FileNotFoundException is caught around File.Open.
    /// </summary>
    static void connect(string port, string baudrate, string file, string address)
    {
      uint ps_baud = 0;
      uint ps_offset;
      FileStream ps_stream;
      BinaryReader ps_reader;
      try
      {
        ps_baud = Convert.ToUInt32(baudrate);
      }
      catch (Exception)
      {
        printf("ERROR: argument baudrate in the wrong format\n");
        return;
      }
      try
      {
        ps_offset = Convert.ToUInt32(address, 16);
      }
      catch (Exception)
      {
        printf("ERROR: argument address in the wrong format\n");
        return;
      }
      try
      {
        ps_stream = File.Open(file, FileMode.Open, FileAccess.Read);
        ps_reader = new BinaryReader(ps_stream);
      }
      catch (FileNotFoundException)
      {
        printf("ERROR: file not found or can't access file\n");
        return;
      }
      // The reader is already open at this point, so it is closed on this early return.
      if (!openComPort(port, (int)ps_baud))
      {
        ps_reader.Close();
        return;
      }
      byte whatsUp = 0;
      int ps_attempts = 5;
      // Native-bootloader handshake: the target must echo 0x77. There are up to five tries, each
      // with a 100 ms wait for a reply and then a 500 ms pause after a miss. whatsUp keeps its
      // last value when nothing arrives.
      while (true)
      {
        ComPort.Write(new byte[] { 0x77 }, 0, 1);
        Thread.Sleep(100);
        if (ComPort.BytesToRead > 0)
          whatsUp = (byte)ComPort.ReadByte();
        if (whatsUp == 0x77)
          break;
        printf("ERROR: attempted to connect\n");
        Thread.Sleep(500);
        if (--ps_attempts == 0)
        {
          printf("ERROR: the target is not running the native bootloader, reset target\n");
          ps_reader.Close();
          ComPort.Close();
          return;
        }
      }
      sendSerialBootMarker();
      sendSerialBootAddress(ps_offset);
      // The whole file length is announced up front, so the loop below must send exactly that many
      // bytes.
      sendSerialBootLength((uint)ps_reader.BaseStream.Length);
      int ps_bytesTransfered = 0;
      int chunk = 0;
      // Reads 64-byte chunks, with a shorter last one, and sends each through the echo-checked
      // array overload. A progress line every eighth chunk means every 512 bytes. For a 1000-byte
      // file: 15 full chunks plus 40 bytes makes 16 chunks, with progress at 512 and 1000. The
      // final line then prints 1000 again.
      while (ps_reader.BaseStream.Position < ps_reader.BaseStream.Length)
      {
        byte[] ps_data = ps_reader.ReadBytes(64);
        uart_txrx(ps_data);
        ps_bytesTransfered += ps_data.Length;
        chunk++;
        if ((chunk % 8) == 0)
          Console.WriteLine("Total bytes transferred: {0}", ps_bytesTransfered);   
      }

      Console.WriteLine("Total bytes transferred: {0}", ps_bytesTransfered);
      ps_reader.Close();
      ComPort.Close();
    }

    /// <summary>
    /// Unlike connect, it handshakes before opening the file, so a missing file closes the port it
    /// already opened. Each packet is sent without per-byte echo and answered by one status byte.
    /// </summary>
    static void load(string port, string baudrate, string file, string address, string packetsize)
    {
      uint ps_offset;
      int ps_packetsize;
      uint ps_baud = 0;
      try
      {
        ps_baud = Convert.ToUInt32(baudrate);
      }
      catch (Exception)
      {
        printf("ERROR: argument baudrate in the wrong format\n");
        return;
      }
      try
      {
        ps_offset = Convert.ToUInt32(address, 16);
      }
      catch (Exception)
      {
        printf("ERROR: argument address in the wrong format\n");
        return;
      }
      try
      {
        // Clears the low three bits so the packet size is a multiple of 8, rounding down: 1024
        // stays 1024 and 1030 becomes 1024. An input below 8 is refused.
        ps_packetsize = (int.Parse(packetsize) | 7) - 7;
        if (ps_packetsize < 8)
          throw new FormatException();
      }
      catch (Exception)
      {
        printf("ERROR: argument packet size is in the wrong format\n");
        return;
      }
      if (!openComPort(port, (int)ps_baud))
        return;
      byte whatsUp = 0;
      int ps_attempts = 5;
      // Same retry shape as connect, but the expected reply is 0xCC rather than the echoed 0x77.
      while (true)
      {
        ComPort.Write(new byte[] { 0x77 }, 0, 1);
        Thread.Sleep(100);
        if (ComPort.BytesToRead > 0)
          whatsUp = (byte)ComPort.ReadByte();
        if (whatsUp == 0xCC)
          break;
        printf("ERROR: attempted to connect\n");
        Thread.Sleep(500);
        if (--ps_attempts == 0)
        {
          printf("ERROR: the target is not running the overriden bootloader, reset target and CONNECT again\n");
          ComPort.Close();
          return;
        }
      }
      FileStream ps_stream;
      BinaryReader ps_reader;
      try
      {
        ps_stream = File.Open(file, FileMode.Open, FileAccess.Read);
        ps_reader = new BinaryReader(ps_stream);
      }
      catch (FileNotFoundException)
      {
        printf("ERROR: file not found or can't access file\n");
        ComPort.Close();
        return;
      }
      int packetFailures = 0;
      int ps_bytesTransfered = 0;
      // Each pass sends one packet. It holds command 0x00, the address and length as little-endian
      // 32-bit values, a 10 ms pause, the data, and two checksum bytes. It then blocks on one
      // status byte. Example: a 2500-byte file with packet size 1024 goes out as 1024, 1024 and
      // 452.
      while (ps_reader.BaseStream.Position < ps_reader.BaseStream.Length)
      {
        int checksum = 0;
        // The file length and position are cast to int, so the remaining count is computed in 32
        // bits.
        int ps_bytesLeft = (int)ps_reader.BaseStream.Length - (int)ps_reader.BaseStream.Position;
        int pktsize = ps_bytesLeft > ps_packetsize ? ps_packetsize : ps_bytesLeft;
        byte[] ps_data = ps_reader.ReadBytes(pktsize);
        // Send write command
        ComPort.Write(new byte[] { 0x00 }, 0, 1);
      
        // send address
        ComPort.Write(new byte[] { (byte)((ps_offset >> 0) & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((ps_offset >> 8) & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((ps_offset >> 16) & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((ps_offset >> 24) & 0xFF) }, 0, 1);

        // send length
        ComPort.Write(new byte[] { (byte)((pktsize >> 0) & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((pktsize >> 8) & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((pktsize >> 16) & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((pktsize >> 24) & 0xFF) }, 0, 1);

        // calculate checksum
        checksum += ((int)ps_offset & 0xFFFF);
        // Casting 0xC0000000 to int gives a negative value, and the arithmetic shift fills with
        // ones. The mask still leaves 0xC000.
        checksum += ((int)ps_offset >> 16) & 0xFFFF;
        checksum += (pktsize & 0xFFFF);
        checksum += (pktsize >> 16) & 0xFFFF;
        // Four 16-bit terms can pass 0xFFFF more than once, so a loop is needed here. The single
        // subtraction in the data loop below is enough because each step adds at most 0xFFFF to a
        // value already at most 0xFFFF.
        while (checksum > 0xFFFF)
        {
          checksum -= 0xFFFF;
        }

        // send data frame
        System.Threading.Thread.Sleep(10);
        byte[] word = new byte[2];
        ComPort.Write(ps_data, 0, ps_data.Length);
        for (int i = 0; i < ps_data.Length; i += 2)
        {
          if ((i + 1) < ps_data.Length)
          {
            word[0] = ps_data[i + 0];
            word[1] = ps_data[i + 1];
          }
          else
          {
            word[0] = ps_data[i + 0];
            word[1] = 0;
          }
          // Data is summed as little-endian 16-bit words, and an odd last byte is padded with a
          // zero high byte. A carry past 0xFFFF is folded back by subtracting 0xFFFF, which gives
          // a ones'-complement sum. For example, 0xFFFF + 0x0002 becomes 0x0002.
          checksum += ((word[1] << 8) & 0xFF00) + (word[0] & 0xFF);
          if (checksum > 0xFFFF)
            checksum -= 0xFFFF;
        }
        // Only the low 16 bits of the inverted sum are sent, low byte first. A checksum of 0xC400
        // goes out as FF 3B.
        int complement = ~checksum;
        ComPort.Write(new byte[] { (byte)(complement & 0xFF) }, 0, 1);
        ComPort.Write(new byte[] { (byte)((complement >> 8) & 0xFF) }, 0, 1);
        byte result = (byte)ComPort.ReadByte();


        // Status 0 accepts the packet and moves both the target address and the byte count on by
        // its length.
        if (result == 0)
        {
          Console.WriteLine("bytesTransfered {0}, pkt size {1}, checksum ok",ps_bytesTransfered,pktsize);
          ps_offset += (uint)ps_data.Length;
          ps_bytesTransfered += ps_data.Length;
        }
        else if (result == 0xff)
        {
          // Status 0xFF rewinds the file by the packet size and leaves ps_offset unchanged. The
          // next pass then resends the same bytes to the same address and length.
          Console.WriteLine("bytesTransfered {0}, pkt size {1}, checksum failed, retrying", ps_bytesTransfered, pktsize);
          packetFailures++;
          ps_reader.BaseStream.Position -= pktsize;
        }
        else
        {
          // Any other status byte ends the transfer, closing the port and the file.
          Console.WriteLine("ERROR: unexpected output: " + result);
          ComPort.Close();
          ps_reader.Close();
          return;
        }
      }
      Console.WriteLine("Transfer complete. "+packetFailures+" packets failed.");
      ComPort.Close();
      ps_reader.Close();
    }
    /// <summary>
    /// Sends a run request after the same 0xCC handshake as load. The request is command 0x01, the
    /// address little-endian, then a 16-bit core selector. The core string is compared
    /// case-sensitively, so only "A53" and "M4" pass.
    /// </summary>
    static void execute(string port, string baudrate, string core, string address)
    {
      uint ps_baud = 0;
      uint ps_offset;
      try
      {
        ps_baud = Convert.ToUInt32(baudrate);
      }
      catch (Exception)
      {
        printf("ERROR: argument baudrate in the wrong format\n");
        return;
      }
      try
      {
        ps_offset = Convert.ToUInt32(address, 16);
      }
      catch (Exception)
      {
        printf("ERROR: argument address in the wrong format\n");
        return;
      }
      if (core != "A53" && core != "M4")
      {
        printf("ERROR: Invalid core argument, valid strings are: A53 or M4");
        return;
      }
      if (!openComPort(port, (int)ps_baud))
        return;
      byte whatsUp = 0;
      int ps_attempts = 5;
      while (true)
      {
        ComPort.Write(new byte[] { 0x77 }, 0, 1);
        Thread.Sleep(100);
        if (ComPort.BytesToRead > 0)
          whatsUp = (byte)ComPort.ReadByte();
        if (whatsUp == 0xCC)
          break;
        printf("ERROR: attempted to connect\n");
        Thread.Sleep(500);
        if (--ps_attempts == 0)
        {
          printf("ERROR: the target is not running the overriden bootloader, reset targed and CONNECT again\n");
          ComPort.Close();
          return;
        }
      }
      int checksum = 0;
      // Send run command
      ComPort.Write(new byte[] { 0x1 }, 0, 1);

      // send address
      ComPort.Write(new byte[] { (byte)((ps_offset >> 0) & 0xFF) }, 0, 1);
      ComPort.Write(new byte[] { (byte)((ps_offset >> 8) & 0xFF) }, 0, 1);
      ComPort.Write(new byte[] { (byte)((ps_offset >> 16) & 0xFF) }, 0, 1);
      ComPort.Write(new byte[] { (byte)((ps_offset >> 24) & 0xFF) }, 0, 1);

      // calculate checksum
      checksum += ((int)ps_offset & 0xFFFF);
      checksum += ((int)ps_offset >> 16) & 0xFFFF;
      // A53 sends the selector word 0x0001 and adds 1 to the checksum, and M4 sends 0x0000.
      // Example: 0xC0020000 with A53 gives 0x0000 + 0xC002 + 1 = 0xC003. That goes out as
      // complement bytes FC 3F.
      if (core == "A53")
      {
        ComPort.Write(new byte[] { 1 }, 0, 1);
        ComPort.Write(new byte[] { 0 }, 0, 1);
        checksum += 1;
      }
      else if (core == "M4")
      {
        ComPort.Write(new byte[] { 0 }, 0, 1);
        ComPort.Write(new byte[] { 0 }, 0, 1);
      }
      while (checksum > 0xFFFF)
      {
        checksum -= 0xFFFF;
      }
      int complement = ~checksum;
      ComPort.Write(new byte[] { (byte)(complement & 0xFF) }, 0, 1);
      ComPort.Write(new byte[] { (byte)((complement >> 8) & 0xFF) }, 0, 1);
      // One status byte reports the result, using the same 0 and 0xFF meanings as a load packet.
      // The port is closed whichever value arrives.
      byte result = (byte)ComPort.ReadByte();
      if (result == 0)
      {
        Console.WriteLine("execute checksum ok");
      }
      else if (result == 0xff)
      {
        Console.WriteLine("execute checksum failed.");
      }
      else
      {
        Console.WriteLine("ERROR: unexpected error: " + result);
      }
      ComPort.Close();
    }

    /// <summary>
    /// Probes at fixed rates: 1000000 baud expecting 0xCC, then 48000 baud expecting an echoed
    /// 0x77. There are up to five rounds with a 500 ms pause after each failed round.
    /// </summary>
    static void ping(string port)
    {
      if (!openComPort(port, 1000000))
        return;
      byte whatsUp = 0;
      int ps_attempts = 5;
      while (true)
      {
        // The rate is set back to 1000000 on each round because the 48000 probe below leaves the
        // port at that rate.
        ComPort.BaudRate = 1000000; 
        ComPort.Write(new byte[] { 0x77 }, 0, 1);
        Thread.Sleep(100);
        if (ComPort.BytesToRead > 0)
          whatsUp = (byte)ComPort.ReadByte();
        if (whatsUp == 0xCC)
        {
          printf("PING: The target is running the overriden bootloader\n");
          break;
        }
        // Drops any reply left from the probe at the other rate so that it cannot be read as an
        // answer here.
        ComPort.DiscardInBuffer();
        ComPort.BaudRate = 48000;
        ComPort.Write(new byte[] { 0x77 }, 0, 1);
        Thread.Sleep(100);
        if (ComPort.BytesToRead > 0)
          whatsUp = (byte)ComPort.ReadByte();
        if (whatsUp == 0x77)
        {
          printf("PING: The target is running the native bootloader\n");
          break;
        }
        ComPort.DiscardInBuffer();
        printf("ERROR: attempted to connect\n");
        Thread.Sleep(500);
        if (--ps_attempts == 0)
        {
          printf("ERROR: the target is not responding properly, reset targed and CONNECT again\n");
          ComPort.Close();
          return;
        }
      }
      ComPort.Close();
    }

  }
}
