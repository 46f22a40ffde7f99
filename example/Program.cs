// The library as a caller uses it: connect, read the status, switch on, step through the currents
// given as arguments (in amps), switch off.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using CyviNia;

var drive = new Laser_Drive_V1();
drive.Start_Drive();
var clock = Stopwatch.StartNew();
// Checks the link every 100 ms and gives up after 10 seconds, exiting with 1 if no drive answered.
while (!drive.Get_Com_State() && clock.ElapsedMilliseconds < 10000) { Thread.Sleep(100); }
if (!drive.Get_Com_State())
{
    Console.WriteLine("No drive found.");
    return 1;
}
// The maximum reads -1 until the drive has reported it. The extra second after it comes lets the
// earlier requests finish before switching starts.
while (drive.Get_Max_Current() == -1) { Thread.Sleep(100); }
Thread.Sleep(1000);
Console.WriteLine($"Maximum current: {drive.Get_Max_Current()} A");
for (int k = 1; k <= 4; k++)
{
    Console.WriteLine($"Laser {k}: {drive.Get_Temp(k):0.00} C, state [{string.Join(", ", drive.Get_Temp_State(k))}]; "
        + $"PD {k}: {drive.Get_PD(k)}, state [{string.Join(", ", drive.Get_PD_State(k))}]");
}
Console.WriteLine($"Open_Enable: {drive.Open_Enable()}");
foreach (string arg in args)
{
    // Parsed with the invariant culture, so "2.5" means two and a half amps in every locale.
    double amps = double.Parse(arg, CultureInfo.InvariantCulture);
    Console.WriteLine($"Set_Current({amps}): {drive.Set_Current(amps)}");
    // Five seconds give the drive time to step its channels before the output and channel states
    // are read.
    Thread.Sleep(5000);
    Console.WriteLine($"  output {drive.Get_Current_Value():0.00} A, laser {drive.Get_Laser()}, "
        + $"channels {drive.Get_P1_Enable()} {drive.Get_P2_Enable()} {drive.Get_P3_Enable()}");
}
Console.WriteLine($"Close_Enable: {drive.Close_Enable()}");
Thread.Sleep(3000);
Console.WriteLine($"  channels {drive.Get_P1_Enable()} {drive.Get_P2_Enable()} {drive.Get_P3_Enable()}, "
    + $"output {drive.Get_Current_Value():0.00} A");
return 0;
