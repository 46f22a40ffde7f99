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

    [Fact]
    public void Finds_and_connects_to_the_drive()
    {
        Assert.True(WaitFor(drive.Get_Com_State));
    }
}
