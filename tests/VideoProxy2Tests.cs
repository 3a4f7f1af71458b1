using System;
using System.Collections.Generic;
using System.Threading;
using Devices;
using NativeVideoProxy;
using Xunit;

namespace Tests
{
    public class VideoProxy2Tests
    {
        static (VideoProxy2 proxy, List<byte[]> frames) Start(string url, string user = null, string pwd = null)
        {
            var proxy = new VideoProxy2();
            var frames = new List<byte[]>();
            // isMJPEG is always false here, yet stream URLs still go to MJPEGDecoder, because
            // startStream replaces the flag with what the content type says.
            proxy.startStream(url, user, pwd, false, b64 => { lock (frames) frames.Add(Convert.FromBase64String(b64)); });
            return (proxy, frames);
        }

        [Fact]
        public void MjpegStreamBehindLoginHandsOnFilesInTurn()
        {
            var camera = new Camera(Wait.Jpegs, user: "admin", password: "secret");
            var (proxy, frames) = Start("http://127.0.0.1:" + camera.Port + "/?action=stream", "admin", "secret");
            Assert.True(Wait.Until(() => Wait.Snapshot(frames).Count >= 4));
            proxy.stopStream();
            var got = Wait.Snapshot(frames);
            // The header probe and the decoder each open their own connection, and the camera
            // starts every connection at file 0. So frames alternate between files 0 and 1, as
            // long as Wait.Jpegs holds two files with no FF D9 before their end.
            for (int i = 0; i < 4; i++)
                Assert.Equal(Wait.Jpegs[i % 2], got[i]);
        }

        [Fact]
        public void SnapshotIsPolledUntilStopped()
        {
            var camera = new Camera(Wait.Jpegs);
            var (proxy, frames) = Start("http://127.0.0.1:" + camera.Port + "/?action=snapshot");
            Assert.True(Wait.Until(() => Wait.Snapshot(frames).Count >= 4));
            proxy.stopStream();
            var got = Wait.Snapshot(frames);
            // Order is not checked, because the camera's snapshot counter is shared by all
            // connections and the header probe also takes one file.
            Assert.Contains(Wait.Jpegs[0], got);
            Assert.Contains(Wait.Jpegs[1], got);

            // The pause lets a download still under way at the stop deliver its frame; after that,
            // the count must not grow.
            Thread.Sleep(500);
            int count = Wait.Snapshot(frames).Count;
            Thread.Sleep(500);
            Assert.Equal(count, Wait.Snapshot(frames).Count);
        }

        [Fact]
        public void RestartRightAfterStopLeavesOneLoop()
        {
            var camera = new Camera(Wait.Jpegs);
            string url = "http://127.0.0.1:" + camera.Port + "/?action=snapshot";
            int calls = 0, inside = 0, overlaps = 0;
            // inside counts callbacks running at the same time. One loop waits for each of its
            // callbacks to finish, so an overlap means two loops are running.
            ImageCallback slow = b64 =>
            {
                if (Interlocked.Increment(ref inside) > 1)
                    Interlocked.Increment(ref overlaps);
                Interlocked.Increment(ref calls);
                Thread.Sleep(100);
                Interlocked.Decrement(ref inside);
            };
            var proxy = new VideoProxy2();
            proxy.startStream(url, null, null, false, slow);
            Assert.True(Wait.Until(() => calls > 0));
            proxy.stopStream();
            proxy.startStream(url, null, null, false, slow);
            // The frame the old loop had under way may still overlap the new loop's first ones.
            Assert.True(Wait.Until(() => calls > 3));
            // Ten more calls of 100 ms each with no overlap show that only the new loop is left.
            overlaps = 0;
            Assert.True(Wait.Until(() => calls > 13));
            proxy.stopStream();
            Assert.Equal(0, overlaps);
        }

        [Fact]
        public void UnreachableUrlLogsException()
        {
            var proxy = new VideoProxy2();
            var log = new List<string>();
            proxy.setLogCallback(msg => { lock (log) log.Add(msg); });
            // Nothing is expected to listen on port 1, so the header probe fails and
            // downloadRemoteFile logs the error before isMJPEG matters.
            proxy.startStream("http://127.0.0.1:1/?action=stream", null, null, true, b64 => { });
            Assert.True(Wait.Until(() => Wait.Snapshot(log).Exists(m => m.StartsWith("VideoProxy: Exception: "))));
        }
    }
}
