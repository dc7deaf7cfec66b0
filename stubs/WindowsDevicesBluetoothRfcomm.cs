// Stand-in for the WinRT RFCOMM service provider, for builds without Windows. There is no SDP
// record to advertise: the listener is reachable once bound. Not the real Windows API.
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Rfcomm;

public sealed class RfcommServiceId
{
    private readonly Guid _uuid;

    private RfcommServiceId(Guid uuid)
    {
        _uuid = uuid;
    }

    public static RfcommServiceId FromUuid(Guid uuid) => new(uuid);

    public string AsString() => _uuid.ToString("B");
}

public sealed class RfcommServiceProvider
{
    private RfcommServiceProvider(RfcommServiceId serviceId)
    {
        ServiceId = serviceId;
    }

    public RfcommServiceId ServiceId { get; }
    public IDictionary<uint, IBuffer> SdpRawAttributes { get; } = new Dictionary<uint, IBuffer>();

    public static Task<RfcommServiceProvider> CreateAsync(RfcommServiceId serviceId) =>
        Task.FromResult(new RfcommServiceProvider(serviceId));

    public void StartAdvertising(StreamSocketListener listener) { }

    public void StopAdvertising() { }
}
