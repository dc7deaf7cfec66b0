// Stand-in for the WinRT socket listener and socket of an RFCOMM service, for builds without
// Windows: each RFCOMM connection is a TCP connection on 127.0.0.1 at LoopbackPort. Not the real
// Windows API.
using System.Net;
using System.Net.Sockets;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName(string displayName)
    {
        public string DisplayName { get; } = displayName;
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        BluetoothEncryptionAllowNullAuthentication
    }

    public sealed class StreamSocketInformation(HostName? remoteHostName)
    {
        public HostName? RemoteHostName { get; } = remoteHostName;
    }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly SocketStream _stream;

        internal StreamSocket(TcpClient tcp)
        {
            _tcp = tcp;
            _stream = new SocketStream(tcp.GetStream());
            Information = new StreamSocketInformation(new HostName(tcp.Client.RemoteEndPoint?.ToString() ?? string.Empty));
        }

        public IInputStream InputStream => _stream;
        public IOutputStream OutputStream => _stream;
        public StreamSocketInformation Information { get; }

        public void Dispose() => _tcp.Dispose();
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
    {
        public StreamSocket Socket { get; } = socket;
    }

    public sealed class StreamSocketListener : IDisposable
    {
        /// <summary>
        /// The loopback TCP port that stands for the RFCOMM channel.
        /// </summary>
        public static int LoopbackPort { get; set; } = 19843;

        private TcpListener? _tcpListener;

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs>? ConnectionReceived;

        /// <summary>
        /// This stub ignores the service name and protection level and listens on loopback TCP,
        /// unlike WinRT, which binds an RFCOMM service and returns IAsyncAction.
        /// </summary>
        public Task BindServiceNameAsync(string serviceName, SocketProtectionLevel protectionLevel)
        {
            _tcpListener = new TcpListener(IPAddress.Loopback, LoopbackPort);
            _tcpListener.Start();
            _ = AcceptLoopAsync(_tcpListener);
            return Task.CompletedTask;
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Disposing the listener ends the loop.
                    return;
                }
                ConnectionReceived?.Invoke(this, new StreamSocketListenerConnectionReceivedEventArgs(new StreamSocket(tcp)));
            }
        }

        public void Dispose() => _tcpListener?.Stop();
    }
}
