/*
 * Stand-in for the Windows Runtime stream and buffer types and their .NET bridges: an input
 * stream is a datagram's bytes, an output stream sends what was written as one datagram on
 * flush, and a buffer is a byte array, encoded as standard base64.
 */
using System;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IInputStream { }
    public interface IOutputStream { }
    public interface IBuffer { }

    internal sealed class DatagramStream : System.IO.MemoryStream, IInputStream, IOutputStream
    {
        readonly Action<byte[]> send;

        public DatagramStream(byte[] received) : base(received) { }

        public DatagramStream(Action<byte[]> send) { this.send = send; }

        public override void Flush()
        {
            if (send != null && Length > 0)
                send(ToArray());
            SetLength(0);
        }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => (Stream)windowsRuntimeStream;

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream) => (Stream)windowsRuntimeStream;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(((ByteBuffer)buffer).Bytes);
    }
}
