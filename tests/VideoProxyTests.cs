/*
 * Drives VideoProxy against a local Camera on a loopback port: each test starts a stream, waits
 * with Wait.Until for callback output, then stops it, reading callback-filled lists only through
 * Wait.Snapshot under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Devices;
using NativeVideoProxy;
using Xunit;

namespace Tests
{
    public class VideoProxyTests
    {
        static readonly Camera LoginCamera = new Camera(Wait.Jpegs, user: "admin", password: "secret");

        /// <summary>
        /// Returns every frame collected by the time the stream stops, so the list can hold more
        /// than count; each base64 frame is decoded back to bytes for comparison.
        /// </summary>
        static List<byte[]> FirstFrames(string path, bool isMJPEG, int count)
        {
            var proxy = new VideoProxy();
            var frames = new List<byte[]>();
            proxy.startStream("http://127.0.0.1:" + LoginCamera.Port + path, "admin", "secret", isMJPEG, b64 => { lock (frames) frames.Add(Convert.FromBase64String(b64)); });
            Assert.True(Wait.Until(() => Wait.Snapshot(frames).Count >= count));
            proxy.stopStream();
            return Wait.Snapshot(frames);
        }

        [Theory]
        [InlineData("/?action=stream", true)]
        [InlineData("", false)]
        public void StreamBehindLoginHandsOnFilesInTurn(string path, bool isMJPEG)
        {
            // Frames must alternate Jpegs[0], Jpegs[1], Jpegs[0], Jpegs[1], whether read as an
            // MJPEG stream or from the root path.
            var got = FirstFrames(path, isMJPEG, 4);
            for (int i = 0; i < 4; i++)
                Assert.Equal(Wait.Jpegs[i % 2], got[i]);
        }

        [Fact]
        public void SnapshotThroughBoundaryGivesPictures()
        {
            // Only membership is checked, since either file may come first.
            var got = FirstFrames("/?action=snapshot", false, 2);
            Assert.Contains(got[0], Wait.Jpegs);
            Assert.Contains(got[1], Wait.Jpegs);
        }

        [Fact]
        public void StartReturnsAtOnceStopEndsFramesAndLogs()
        {
            var camera = new Camera(Wait.Jpegs);
            var proxy = new VideoProxy();
            var log = new List<string>();
            int frames = 0;
            proxy.setLogCallback(msg => { lock (log) log.Add(msg); });
            var watch = Stopwatch.StartNew();
            proxy.startStream("http://127.0.0.1:" + camera.Port + "/?action=stream", null, null, true, b64 => Interlocked.Increment(ref frames));
            // Start must return within a second, so frames are fetched off the calling thread.
            Assert.True(watch.ElapsedMilliseconds < 1000);

            Assert.True(Wait.Until(() => frames >= 2));
            proxy.stopStream();
            // The first pause lets in-flight frames land; the count must then stay fixed through
            // the second pause.
            Thread.Sleep(500);
            int count = frames;
            Thread.Sleep(500);
            Assert.Equal(count, frames);
            Assert.Contains(Wait.Snapshot(log), m => m.StartsWith("Loaded image from stream: "));
        }
    }
}
