/*
 * Connects to one 16-channel lidar over UDP, reads its motor speed from settings packets and turns
 * point-data packets into frames of 3D points. The public Start(string) runs the private Start on
 * a background thread and restarts it one second after any exception. The private Start first
 * blocks for one settings packet to set ScanInterval. It then receives point packets, converts
 * their hour-wrapping microsecond stamps into a running time pTime, and splits each of 12 blocks
 * into two 16-point firings. RecordFrame sends each firing to lastFrame or newFrame. Once pTime
 * passes 1.3 intervals beyond ticLast, lastFrame is published through cachedLidar and Output, and
 * the lists shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LidarController;
using Medulla.Types;

namespace LeishenC16
{
    class MainIOObject : Lidar3DIOObject
    {
        /// <summary>
        /// Point and settings packets from any other sender address are logged or skipped.
        /// </summary>
        private string _targetIp;
        private const int MsopPort = 2368; // 点云包端口
        private const int DifopPort = 2369; // 设备参数包端口
        /// <summary>
        /// Read big-endian from bytes 8 and 9 of the settings packet.
        /// </summary>
        [IOObjectMonitor] private int _motSpd; // 电机转速
        private int _returnMode; // 回波模式

        /// <summary>
        /// For example, 600 rpm gives 60 / 600 * 1000 = 100 ms; the timing code multiplies by 1000
        /// to work in microseconds.
        /// </summary>
        [IOObjectMonitor] public double ScanInterval; // 预期扫描时间（毫秒），根据电机调速设置而计算
        [IOObjectMonitor] public double RealInterval; // 实际扫描时间
        [IOObjectMonitor] public long CachedTick = 0; // 用于阻断
        private long _startHour; // 雷达时间暂存

        /// <summary> 雷达仰角表 </summary>
        private readonly float[] _altitudeTable =
        {
            -15, 1, -13, 3, -11, 5, -9, 7, -7, 9, -5, 11, -3, 13, -1, 15
        };

        public MainIOObject()
        {
        }

        [IOObjectUtility]
        public void Stuck()
        {
            // Spins on a pool thread for five seconds. Because end is fixed, every pass adds the
            // same amount, Sin(end.Ticks) * 100 truncated, to CachedTick.
            _ = Task.Factory.StartNew(() =>
            {
                var end = DateTime.Now;
                while (end.AddSeconds(5) > DateTime.Now)
                {
                    CachedTick += (long) (Math.Sin(end.Ticks) * 100);
                }
            });
        }

        /// <summary>
        /// Wraps the difference into about -180..180 degrees, so th1 = 1 and th2 = 359 give -358 -
        /// (-1 * 360) = 2.
        /// </summary>
        public static float ThDiff(float th1, float th2) => (float) (th1 - th2 -
                                                                     Math.Round((th1 - th2) / 360)
                                                                     * 360);

        /// <summary>
        /// Runs until an exception escapes, which releases both ports. The caller's thread then
        /// calls it again, which binds both ports anew.
        /// </summary>
        private void Start()
        {
            //udp socket
            Console.WriteLine("RSLidar16 MSOP Starting...");
            using UdpClient udpClientMSOP = new UdpClient();
            byte[] pack;
            udpClientMSOP.Client.Bind(new IPEndPoint(IPAddress.Any, MsopPort));

            var RemoteIpEndPointMsop = new IPEndPoint(IPAddress.Any, MsopPort);
            Console.WriteLine($"RSLidar16 starts streaming on port {MsopPort}");

            //for HOST to listen to device information packets              
            Console.WriteLine("LeishenC16 DIFOP Starting...");
            using var difopClient = new UdpClient();
            difopClient.Client.Bind(new IPEndPoint(IPAddress.Any, DifopPort));
            // Receive overwrites this with the actual sender, so the initial address and port only
            // fill the ref slot.
            var difopSendEndPoint = new IPEndPoint(IPAddress.Any, DifopPort);
            // Blocks until the target sends a settings packet, so ScanInterval is known before any
            // point timing is computed.
            Receive_DIFOP();
            long lastTic = 0;
            long ticLast = 0;
            var lastFrame = new List<LidarPoint3D>();
            long ticNew = 0;
            var newFrame = new List<LidarPoint3D>();
            // -1 marks that no stamp has been seen; pTime is a running device time in microseconds
            // that does not wrap at the hour.
            long prevTic = -1;
            long pTime = 0;
            while (true)
            {
                pack = udpClientMSOP.Receive(ref RemoteIpEndPointMsop);
                if (RemoteIpEndPointMsop.Address.ToString() != _targetIp || pack.Length != 1206)
                {
                    Console.WriteLine(
                        $"Invalid UDP package received! from ip:{RemoteIpEndPointMsop.Address.ToString()} pckl:{pack.Length}");
                    continue;
                }

                //It is in the 1200th byte, with a length of 4 bytes.
                //Unit is microseconds.
                //Accumulated from the top of the hour.
                if (pack[1204] == 0x39)
                {
                    Console.WriteLine("* Return mode not single return!");
                    throw new Exception("Only single return supported");
                }

                var tic = pack[1203] * 16777216L +
                          pack[1202] * 65536L +
                          pack[1201] * 256 +
                          pack[1200];
                // The first packet adds zero, and pTime then grows by the gap between consecutive
                // stamps.
                if (prevTic < 0) prevTic = tic;
                if (tic >= prevTic) pTime += (tic - prevTic);
                else
                {
                    // A backward jump under 10 s is treated as reordering and subtracted. A larger
                    // one is an hour rollover: with a previous stamp of 3599999000 and tic = 500,
                    // pTime grows by 500 + 3600000000 - 1 - 3599999000 = 1499.
                    if (prevTic - tic < 10000000L)
                        pTime -= (prevTic - tic);
                    else pTime += (tic + 3600000000L - 1 - prevTic);
                }

                prevTic = tic;

                //data area of each packet is from byte 0 to byte 1199.
                //Data area is divided into 12 data blocks, 100 bytes for each data block.
                int idx = 0; // An offset for recording the data position by indexing the packet
                // Declared outside the loop so the last block, which has no next block, reuses the
                // previous block's azimuth spacing.
                float offset = 0;
                for (int nBlock = 0; nBlock < 12; nBlock++) //data blocks loop
                {
                    idx = nBlock * 100;
                    idx += 2; // flag of data block = 2 bytes
                    // Azimuth is little-endian in hundredths of a degree, so bytes 0x10, 0x27 give
                    // 10000 * 0.01 = 100 degrees.
                    var currentP = new CacheData
                        {azimuth = (pack[idx + 1] * 256 + pack[idx]) * 0.01f};
                    // True for blocks 0 to 10 only; for block 11, idx is 1102 and 1202 reaches
                    // past the data area.
                    if (idx + 100 < 1200)
                    {
                        var nextP = (pack[idx + 100 + 1] * 256 + pack[idx + 100]) * 0.01f;
                        offset = ThDiff(nextP, currentP.azimuth);
                    }

                    idx += 2; //the azimuth of a data block = 2 bytes

                    // 处理插值点
                    if (RecordFrame(ref currentP))
                    {
                        SetData();
                        // The second 16-channel firing gets the midpoint azimuth between this
                        // block and the next. It is read only when the first firing was accepted.
                        currentP.azimuth += offset / 2;
                        if (currentP.azimuth > 360) currentP.azimuth -= 360;
                        if (RecordFrame(ref currentP))
                        {
                            SetData();
                        }
                    }

                    // Reads through the captured idx and advances it by 48 per call, so a second
                    // call reads the second firing sequence.
                    void SetData()
                    {
                        //each data block includes 32 channels of firing data, 16 per firing sequence
                        for (int j = 0; j < 16; j++)
                        {
                            //Distance data of each channel comes from the actual measurement.
                            //Intensity data of each channel comes from the actual measurement.
                            var point = new LidarPoint3D
                            {
                                azimuth = (mirror
                                              ? currentP.azimuth
                                              : -currentP.azimuth) -
                                          180,
                                altitude = mirror
                                    ? -_altitudeTable[j]
                                    : _altitudeTable[j],
                                d =
                                    (pack[idx + 1] * 256 + pack[idx]) *
                                    2.5f, //distance of single channel = 2 bytes
                                intensity = pack[idx + 2],
                            };
                            idx += 3;
                            currentP.target.Add(point);
                        }
                    }
                }

                // Fires once pTime is more than 1.3 expected intervals past the current frame's
                // start, so that frame can no longer receive points.
                if (pTime - ticLast > ScanInterval * 1.3 * 1000)
                {
                    // 开始新的一帧
                    var delta = 1;
                    // Counts skipped rotations: with a 100 ms interval and a 300000 µs gap, delta
                    // becomes Round(300000 / 100000) = 3.
                    if (lastTic != 0 && ticLast - lastTic > this.ScanInterval * 1000 * 1.3f)
                        delta = (int) Math.Round((ticLast - lastTic) / (this.ScanInterval * 1000));
                    scanC += delta;
                    frame++;

                    cachedLidar = lastFrame.ToArray();
                    Output();
                    this.RealInterval = (ticLast - lastTic) / 1000d;
                    lastFrame = newFrame;
                    newFrame = new List<LidarPoint3D>();
                    lastTic = ticLast;
                    ticLast = ticNew;

                    // Refreshes the motor speed on a separate thread whenever scanC lands on a
                    // multiple of 10. A refresh still waiting when the ports are released ends
                    // quietly.
                    if (scanC % 10 == 0)
                        new Thread(() =>
                        {
                            try { Receive_DIFOP(); }
                            catch (ObjectDisposedException) { }
                            catch (SocketException) { }
                        }).Start();
                }
            }

            #region 回调

            void Receive_DIFOP()
            {
                while (true)
                {
                    var difopPack = difopClient.Receive(ref difopSendEndPoint);
                    if (difopSendEndPoint.Address.ToString() != _targetIp)
                    {
                        Console.WriteLine("Wrong IP! Trying agian...");
                        continue;
                    }

                    Console.WriteLine(
                        $"Received DIFOP from {difopSendEndPoint.Address} on port {difopSendEndPoint.Port}");
                    _motSpd = difopPack[8] * 256 + difopPack[9];
                    Console.WriteLine($"电机转速{_motSpd}rpm");
                    ScanInterval = (60f / _motSpd) * 1000;
                    break;
                }
            }

            // Estimates when the rotation that produced this firing began, as pTime minus the time
            // the azimuth takes at the expected speed. It then sets pnt.target and returns whether
            // the firing should be kept.
            bool RecordFrame(ref CacheData pnt)
            {
                pnt.target = lastFrame;
                var ticP = pTime - (long) (pnt.azimuth / 360f * ScanInterval * 1000);
                if (ticLast == 0)
                {
                    ticLast = ticP;
                    return true;
                }

                // With a 100 ms interval and ticLast = 1000000, a start between 990000 and 1010000
                // belongs to the current frame.
                if (ticLast - ScanInterval * 1000 * 0.1 < ticP &&
                    ticP < ticLast + ScanInterval * 1000 * 0.1)
                    return true;
                // A start beyond 1130000 means timing was lost. Both frames are cleared, ticLast
                // jumps to the new start and the firing is dropped.
                if (ticP > ticLast + ScanInterval * 1000 * 1.3)
                {
                    ticLast = ticP;
                    pnt.target.Clear();
                    newFrame.Clear();
                    return false;
                }

                pnt.target = newFrame;
                // Starts earlier than 970000 are stale and dropped. Starts after 1030000 mark the
                // next rotation, whose start becomes ticLast when the frame shifts.
                if (ticP < ticLast - ScanInterval * 1000 * 0.3) return false;
                if (ticP > ticLast + ScanInterval * 1000 * 0.3)
                {
                    ticNew = ticP;
                }

                return true;
            }

            #endregion
        }

        public void Start(string ip)
        {
            Console.WriteLine("LeishenC16 on " + ip);
            _targetIp = ip;
            // Retries forever, so a failed connection or unsupported return mode is logged and
            // attempted again every second.
            new Thread(() =>
            {
                Console.WriteLine("Try LeishenC16");
                while (true)
                {
                    try
                    {
                        this.is3D = true;
                        this.Start();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("msg:" + e.Message + ", stack:" + e.StackTrace);
                        Thread.Sleep(1000);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Passed by ref so RecordFrame can choose the list that SetData appends to.
        /// </summary>
        private struct CacheData
        {
            public List<LidarPoint3D> target;
            public float azimuth;
        }
    }
}
