/*
 * Runs ArduinoTallyLight end to end against a device program that socat attaches to a
 * pseudo-terminal at a per-test path, and checks what that program prints on standard error.
 * StartDevice launches socat and waits for the link to appear, an output handler collects each
 * printed line into deviceLines, and LitPins replays those lines to work out which pins are on.
 * Connect has to run before any light call, because it starts the device, subscribes to
 * StatusChanged and waits for IsConnected. Dispose destroys the light before it kills the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NortaRix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives ArduinoTallyLight against the Firmata device stand-in behind socat. Needs the
    /// pty ioctl library in LD_PRELOAD, as test.sh sets it.
    /// </summary>
    public class TallyLightTests : IDisposable
    {
        /// <summary>
        /// A random eight-hex-digit suffix keeps pty links from different test instances from
        /// colliding. The connect-failure test appends "none" to get a path that no device creates.
        /// </summary>
        private readonly string port = "/tmp/ttyTally" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Appended from the stderr reader thread while holding a lock on the list itself.
        /// </summary>
        private readonly List<string> deviceLines = new List<string>();
        /// <summary>
        /// Statuses in the order StatusChanged raised them. The first test expects exactly one
        /// Connected entry.
        /// </summary>
        private readonly List<TallyLightConnectStatus> statuses = new List<TallyLightConnectStatus>();
        private Process device;
        private ArduinoTallyLight light;

        static TallyLightTests()
        {
            // Each light's send loop holds a pool thread; the runner's own threads must not starve it.
            ThreadPool.SetMinThreads(16, 16);
        }

        /// <summary>
        /// socat creates a raw pty with echo off at the port link and runs the device executable
        /// under mono on the other end. Standard error is redirected so the device's report lines
        /// can be read. The method returns once the link file exists, or fails the test after about
        /// five seconds.
        /// </summary>
        private void StartDevice()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmataDevice.exe");
            device = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + port + ",raw,echo=0 \"EXEC:mono " + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // This handler runs once per line, and a final time with null at end of stream, which
            // is skipped.
            device.ErrorDataReceived += (s, e) => { lock (deviceLines) if (e.Data != null) deviceLines.Add(e.Data); };
            device.BeginErrorReadLine();
            Assert.True(WaitFor(() => File.Exists(port), 5000));
        }

        private void StopDevice()
        {
            device.Kill();
            // Waiting for exit makes sure the pty is gone before a restart or a status check
            // relies on it.
            device.WaitForExit();
        }

        private static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            // Polls every 50 ms and checks the condition once more after the loop. The result
            // therefore reflects the final state even when time runs out. For 3000 ms that is 60
            // sleeps and up to 62 checks, and a condition that is already true returns at once.
            for (var waited = 0; !condition() && waited < milliseconds; waited += 50)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// The pins the device has switched on, from the lines it printed since it started.
        /// </summary>
        private int[] LitPins()
        {
            // SortedSet gives ascending, duplicate-free pins for AssertLit to compare. Lines are
            // replayed in print order: "pin 3 on" adds 3 and a later "pin 3 off" removes it. Lines
            // of any other shape, such as the four-word "pin 16 mode 1", are ignored.
            var lit = new SortedSet<int>();
            lock (deviceLines)
            {
                foreach (var parts in deviceLines.Select(l => l.Split(' ')).Where(p => p.Length == 3 && p[0] == "pin" && p[1] != "mode"))
                {
                    if (parts[2] == "on") lit.Add(int.Parse(parts[1])); else if (parts[2] == "off") lit.Remove(int.Parse(parts[1]));
                }
            }
            return lit.ToArray();
        }

        private void AssertLit(params int[] pins)
        {
            // The wait result is ignored, because the Assert.Equal that follows reports the actual
            // pins when they never matched. Expected pins must be given in ascending order.
            WaitFor(() => LitPins().SequenceEqual(pins), 3000);
            Assert.Equal(pins, LitPins());
        }

        private void Connect()
        {
            StartDevice();
            light = new ArduinoTallyLight(port, 16);
            // Subscribed before Init so that no status raised by the first attempt is missed.
            light.StatusChanged += (s, e) => { lock (statuses) statuses.Add(e.state); };
            light.Init();
            Assert.True(WaitFor(light.IsConnected, 10000));
        }

        public void Dispose()
        {
            // The light is destroyed while the device may still be running. A test may already
            // have stopped the device, hence the HasExited check.
            light?.Destory();
            if (device != null && !device.HasExited) StopDevice();
        }

        [Fact]
        public void ConnectsWhenTheDeviceAnswersAndRetriesWithoutOne()
        {
            Connect();
            Assert.Equal(new[] { TallyLightConnectStatus.Connected }, statuses.ToArray());
            // After connecting, the device must have seen pin 16 set to mode 1 and must have
            // answered a version query.
            Assert.True(WaitFor(() => deviceLines.Contains("pin 16 mode 1"), 3000));
            Assert.Contains("version query answered", deviceLines);

            var missing = new ArduinoTallyLight(port + "none", 16);
            var seen = new List<TallyLightConnectStatus>();
            missing.StatusChanged += (s, e) => { lock (seen) seen.Add(e.state); };
            missing.Init();
            // A light pointed at a missing port must keep retrying. Three statuses show a
            // Connecting between two ConnectErrors.
            Assert.True(WaitFor(() => seen.Count >= 3, 10000));
            missing.Destory();
            Assert.Equal(new[] { TallyLightConnectStatus.ConnectError, TallyLightConnectStatus.Connecting, TallyLightConnectStatus.ConnectError }, seen.Take(3).ToArray());
        }

        [Fact]
        public void LightsExactlyThePinsAskedForUpToTheTopPin()
        {
            Connect();
            // A single-pin Send leaves only that pin lit. The array form kept 16 from the single
            // send, and the next array replaced 2 and 5 with 9 while 16 stayed.
            light.Send(3);
            AssertLit(3);
            light.Send(14);
            AssertLit(14);
            light.Send(16);
            AssertLit(16);
            light.Send(new[] { 2, 5 }, null);
            AssertLit(2, 5, 16);
            light.Send(new[] { 9, 16 }, null);
            AssertLit(9, 16);
        }

        [Fact]
        public void ReconnectsAndRestoresTheRememberedPins()
        {
            Connect();
            light.Send(new[] { 3, 14 }, null);
            AssertLit(3, 14);
            StopDevice();
            // Killing the device closes the pty, and the light must report that as WriteError.
            Assert.True(WaitFor(() => light.GetConnectStatus() == TallyLightConnectStatus.WriteError, 3000));

            // Only the restarted device's lines count from here on. The light must reconnect
            // unaided, and after Send(5) pins 5 and 14 are lit, so 3 was replaced while 14 was
            // kept.
            lock (deviceLines) deviceLines.Clear();
            StartDevice();
            Assert.True(WaitFor(light.IsConnected, 15000));
            light.Send(5);
            AssertLit(5, 14);
        }

        [Fact]
        public void DestorySwitchesEveryPinOffAndCloses()
        {
            Connect();
            light.Send(new[] { 3, 14 }, null);
            AssertLit(3, 14);
            // Destory must leave no pin lit, with Closed as the last status raised.
            light.Destory();
            Assert.True(WaitFor(() => light.GetConnectStatus() == TallyLightConnectStatus.Closed, 3000));
            AssertLit();
            Assert.Equal(TallyLightConnectStatus.Closed, statuses.Last());
        }
    }
}
