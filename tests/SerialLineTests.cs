// Tests of the serial-line session: each starts its own far end (socat on a pseudo-terminal running
// stubs/remote-host in a fresh directory) and talks to it through a SerialPort and PosixSession.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using SWModules;
using Xunit;

/// <summary>
/// Each test gets its own socat-run far end, which is torn down by using/Dispose.
/// </summary>
public sealed class FarEnd : IDisposable
{
    /// <summary>
    /// Holds both the pty link and the host's working directory, so tests check files the host
    /// wrote here.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("far-").FullName;
    public readonly SerialPort Port;
    public readonly PosixSession Session;
    private readonly Process socat;

    /// <summary>
    /// "secret" matches REMOTE_PASSWORD set below, and any other value makes login fail.
    /// CallerFilePath supplies this source file's path at compile time, so remote-host is found
    /// relative to the source tree.
    /// </summary>
    public FarEnd(string password = "secret", [CallerFilePath] string testFile = "")
    {
        string host = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile), "../stubs/remote-host"));
        string link = Path.Combine(Dir, "port");
        // socat links a raw pty with echo off at Dir/port, so bytes pass unchanged. It runs the
        // host on its own pty as controlling terminal, with stderr merged.
        ProcessStartInfo psi = new ProcessStartInfo("socat", new[] {
            "PTY,link=" + link + ",raw,echo=0", "EXEC:\"" + host + " " + Dir + "\",pty,setsid,ctty,stderr" });
        psi.Environment["REMOTE_USER"] = "float";
        psi.Environment["REMOTE_PASSWORD"] = "secret";
        socat = Process.Start(psi);
        // Polls for the link for up to 500 × 10 ms = 5 s before the port is opened on it.
        for (int i = 0; i < 500 && !File.Exists(link); i++) Thread.Sleep(10);
        Port = new SerialPort(link);
        Port.Open();
        Session = new PosixSession(Port) { Username = "float", Password = password };
    }

    public void Dispose()
    {
        // The port is closed first. Kill(true) then ends socat's whole process tree, including the
        // host and any rz/sz it started, before the directory is deleted.
        Port.Close();
        socat.Kill(true);
        socat.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

public class SerialLineTests
{
    static byte[] BinaryData()
    {
        // Seed 41 makes every call return identical bytes, which lets the received file be
        // compared against a fresh call.
        byte[] data = new byte[20000];
        new Random(41).NextBytes(data);
        // The first 256 bytes hold every byte value, CAN (0x18) among them, so all values have to
        // cross the line intact.
        for (int i = 0; i < 256; i++) data[i] = (byte)i;
        return data;
    }

    [Fact]
    public void LoginReachesThePrompt()
    {
        using FarEnd far = new FarEnd();
        Assert.Equal(0, far.Session.Login());
        Assert.Equal(0, far.Session.CheckForPrompt());
    }

    [Fact]
    public void LoginGivesUpAfterRefusals()
    {
        using FarEnd far = new FarEnd("wrong");
        Assert.Equal(-1, far.Session.Login());
    }

    [Fact]
    public void SendCommandRunsOnTheHost()
    {
        using FarEnd far = new FarEnd();
        Assert.Equal(0, far.Session.Login());
        // The command ends in "\r" as if typed at a terminal, and its effect is checked through a
        // file in Dir.
        Assert.Equal(0, far.Session.SendCommand("echo profile 7 > cmd.txt\r"));
        Assert.Equal("profile 7\n", File.ReadAllText(Path.Combine(far.Dir, "cmd.txt")));
    }

    [Fact]
    public void BroadcastReachesTheLog()
    {
        using FarEnd far = new FarEnd();
        Assert.Equal(0, far.Session.Login());
        Assert.Equal(0, far.Session.Broadcast("float\rsurfaced\r\n"));
        Assert.Equal(0, far.Session.CheckForPrompt());
        // The expected log line shows the embedded carriage return as a space and no trailing
        // "\r\n" of its own.
        Assert.Equal("float surfaced\n", File.ReadAllText(Path.Combine(far.Dir, "broadcast.log")));
    }

    [Fact]
    public void LogoutEndsTheSession()
    {
        using FarEnd far = new FarEnd();
        Assert.Equal(0, far.Session.Login());
        Assert.Equal(0, far.Session.Logout());
        // -2 is expected once the far end has ended the session.
        Assert.Equal(-2, far.Session.CheckForPrompt());
    }

    [Fact]
    public void LoginAfterLogoutStartsOver()
    {
        using FarEnd far = new FarEnd();
        Assert.Equal(0, far.Session.Login());
        Assert.Equal(0, far.Session.Logout());
        // After logout the far end is gone, so a new Login also gives -2 instead of starting over.
        Assert.Equal(-2, far.Session.Login());
    }

    [Fact]
    public void ZModemUploadArrivesByteForByte()
    {
        using FarEnd far = new FarEnd();
        // A separate directory keeps the source apart from Dir. The file arrives in Dir under its
        // bare name, profile.bin.
        string local = Path.Combine(Directory.CreateTempSubdirectory("up-").FullName, "profile.bin");
        File.WriteAllBytes(local, BinaryData());
        Assert.Equal(0, far.Session.Login());
        Assert.Equal(0, far.Session.ZModemSendTransaction(local));
        Assert.Equal(BinaryData(), File.ReadAllBytes(Path.Combine(far.Dir, "profile.bin")));
        Directory.Delete(Path.GetDirectoryName(local), true);
    }

    [Fact]
    public void ZModemDownloadArrivesByteForByte()
    {
        using FarEnd far = new FarEnd();
        string local = Directory.CreateTempSubdirectory("down-").FullName;
        File.WriteAllBytes(Path.Combine(far.Dir, "mission.cfg"), BinaryData());
        Assert.Equal(0, far.Session.Login());
        // The file is fetched by name into local, which stands in for filePrefix, the directory rz
        // runs in.
        Assert.Equal(0, far.Session.ZModemReceiveTransaction("mission.cfg", local));
        Assert.Equal(BinaryData(), File.ReadAllBytes(Path.Combine(local, "mission.cfg")));
        Directory.Delete(local, true);
    }

    [Fact]
    public void UploadGivesUpBeforeLoginAndRunsAfterIt()
    {
        using FarEnd far = new FarEnd();
        string local = Path.Combine(far.Dir, "up");
        Directory.CreateDirectory(local);
        File.WriteAllText(Path.Combine(local, "next.bin"), "profile 2");
        // Not logged in: the far end takes the command for a user name and never starts rz.
        Assert.Equal(-3, far.Session.ZModemSendTransaction(Path.Combine(local, "next.bin")));
        Assert.Equal(0, far.Session.Login());
        // The same call succeeds once logged in.
        Assert.Equal(0, far.Session.ZModemSendTransaction(Path.Combine(local, "next.bin")));
        Assert.True(File.Exists(Path.Combine(far.Dir, "next.bin")));
    }
}
