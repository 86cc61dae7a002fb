/*
 * Runs the built s32v_serialboot tool as a separate dotnet process against a TargetBoard process
 * whose pseudo-terminal is linked into a temporary folder made for each test. StartBoard launches
 * the board and waits for its ready line. Connect then pushes a boot file through the native
 * loader, so later load and run commands meet the replacement loader. Board output is gathered on
 * another thread into a locked buffer that BoardSays polls. Tests check the tool's text and the
 * memory files the board writes, and Dispose kills the board and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The serial jobs must answer probes within 100 ms; two busy tools at once can miss that.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace s32vSerialBoot.Tests
{
  // Each test runs the built tool as its users do, against its own board stand-in on a
  // pseudo-terminal in a temporary folder.
  public class JobTests : IDisposable
  {
    readonly string dir = Directory.CreateTempSubdirectory("serialboot").FullName;
    /// <summary>
    /// Written by the board's output event thread and read by BoardSays on the test thread, so
    /// every access takes the lock.
    /// </summary>
    readonly StringBuilder boardOutput = new StringBuilder();
    Process board;

    string Port => Path.Combine(dir, "ttyBOARD");
    /// <summary>
    /// The board keeps one file per contiguous run, named by its start address in eight hex digits,
    /// such as "C0000000.bin".
    /// </summary>
    string Memory(string name) => Path.Combine(dir, "mem", name);

    static Process Start(string program, string[] args)
    {
      // Both programs run as dlls through dotnet, taken from the test assembly's own folder; only
      // standard output is redirected.
      var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
      foreach (string arg in args)
        start.ArgumentList.Add(arg);
      return Process.Start(start);
    }

    // Several paths of the tool spin forever, so a tool that does not end in time fails the test.
    static string Tool(params string[] args)
    {
      using Process tool = Start("s32v_serialboot", args);
      // Reading begins before the wait so that a tool filling the output pipe cannot stall while
      // WaitForExit waits on it.
      var output = tool.StandardOutput.ReadToEndAsync();
      if (!tool.WaitForExit(30000))
      {
        tool.Kill();
        // Assert.Fail throws, so output.Result is read only after the tool has exited.
        Assert.Fail("the tool hung: " + string.Join(" ", args));
      }
      return output.Result;
    }

    void StartBoard(params string[] refusals)
    {
      // Any refusal count becomes the board's third argument; "1" makes it refuse the first write
      // frame.
      board = Start("TargetBoard", new[] { Port, Path.Combine(dir, "mem") }.Concat(refusals).ToArray());
      board.OutputDataReceived += (sender, line) => { lock (boardOutput) boardOutput.AppendLine(line.Data); };
      board.BeginOutputReadLine();
      // Waiting for this line ensures the port link exists before any tool opens it.
      BoardSays("board ready");
    }

    void BoardSays(string text)
    {
      // Polls 200 times at 100 ms, about 20 seconds, then fails with everything the board has
      // said.
      for (int wait = 0; wait < 200; wait++)
      {
        lock (boardOutput)
          if (boardOutput.ToString().Contains(text))
            return;
        Thread.Sleep(100);
      }
      Assert.Fail("the board never said: " + text + "\n" + boardOutput);
    }

    byte[] WriteFile(string name, int length)
    {
      byte[] bytes = new byte[length];
      // Seeding with the length gives the same bytes on every run for a given length.
      new Random(length).NextBytes(bytes);
      File.WriteAllBytes(Path.Combine(dir, name), bytes);
      return bytes;
    }

    // Brings the board from its native loader to the replacement loader.
    byte[] Connect(int length)
    {
      byte[] file = WriteFile("boot.bin", length);
      string output = Tool("connect", Port, "48000", Path.Combine(dir, "boot.bin"), "0x1e000000");
      Assert.Contains("Total bytes transferred: " + length, output);
      return file;
    }

    public void Dispose()
    {
      if (board != null)
      {
        // Kills the whole process tree and waits for the board to exit before its memory folder is
        // deleted.
        board.Kill(true);
        board.WaitForExit();
      }
      Directory.Delete(dir, true);
    }

    [Fact]
    public void WrongArgumentsPrintTheUsage()
    {
      string wrongCount = Tool("connect", "COM5", "48000");
      Assert.Contains("ERROR: Wrong number of arguments", wrongCount);
      Assert.Contains("USAGE", wrongCount);
      foreach (string unknown in new[] { Tool("flash", "COM5", "48000", "file.bin"), Tool("COM5", "hello") })
      {
        Assert.Contains("ERROR: Only valid commands are", unknown);
        Assert.Contains("USAGE", unknown);
      }
      Assert.Contains("the number of arguments for 'load' is 5", Tool("load", "COM5", "1000000", "file.bin", "0xC0000000"));
    }

    [Fact]
    public void ConnectSendsTheFileAndTheBoardRunsTheReplacementLoader()
    {
      StartBoard();
      byte[] file = Connect(150);
      Assert.Equal(file, File.ReadAllBytes(Memory("1E000000.bin")));
      Assert.Contains("PING: The target is running the overriden bootloader", Tool(Port, "ping"));
    }

    [Fact]
    public void PingFindsTheNativeLoaderOnAFreshBoard()
    {
      StartBoard();
      Assert.Contains("PING: The target is running the native bootloader", Tool(Port, "ping"));
    }

    [Fact]
    public void ConnectReportsAMissingFileABadAddressAndABadPort()
    {
      WriteFile("boot.bin", 16);
      string file = Path.Combine(dir, "boot.bin");
      Assert.Contains("ERROR: file not found", Tool("connect", Port, "48000", Path.Combine(dir, "missing.bin"), "0x1e000000"));
      Assert.Contains("argument address in the wrong format", Tool("connect", Port, "48000", file, "0x1e00000g"));
      // No board runs in this test, so the port link is absent and only this third call reaches a
      // port error.
      Assert.Contains("ERROR: port error", Tool("connect", Port, "48000", file, "0x1e000000"));
    }

    [Fact]
    public void LoadSendsTheFileInPacketsOfAMultipleOfEight()
    {
      StartBoard();
      Connect(64);
      byte[] file = WriteFile("app.bin", 601);
      string output = Tool("load", Port, "1000000", Path.Combine(dir, "app.bin"), "0xc0000000", "300");
      // Packet size 300 becomes 296, the largest multiple of eight not above it: 601 = 296 + 296 +
      // 9, so the last packet starts at byte 592.
      Assert.Contains("bytesTransfered 296, pkt size 296, checksum ok", output);
      Assert.Contains("bytesTransfered 592, pkt size 9, checksum ok", output);
      Assert.Contains("Transfer complete. 0 packets failed.", output);
      // Each packet starts where the previous one ended, so the board appends all three to one
      // file.
      Assert.Equal(file, File.ReadAllBytes(Memory("C0000000.bin")));
    }

    [Fact]
    public void LoadResendsAPacketTheBoardRefuses()
    {
      StartBoard("1");
      Connect(64);
      byte[] file = WriteFile("app.bin", 601);
      string output = Tool("load", Port, "1000000", Path.Combine(dir, "app.bin"), "0xc0000000", "300");
      // The board answers the first write frame with 0xFF; the tool resends the packet, still at
      // offset 0, and counts one failure.
      Assert.Contains("bytesTransfered 0, pkt size 296, checksum failed, retrying", output);
      Assert.Contains("Transfer complete. 1 packets failed.", output);
      Assert.Equal(file, File.ReadAllBytes(Memory("C0000000.bin")));
    }

    [Fact]
    public void RunStartsEitherCore()
    {
      StartBoard();
      Connect(64);
      Assert.Contains("execute checksum ok", Tool("run", Port, "1000000", "A53", "0xC0020000"));
      // The board names core 1 A53 and any other core M4.
      BoardSays("run: A53 at 0xC0020000");
      Assert.Contains("execute checksum ok", Tool("run", Port, "1000000", "M4", "0x3E800000"));
      BoardSays("run: M4 at 0x3E800000");
    }

    [Fact]
    public void LoadAndRunReportANativeLoaderABadPacketSizeAndABadCore()
    {
      StartBoard();
      WriteFile("app.bin", 32);
      string file = Path.Combine(dir, "app.bin");
      // Before Connect the board is still in its native loader, so load must refuse.
      Assert.Contains("not running the overriden bootloader", Tool("load", Port, "1000000", file, "0xc0000000", "300"));
      Assert.Contains("packet size is in the wrong format", Tool("load", Port, "1000000", file, "0xc0000000", "1k"));
      Connect(64);
      Assert.Contains("ERROR: Invalid core argument", Tool("run", Port, "1000000", "a53", "0xC0020000"));
    }
  }
}
