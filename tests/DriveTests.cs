using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CyviNia;
using Xunit;

// The one drive of the whole run: the library cannot stop its worker, so every test shares it.
public class DriveFixture
{
    public Laser_Drive_V1 Drive { get; }

    public DriveFixture()
    {
        if (Environment.GetEnvironmentVariable("LASER_DRIVE_PID") == null)
        {
            throw new InvalidOperationException(
                "Run the tests under the drive stand-in: dotnet run --project stubs/LaserDrive -- dotnet test tests");
        }
        Drive = new Laser_Drive_V1();
        Drive.Start_Drive();
    }
}

public class DriveTests : IClassFixture<DriveFixture>
{
    readonly Laser_Drive_V1 drive;

    [DllImport("libc")] static extern int ioctl(int fd, ulong request, int arg);

    public DriveTests(DriveFixture fixture)
    {
        drive = fixture.Drive;
    }

    /// <summary>
    /// Checks the condition every 50 ms and returns false once the limit has passed; a condition
    /// that already holds returns true at once.
    /// </summary>
    static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > milliseconds) { return false; }
            Thread.Sleep(50);
        }
        return true;
    }

    // Connected with the maximum current read and the request backlog drained.
    void Ready()
    {
        Assert.True(WaitFor(() => drive.Get_Max_Current() != -1));
        Thread.Sleep(1000);
    }

    // Switches the output off and lets the switching sequence end.
    void SwitchOff()
    {
        // Close_Enable is refused while a switching sequence runs, so it is retried until
        // accepted; the pause that follows lets the sequence end.
        Assert.True(WaitFor(drive.Close_Enable));
        Assert.True(WaitFor(() => !drive.Get_P1_Enable() && !drive.Get_P2_Enable() && !drive.Get_P3_Enable()));
        Thread.Sleep(600);
    }

    [Fact]
    public void Finds_and_connects_to_the_drive()
    {
        Assert.True(WaitFor(drive.Get_Com_State));
    }

    [Fact]
    public void Reads_the_live_status()
    {
        Assert.True(WaitFor(() => Math.Abs(drive.Get_Temp(1) - 25.5) < 0.005));
        Assert.Equal(26.25, drive.Get_Temp(2), 0.005);
        Assert.Equal(27, drive.Get_Temp(3), 0.005);
        Assert.Equal(28.75, drive.Get_Temp(4), 0.005);
        Assert.Equal(new[] { 0, 0 }, drive.Get_Temp_State(1));
        Assert.Equal(new[] { 2, 0 }, drive.Get_Temp_State(2));
        Assert.Equal(new[] { 0, 4 }, drive.Get_Temp_State(3));
        Assert.Equal(new double[] { 100, 200, 300, 400 }, new[] { drive.Get_PD(1), drive.Get_PD(2), drive.Get_PD(3), drive.Get_PD(4) });
        Assert.Equal(new[] { 0, 0, 0 }, drive.Get_PD_State(1));
        Assert.Equal(new[] { 32, 0, 0 }, drive.Get_PD_State(2));
        Assert.Equal(new[] { 0, 64, 0 }, drive.Get_PD_State(3));
        Assert.Equal(new[] { 0, 0, 16 }, drive.Get_PD_State(4));
        // An out-of-range laser gives 0 for a temperature and -1s for a state, and a drive that
        // was never started reports the laser off.
        Assert.Equal(0, drive.Get_Temp(5));
        Assert.Equal(new[] { -1, -1, -1 }, drive.Get_PD_State(0));
        Assert.False(new Laser_Drive_V1().Get_Laser());
    }

    [Fact]
    public void Reads_the_maximum_current()
    {
        Assert.True(WaitFor(() => drive.Get_Max_Current() != -1));
        Assert.Equal(12, drive.Get_Max_Current());
    }

    [Fact]
    public void Open_Enable_switches_channel_1_on()
    {
        Ready();
        SwitchOff();
        try
        {
            Assert.True(drive.Open_Enable());
            Assert.True(drive.Get_P1_Enable());
            Assert.False(drive.Get_P2_Enable());
            Assert.False(drive.Get_P3_Enable());
        }
        finally
        {
            SwitchOff();
        }
    }

    [Fact]
    public void Close_Enable_switches_every_channel_off()
    {
        Ready();
        Assert.True(drive.Open_Enable());
        // 9.5 A is more than channels 1 and 2 can carry together (5 + 3 A), so channel 3 must come
        // on as well.
        Assert.True(WaitFor(() => drive.Set_Current(9.5)));
        Assert.True(WaitFor(() => drive.Get_P3_Enable() && drive.Get_Laser()));
        Assert.True(WaitFor(drive.Close_Enable));
        Assert.True(WaitFor(() => !drive.Get_P1_Enable() && !drive.Get_P2_Enable() && !drive.Get_P3_Enable()
            && !drive.Get_Enable_State() && drive.Get_Current_Value() == 0 && !drive.Get_Laser()));
    }

    [Fact]
    public void Reconnects_after_the_link_is_lost()
    {
        Assert.True(WaitFor(drive.Get_Com_State));
        void Signal(string name)
        {
            Process.Start("kill", $"-{name} {Environment.GetEnvironmentVariable("LASER_DRIVE_PID")}").WaitForExit();
        }
        Signal("STOP");
        try
        {
            Assert.True(WaitFor(() => !drive.Get_Com_State()));
            // While the link is down, the readings checked here fall back to -1 and switching
            // requests are refused.
            Assert.Equal(-1, drive.Get_Current_Value());
            Assert.Equal(-1, drive.Get_Temp(1));
            Assert.Equal(-1, drive.Get_Max_Current());
            Assert.Equal(new[] { -1, -1, -1 }, drive.Get_PD_State(1));
            Assert.False(drive.Open_Enable());
            Assert.False(drive.Set_Current(1));
        }
        finally
        {
            Signal("CONT");
        }
        Assert.True(WaitFor(drive.Get_Com_State));
        Assert.Equal(25.5, drive.Get_Temp(1), 0.005);

        // A hung-up line fails the next write, as an unplugged drive does: the port is dropped and
        // the drive found again.
        using (var line = File.OpenHandle("/dev/ttyS0", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            Assert.Equal(0, ioctl((int)line.DangerousGetHandle(), 0x5437 /* TIOCVHANGUP */, 0));
        }
        Assert.True(WaitFor(() => !drive.Get_Com_State()), "the link was not dropped after the line hung up");
        Assert.True(WaitFor(drive.Get_Com_State));
    }

    [Fact]
    public void Switching_is_refused_while_channel_1_is_off_or_a_sequence_runs()
    {
        Ready();
        SwitchOff();
        Assert.False(drive.Set_Current(1));
        Assert.True(drive.Open_Enable());
        try
        {
            // Once Set_Current has started a sequence, both a second current and Close_Enable are
            // refused until that sequence ends.
            Assert.True(drive.Set_Current(9.5));
            Assert.False(drive.Set_Current(1));
            Assert.False(drive.Close_Enable());
        }
        finally
        {
            SwitchOff();
        }
    }

    [Fact]
    public void Set_Current_steps_the_channels()
    {
        Ready();
        Assert.True(drive.Open_Enable());
        try
        {
            void Step(double amps, bool p2, bool p3)
            {
                Assert.True(WaitFor(() => drive.Set_Current(amps)));
                Assert.True(WaitFor(() => Math.Abs(drive.Get_Current_Value() - amps) < 0.005 && drive.Get_P1_Enable()
                    && drive.Get_P2_Enable() == p2 && drive.Get_P3_Enable() == p3),
                    $"{amps} A: output {drive.Get_Current_Value()} A, channels 2 and 3 {drive.Get_P2_Enable()} {drive.Get_P3_Enable()}");
            }
            // With maxima of 5, 3 and 4 A, 2.3 A fits on channel 1 alone. 8.5 A needs 5 + 3 + 0.5
            // A and so all three channels, and dropping back to 4 A turns channels 2 and 3 off
            // again.
            Step(2.3, false, false);
            Step(8.5, true, true);
            Step(4, false, false);
        }
        finally
        {
            SwitchOff();
        }
    }
}
