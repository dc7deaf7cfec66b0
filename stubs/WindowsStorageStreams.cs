// Stand-in for the WinRT data reader and writer over an RFCOMM socket, for builds without
// Windows: here the socket is a loopback TCP stream. Not the real Windows API.
using Windows.Foundation;

namespace Windows.Storage.Streams;

public enum InputStreamOptions
{
    None,
    Partial
}

public interface IBuffer
{
    uint Length { get; }
}

public interface IInputStream;

public interface IOutputStream;

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;
    public uint Length => (uint)Bytes.Length;
}

internal sealed class SocketStream(Stream stream) : IInputStream, IOutputStream
{
    public Stream Stream { get; } = stream;
}

public sealed class DataReader(IInputStream inputStream) : IDisposable
{
    private readonly Stream _stream = ((SocketStream)inputStream).Stream;
    private byte[] _unread = [];

    public InputStreamOptions InputStreamOptions { get; set; }

    /// <summary>
    /// Reads what has arrived, up to count bytes, and returns how many; 0 at the end of the stream.
    /// </summary>
    public AsyncOperation<uint> LoadAsync(uint count) => new(async ct =>
    {
        var chunk = new byte[count];
        int read = await _stream.ReadAsync(chunk, ct).ConfigureAwait(false);
        _unread = [.. _unread, .. chunk.AsSpan(0, read)];
        return (uint)read;
    });

    public void ReadBytes(byte[] value)
    {
        _unread.AsSpan(0, value.Length).CopyTo(value);
        _unread = _unread[value.Length..];
    }

    public void Dispose() { }
}

public sealed class DataWriter : IDisposable
{
    private readonly Stream? _stream;
    private readonly MemoryStream _pending = new();

    public DataWriter() { }

    public DataWriter(IOutputStream outputStream)
    {
        _stream = ((SocketStream)outputStream).Stream;
    }

    public void WriteByte(byte value) => _pending.WriteByte(value);

    public void WriteBytes(byte[] value) => _pending.Write(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer(_pending.ToArray());
        _pending.SetLength(0);
        return buffer;
    }

    /// <summary>
    /// Sends the written bytes and returns how many were sent.
    /// </summary>
    public AsyncOperation<uint> StoreAsync() => new(async ct =>
    {
        var bytes = _pending.ToArray();
        _pending.SetLength(0);
        await _stream!.WriteAsync(bytes, ct).ConfigureAwait(false);
        return (uint)bytes.Length;
    });

    public void Dispose() { }
}
