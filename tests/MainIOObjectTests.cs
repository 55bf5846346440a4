using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The driver binds fixed ports and has no stop: one driver serves every test, one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeishenC16.Tests
{
    public class MainIOObjectTests
    {
        /// <summary>
        /// Expected altitude for each point index k % 16. The values alternate between negative and
        /// positive degrees.
        /// </summary>
        private static readonly float[] Altitudes = {-15, 1, -13, 3, -11, 5, -9, 7, -7, 9, -5, 11, -3, 13, -1, 15};
        /// <summary>
        /// Started once, when the class is first used, and then shared by all streaming tests.
        /// </summary>
        private static readonly MainIOObject Driver = StartDriver();

        private static MainIOObject StartDriver()
        {
            var driver = new MainIOObject();
            driver.Start("127.0.0.1");
            return driver;
        }

        /// <summary> Runs the lidar stand-in until done holds or the seconds pass, and says whether it held. </summary>
        private static bool Feed(C16Sim sim, Func<bool> done, double seconds = 5)
        {
            using var stop = new CancellationTokenSource();
            var sending = Task.Run(() => sim.Run(stop.Token));
            var held = SpinWait.SpinUntil(done, TimeSpan.FromSeconds(seconds));
            stop.Cancel();
            sending.Wait();
            Thread.Sleep(200); // lets the driver read what is still queued
            return held;
        }

        [Fact]
        public void ThDiff_WrapsTheDifference()
        {
            // The difference is taken the short way round 0/360: from 359 to 1 is 2, not -358.
            Assert.Equal(2, MainIOObject.ThDiff(1, 359), 3);
            Assert.Equal(-2, MainIOObject.ThDiff(359, 1), 3);
        }

        [Fact]
        public void Stuck_MovesCachedTickForFiveSeconds()
        {
            var io = new MainIOObject();
            long Moved()
            {
                var before = io.CachedTick;
                Thread.Sleep(200);
                return io.CachedTick - before;
            }

            var clock = Stopwatch.StartNew();
            io.Stuck();
            Assert.True(clock.ElapsedMilliseconds < 100);
            if (Moved() == 0) // Sin(end.Ticks) * 100 truncated to 0: another call has another end
            {
                clock.Restart();
                io.Stuck();
            }

            // Both sleeps are timed from the last Stuck call: CachedTick still moves at 4 s and
            // has stopped by 5.5 s.
            Thread.Sleep(4000 - (int) clock.ElapsedMilliseconds);
            Assert.NotEqual(0, Moved());
            Thread.Sleep(5500 - (int) clock.ElapsedMilliseconds);
            Assert.Equal(0, Moved());
        }

        [Fact]
        public void Streaming_PublishesFramesOfThePointsSent()
        {
            foreach (var mirror in new[] {false, true})
            {
                Driver.mirror = mirror;
                int frames = Driver.frame, scans = Driver.scanC;
                Assert.True(Feed(new C16Sim {Mm = 4000, Intensity = 77},
                    () => Driver.ScanInterval == 100 && Driver.frame > frames + 3));
                Assert.True(Driver.scanC > scans);
                var points = Driver.cachedLidar;
                Assert.InRange(points.Length, 30000, 32000); // one rotation: 2000 firings of 16
                for (int k = 0; k < points.Length; k++)
                {
                    Assert.Equal(4000, points[k].d);
                    Assert.Equal(77, points[k].intensity);
                    Assert.Equal(mirror ? -Altitudes[k % 16] : Altitudes[k % 16], points[k].altitude);
                    Assert.InRange(points[k].azimuth, mirror ? -180 : -540, mirror ? 180 : -180);
                }
            }

            Driver.mirror = false;
        }

        [Fact]
        public void Streaming_ARpmChangeReachesScanInterval()
        {
            Assert.True(Feed(new C16Sim(), () => Driver.ScanInterval == 100));
            // At 600 rpm a rotation takes 100000 µs, and ScanInterval is expected to be 100. At
            // 1200 rpm it takes 50000 µs, and 50 is expected.
            Assert.True(Feed(new C16Sim {Rpm = 1200}, () => Driver.ScanInterval == 50));
        }

        [Fact]
        public void Streaming_SkipsPacketsFromAnotherSender()
        {
            var frames = Driver.frame;
            Assert.True(Feed(new C16Sim(), () => Driver.frame > frames + 1));
            frames = Driver.frame;
            Assert.False(Feed(new C16Sim {From = "127.0.0.2"}, () => Driver.frame != frames, 2));
        }

        [Fact]
        public void Streaming_KeepsFullFramesAcrossTheHour()
        {
            var frames = Driver.frame;
            var skipped = 0;
            // Stamps begin one second before the hour; ten frames on, the rollover lies behind.
            Assert.True(Feed(new C16Sim {Stamp = 3599000000L}, () =>
            {
                // Records the gap between scanC and frame before the rollover. The stamps wrap
                // about 1 s (ten 100 ms rotations) in. An unchanged gap at the end means no extra
                // scans were skipped across the hour.
                if (Driver.frame <= frames + 3) skipped = Driver.scanC - Driver.frame;
                return Driver.frame > frames + 18;
            }));
            Assert.Equal(skipped, Driver.scanC - Driver.frame);
            Assert.InRange(Driver.cachedLidar.Length, 30000, 32000);
        }

        [Fact]
        public void Start_RetriesUntilSingleReturn()
        {
            var frames = Driver.frame;
            Assert.False(Feed(new C16Sim {Dual = true}, () => Driver.frame != frames, 2.5));
            Assert.True(Feed(new C16Sim(), () => Driver.frame > frames + 2));
        }
    }
}
