using System;
using System.Diagnostics;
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

    public DriveTests(DriveFixture fixture)
    {
        drive = fixture.Drive;
    }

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
