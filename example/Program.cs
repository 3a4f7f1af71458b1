/*
 * Does the host's part, as the JavaScript app would: creates a component, sets its callbacks,
 * starts it, prints what comes back and stops it.
 *   find [SECONDS]
 *   video2 URL [USER PASSWORD]
 *   video URL mjpeg|boundary [USER PASSWORD]
 */
using System;
using System.IO;
using System.Threading;
using NativeMiniserverFinder;
using NativeVideoProxy;

int frames = 0;
void ShowFrame(string b64String)
{
    byte[] jpeg = Convert.FromBase64String(b64String);
    File.WriteAllBytes("frame.jpg", jpeg);
    Console.WriteLine("frame " + Interlocked.Increment(ref frames) + ": " + jpeg.Length + " bytes");
}
string Arg(int i) => args.Length > i ? args[i] : null;

switch (Arg(0))
{
    case "find":
        var finder = new MSFinder();
        finder.setLogCallback(msg => Console.WriteLine(msg));
        finder.startFinder((name, ip) => Console.WriteLine("found: " + name + " at " + ip));
        Thread.Sleep(1000 * int.Parse(Arg(1) ?? "5"));
        finder.stopFinder(finished => Console.WriteLine("stop callback: " + finished));
        break;
    case "video2" when args.Length > 1:
        var proxy2 = new VideoProxy2();
        proxy2.setLogCallback(msg => Console.WriteLine(msg));
        proxy2.startStream(args[1], Arg(2), Arg(3), false, ShowFrame);
        Thread.Sleep(3000);
        proxy2.stopStream();
        Console.WriteLine("stopped");
        break;
    case "video" when args.Length > 2:
        var proxy = new VideoProxy();
        proxy.setLogCallback(msg => Console.WriteLine(msg));
        proxy.startStream(args[1], Arg(3), Arg(4), args[2] == "mjpeg", ShowFrame);
        Thread.Sleep(3000);
        proxy.stopStream();
        Console.WriteLine("stopped");
        break;
    default:
        Console.WriteLine("usage: find [SECONDS] | video2 URL [USER PASSWORD] | video URL mjpeg|boundary [USER PASSWORD]");
        return 1;
}
return 0;
