/*
 * Stand-in for the robot host program that loads this driver: only the members that the driver
 * uses. Output() does the host's part in its plainest form, one console line for each published
 * frame.
 */
using System;

namespace Medulla.Types
{
    public struct LidarPoint3D
    {
        public float azimuth, altitude, d, intensity;
    }

    /// <summary> Marks a field that the host shows. </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class IOObjectMonitor : Attribute
    {
    }

    /// <summary> Marks a method that the host offers as a command. </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class IOObjectUtility : Attribute
    {
    }
}

namespace LidarController
{
    using Medulla.Types;

    public abstract class Lidar3DIOObject
    {
        public bool mirror;
        public bool is3D;
        public int scanC, frame;
        public LidarPoint3D[] cachedLidar;

        public void Output()
        {
            var p = cachedLidar.Length > 0
                ? $" first: azimuth={cachedLidar[0].azimuth} altitude={cachedLidar[0].altitude} d={cachedLidar[0].d} intensity={cachedLidar[0].intensity}"
                : "";
            Console.WriteLine($"frame {frame} scanC {scanC}: {cachedLidar.Length} points{p}");
        }
    }
}
