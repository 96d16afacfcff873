// Stand-in for Windows.Storage.Streams (IBuffer, DataReader, DataWriter), Windows.Security.Cryptography
// (CryptographicBuffer) and System.Runtime.InteropServices.WindowsRuntime (IBuffer.ToArray) for the
// net10.0 flavour; the real program uses the Windows SDK. Only the members the project calls.
#nullable disable
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] data;
        private int position;

        private DataReader(byte[] data) => this.data = data;

        public static DataReader FromBuffer(IBuffer buffer) => new(buffer.ToArray());

        public void ReadBytes(byte[] value)
        {
            if (value.Length > data.Length - position)
                throw new InvalidOperationException("The buffer holds fewer bytes than requested.");

            Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> bytes = new();

        public void WriteBytes(byte[] value) => bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new Dashboard.Stubs.ByteBuffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }

        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Only a ByteBuffer works here; any other IBuffer throws InvalidCastException, whereas the
        /// Windows extension copies from any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => ((Dashboard.Stubs.ByteBuffer)source).Data.ToArray();
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) =>
            new Dashboard.Stubs.ByteBuffer(Encoding.UTF8.GetBytes(value));
    }
}

namespace Dashboard.Stubs
{
    /// <summary>The stand-in's only IBuffer: a byte array.</summary>
    internal sealed class ByteBuffer(byte[] data) : IBuffer
    {
        internal byte[] Data { get; } = data;

        public uint Length => (uint)Data.Length;
    }
}
