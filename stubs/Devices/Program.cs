/*
 * Stand-in for the two devices the components talk to, on this machine:
 *   controller NAME...                                   answers the finder's SSDP search and broadcast line
 *   camera JPEG... [--port N] [--user U --password P]    serves the JPEG files over HTTP on 127.0.0.1
 * Each runs until it is ended.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Devices;

if (args.Length > 1 && args[0] == "controller")
{
    Controller.Start(args.Skip(1).ToArray());
    Console.WriteLine("controller answering on 127.0.0.1, UDP 1900 and 7070");
}
else if (args.Length > 1 && args[0] == "camera")
{
    string Option(string name) => Array.IndexOf(args, name) is int i and > 0 && i + 1 < args.Length ? args[i + 1] : null;
    var files = args.Skip(1).TakeWhile(a => !a.StartsWith("--")).Select(File.ReadAllBytes).ToArray();
    var camera = new Camera(files, int.Parse(Option("--port") ?? "8080"), Option("--user"), Option("--password"));
    Console.WriteLine("camera serving on http://127.0.0.1:" + camera.Port);
}
else
{
    Console.WriteLine("usage: controller NAME... | camera JPEG... [--port N] [--user U --password P]");
    return 1;
}
Thread.Sleep(Timeout.Infinite);
return 0;
