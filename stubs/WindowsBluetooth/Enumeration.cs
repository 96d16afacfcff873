// Stand-in for Windows device information and pairing (Windows.Devices.Enumeration) for the net10.0
// flavour; the real program uses the Windows SDK. Only the members the project calls. The box asks
// for ConfirmOnly pairing and stays paired until it is unpaired.
#nullable disable
using Dashboard.Stubs;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

[Flags]
public enum DevicePairingKinds : uint
{
    None = 0,
    ConfirmOnly = 1,
    ProvidePin = 4
}

public enum DevicePairingResultStatus { Paired, NotPaired, AlreadyPaired, RequiredHandlerNotRegistered, RejectedByHandler }

public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired }

public sealed class DevicePairingResult
{
    internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;

    public DevicePairingResultStatus Status { get; }
}

public sealed class DeviceUnpairingResult
{
    internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) => Status = status;

    public DeviceUnpairingResultStatus Status { get; }
}

public sealed class DeviceInformation
{
    internal DeviceInformation(SimulatedBox box) => Pairing = new DeviceInformationPairing(box);

    public DeviceInformationPairing Pairing { get; }

    /// <summary>Known boxes only (advertising or not); null for any other id.</summary>
    public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId) =>
        Op.Run(() => SimulatedBox.Find(known => known.DeviceId == deviceId) is { } box ? new DeviceInformation(box) : null);
}

public sealed class DeviceInformationPairing
{
    private readonly SimulatedBox box;

    internal DeviceInformationPairing(SimulatedBox box)
    {
        this.box = box;
        Custom = new DeviceInformationCustomPairing(box);
    }

    public bool IsPaired => box.IsPaired;

    /// <summary>
    /// CanPair is always true in this stub; on Windows it depends on whether the device can be
    /// paired.
    /// </summary>
    public bool CanPair => true;

    public DeviceInformationCustomPairing Custom { get; }

    public IAsyncOperation<DeviceUnpairingResult> UnpairAsync() =>
        Op.Run(() => new DeviceUnpairingResult(box.SetPaired(false)
            ? DeviceUnpairingResultStatus.Unpaired
            : DeviceUnpairingResultStatus.AlreadyUnpaired));
}

public sealed class DeviceInformationCustomPairing
{
    private readonly SimulatedBox box;

    internal DeviceInformationCustomPairing(SimulatedBox box) => this.box = box;

    public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

    /// <summary>Raises PairingRequested (ConfirmOnly) on a thread-pool thread; paired only when a handler accepts.</summary>
    public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported) =>
        Op.Run(() =>
        {
            if (box.IsPaired)
                return new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired);
            if (!pairingKindsSupported.HasFlag(DevicePairingKinds.ConfirmOnly))
                return new DevicePairingResult(DevicePairingResultStatus.NotPaired);
            if (PairingRequested is not { } handler)
                return new DevicePairingResult(DevicePairingResultStatus.RequiredHandlerNotRegistered);

            var args = new DevicePairingRequestedEventArgs(DevicePairingKinds.ConfirmOnly);
            // The handler runs synchronously here and gets no deferral, so only an Accept made
            // before it returns counts; on Windows a handler can take a deferral and accept later.
            handler(this, args);
            if (!args.Accepted)
                return new DevicePairingResult(DevicePairingResultStatus.RejectedByHandler);

            return new DevicePairingResult(box.SetPaired(true)
                ? DevicePairingResultStatus.Paired
                : DevicePairingResultStatus.AlreadyPaired);
        });
}

public sealed class DevicePairingRequestedEventArgs
{
    internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind) => PairingKind = pairingKind;

    internal bool Accepted { get; private set; }

    public DevicePairingKinds PairingKind { get; }

    public void Accept() => Accepted = true;
}
