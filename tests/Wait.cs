/*
 * Offers polling with a deadline, lock-guarded list copies, and two JPEG-shaped byte arrays of
 * different sizes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Tests
{
    // Waits for what the callbacks hand on, and the two JPEG files the stand-in camera serves.
    static class Wait
    {
        public static readonly byte[][] Jpegs = { Jpeg(0x11, 100), Jpeg(0x22, 3000) };

        static byte[] Jpeg(byte fill, int length)
        {
            var bytes = new byte[length];
            Array.Fill(bytes, fill);
            // JPEG start (FF D8) and end (FF D9) markers frame a body of one repeated fill byte.
            bytes[0] = 0xFF; bytes[1] = 0xD8; bytes[^2] = 0xFF; bytes[^1] = 0xD9;
            return bytes;
        }

        public static bool Until(Func<bool> done, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
                Thread.Sleep(50);
            // The condition is checked once more after the deadline, so one met just then still
            // passes.
            return done();
        }

        public static List<T> Snapshot<T>(List<T> list)
        {
            lock (list)
                return new List<T>(list);
        }
    }
}
