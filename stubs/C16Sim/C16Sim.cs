/*
 * Stand-in for the C16 lidar: sends a settings packet (DIFOP) to port 2369 once a second and
 * point packets (MSOP) to port 2368 in real time, computed from its options.
 * dotnet run --project stubs/C16Sim -- [--to 127.0.0.1] [--from 127.0.0.1] [--rpm 600] [--mm 5000]
 *     [--intensity 100] [--dual] [--stamp <µs since the top of the hour>] [--seconds <n>]
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class C16Sim
{
    public string To = "127.0.0.1", From = "127.0.0.1";
    public int Rpm = 600, Mm = 5000, Intensity = 100;
    public bool Dual;
    public long Stamp = DateTime.UtcNow.Ticks / 10 % 3600000000L; // 默认为当前时间
    public double Seconds = double.PositiveInfinity;

    public static void Main(string[] args)
    {
        var sim = new C16Sim();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--to": sim.To = args[++i]; break;
                case "--from": sim.From = args[++i]; break;
                case "--rpm": sim.Rpm = int.Parse(args[++i]); break;
                case "--mm": sim.Mm = int.Parse(args[++i]); break;
                case "--intensity": sim.Intensity = int.Parse(args[++i]); break;
                case "--dual": sim.Dual = true; break;
                case "--stamp": sim.Stamp = long.Parse(args[++i]); break;
                case "--seconds": sim.Seconds = double.Parse(args[++i]); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }

        Console.WriteLine($"C16Sim {sim.From} -> {sim.To}, {sim.Rpm}rpm, {sim.Mm}mm, dual={sim.Dual}");
        sim.Run(CancellationToken.None);
    }

    /// <summary> Sends until Seconds have passed or stop is set; one packet every 24 firings of 50 µs. </summary>
    public void Run(CancellationToken stop)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(From), 0));
        var to = IPAddress.Parse(To);
        var clock = Stopwatch.StartNew();
        long packets = 0, difops = 0;
        while (!stop.IsCancellationRequested && clock.Elapsed.TotalSeconds < Seconds)
        {
            var us = clock.Elapsed.Ticks / 10;
            if (difops * 1000000 <= us)
            {
                udp.Send(Difop(Rpm), 1206, new IPEndPoint(to, 2369));
                difops++;
            }

            if (packets * 1200 > us)
            {
                Thread.Sleep(1);
                continue;
            }

            udp.Send(Msop((Stamp + packets * 1200) % 3600000000L), 1206, new IPEndPoint(to, 2368));
            packets++;
        }
    }

    public static byte[] Difop(int rpm)
    {
        var pack = new byte[1206];
        pack[8] = (byte) (rpm >> 8);
        pack[9] = (byte) rpm;
        return pack;
    }

    /// <summary> 12 blocks of two firings each, the first firing of the packet at the time stamp. </summary>
    public byte[] Msop(long stamp)
    {
        var pack = new byte[1206];
        var period = 60000000L / Rpm; // µs per rotation
        for (int nBlock = 0; nBlock < 12; nBlock++)
        {
            var idx = nBlock * 100;
            var azimuth = (stamp + nBlock * 100) % period * 36000 / period;
            pack[idx] = 0xFF;
            pack[idx + 1] = 0xEE;
            pack[idx + 2] = (byte) azimuth;
            pack[idx + 3] = (byte) (azimuth >> 8);
            for (int j = 0; j < 32; j++)
            {
                var at = idx + 4 + j * 3;
                pack[at] = (byte) (Mm * 2 / 5);
                pack[at + 1] = (byte) (Mm * 2 / 5 >> 8);
                pack[at + 2] = (byte) Intensity;
            }
        }

        BinaryPrimitives.WriteUInt32LittleEndian(pack.AsSpan(1200), (uint) stamp);
        pack[1204] = (byte) (Dual ? 0x39 : 0x37);
        return pack;
    }
}
