// Does the host program's part: finds the driver's Lidar3DIOObject class, starts it, offers its
// utilities as commands and prints its monitored fields after every line typed.
// dotnet run --project example -- <lidar address> [mirror]
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using LidarController;
using Medulla.Types;

var type = Assembly.Load("LeishenC16").GetTypes().First(t => t.IsSubclassOf(typeof(Lidar3DIOObject)));
var lidar = (Lidar3DIOObject) Activator.CreateInstance(type);
lidar.mirror = args.Length > 1;
var monitors = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Where(f => f.IsDefined(typeof(IOObjectMonitor))).ToArray();
var utilities = type.GetMethods().Where(m => m.IsDefined(typeof(IOObjectUtility))).ToArray();
type.GetMethod("Start", new[] {typeof(string)}).Invoke(lidar, new object[] {args[0]});

Console.WriteLine("Utilities: " + string.Join(", ", utilities.Select(m => m.Name)));
while (Console.ReadLine() is { } line)
{
    utilities.FirstOrDefault(m => m.Name == line)?.Invoke(lidar, null);
    Console.WriteLine(string.Join(" ", monitors.Select(f => $"{f.Name}={f.GetValue(lidar)}")));
}

Thread.Sleep(Timeout.Infinite);
