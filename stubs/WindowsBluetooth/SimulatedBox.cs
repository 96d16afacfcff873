// Stand-in for the measuring box itself, behind the Windows Bluetooth stand-in of the net10.0
// flavour; the real program talks to a real box through the Windows SDK. The box
// advertises, keeps its GATT table as stored text and acts on a few writes (authentication, Wi-Fi,
// OTA). Tests drive it through Read, Write, Notify and DropLink.
#nullable enable
using System.Security.Cryptography;
using System.Text;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth;

public sealed class SimulatedBox : IDisposable
{
    public const string DefaultSharedSecret = "YOUR_AUTH_SHARED_SECRET";

    /// <summary>One lock for every box, link and characteristic of the stand-in.</summary>
    internal static readonly object Sync = new();

    private static readonly List<SimulatedBox> Boxes = new();

    /// <summary>
    /// "suffix-group=initial text" per characteristic; its UUID is 7d9880{suffix}-{group}-474b-a4cb-9e36fe820a3c
    /// and each group is one service.
    /// </summary>
    private static readonly string[] Table =
    {
        "41-2c70=", "42-2c70=", "43-2c70=0",
        "41-2c7c=10", "42-2c7c=", "43-2c7c=", "44-2c7c=1.1.0", "45-2c7c=1.0", "47-2c7c=0", "49-2c7c=",
        "40-2c7d=0", "41-2c7d=0", "42-2c7d=FOIL-0001", "43-2c7d=",
        "40-2c7e=0", "41-2c7e=0", "42-2c7e=", "43-2c7e=", "44-2c7e=disconnected", "45-2c7e=",
        "41-2d00=0", "42-2d00=0", "43-2d00=0", "44-2d00=1", "45-2d00=9600",
        "40-2d01=0", "41-2d01=0", "42-2d01=0", "43-2d01=0",
        "41-2d02=0", "41-2d03=1", "41-2d04=0", "41-2d05=1", "41-2d07=0",
        "40-2d08=0", "41-2d08=0", "42-2d08=", "43-2d08=", "44-2d08=", "45-2d08=", "46-2d08=0", "47-2d08=0",
        "40-2d09=0", "41-2d09=0", "42-2d09=0", "43-2d09=", "44-2d09=", "45-2d09=", "46-2d09=", "47-2d09=0",
        "40-2d0b=idle", "41-2d0b=", "42-2d0b=", "43-2d0b=", "44-2d0b=", "45-2d0b=0", "46-2d0b=0",
    };

    private static readonly string AuthChallenge = Uuid("41-2c70"), AuthResponse = Uuid("42-2c70"), AuthState = Uuid("43-2c70");
    private static readonly string FirmwareVersion = Uuid("44-2c7c");
    private static readonly string WifiEnable = Uuid("41-2c7e"), WifiSsid = Uuid("42-2c7e"), WifiStatus = Uuid("44-2c7e"), WifiIp = Uuid("45-2c7e");
    private static readonly string OtaAction = Uuid("41-2d0b");
    private static readonly string[] OtaStaged = { Uuid("42-2d0b"), Uuid("43-2d0b"), Uuid("44-2d0b") };
    private static readonly string[] Notifying = { Uuid("43-2c7c"), Uuid("41-2c7c"), Uuid("40-2d0b") };

    private readonly Dictionary<string, string> values = new();
    private readonly List<BluetoothLEDevice> links = new();
    private Task events = Task.CompletedTask;
    private string challenge = string.Empty;
    private bool advertising = true, removed, paired, authenticated;

    /// <summary>
    /// A box that advertises at once; it replaces an earlier box with the same address. A legacy
    /// box has no authentication (2c70) and no OTA (2d0b) characteristics.
    /// </summary>
    public SimulatedBox(ulong address, string name, bool legacy = false, string sharedSecret = DefaultSharedSecret)
    {
        Address = address;
        Name = name;
        IsLegacy = legacy;
        SharedSecret = sharedSecret;
        DeviceId = "BluetoothLE#BluetoothLEsim-" + string.Join(":", BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("x2")));

        foreach (string entry in Table)
        {
            if (!legacy || !(entry[3..7] is "2c70" or "2d0b"))
                values[Uuid(entry[..7])] = entry[8..];
        }

        lock (Sync)
        {
            foreach (SimulatedBox old in Boxes.Where(box => box.Address == address).ToList())
                old.Dispose();

            Boxes.Add(this);
        }
    }

    public ulong Address { get; }

    public string Name { get; }

    public bool IsLegacy { get; }

    public string SharedSecret { get; }

    /// <summary>The device id that FromIdAsync and DeviceInformation.CreateFromIdAsync take.</summary>
    public string DeviceId { get; }

    /// <summary>The version install_latest installs.</summary>
    public string LatestVersion { get; set; } = "1.2.0";

    /// <summary>How long the box is gone while it reboots.</summary>
    public TimeSpan RebootTime { get; set; } = TimeSpan.FromSeconds(1);

    public bool IsPaired { get { lock (Sync) return paired; } }

    /// <summary>The stored text (box side: no authentication). Throws for a characteristic the box lacks.</summary>
    public string Read(string uuid)
    {
        lock (Sync)
            return values[Known(uuid)];
    }

    /// <summary>Stores text (box side: no authentication, no side effects).</summary>
    public void Write(string uuid, string text)
    {
        lock (Sync)
            values[Known(uuid)] = text;
    }

    /// <summary>Stores text and notifies the links that set the characteristic's CCCD to Notify.</summary>
    public void Notify(string uuid, string text)
    {
        lock (Sync)
        {
            string key = Known(uuid);
            values[key] = text;
            NotifyLinks(key, text);
        }
    }

    /// <summary>An unexpected disconnect: every link goes Disconnected with an event; the box keeps advertising.</summary>
    public void DropLink()
    {
        lock (Sync)
            DropLinks();
    }

    /// <summary>Switches the box off for good: its links drop and it no longer advertises.</summary>
    public void Dispose()
    {
        lock (Sync)
        {
            removed = true;
            advertising = false;
            DropLinks();
            Boxes.Remove(this);
        }
    }

    internal static SimulatedBox? Find(Func<SimulatedBox, bool> match)
    {
        lock (Sync)
            return Boxes.FirstOrDefault(match);
    }

    internal static List<SimulatedBox> Advertising()
    {
        lock (Sync)
            return Boxes.Where(box => box.advertising).ToList();
    }

    /// <summary>Opens a link; null while the box does not advertise.</summary>
    internal BluetoothLEDevice? Open()
    {
        lock (Sync)
        {
            if (!advertising)
                return null;

            var device = new BluetoothLEDevice(this);
            links.Add(device);
            return device;
        }
    }

    /// <summary>A link was disposed; call under Sync. The last one ends the authenticated session.</summary>
    internal void Close(BluetoothLEDevice device)
    {
        links.Remove(device);
        if (links.Count == 0)
            Deauthenticate();
    }

    /// <summary>Sets the pairing; true when it changed.</summary>
    internal bool SetPaired(bool value)
    {
        lock (Sync)
        {
            bool changed = paired != value;
            paired = value;
            return changed;
        }
    }

    /// <summary>Service UUID (7d988000-{group}-…) to its characteristics, one service per group.</summary>
    internal Dictionary<Guid, List<string>> ServiceTable() =>
        values.Keys.GroupBy(Group).ToDictionary(group => Guid.Parse("7d988000-" + group.Key + "-474b-a4cb-9e36fe820a3c"), group => group.ToList());

    internal GattCharacteristicProperties PropertiesOf(string key) =>
        GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse |
        (Notifying.Contains(key) ? GattCharacteristicProperties.Notify : GattCharacteristicProperties.None);

    /// <summary>A modern box refuses all but the authentication characteristics until authenticated.</summary>
    internal GattCommunicationStatus ClientMayUse(string key)
    {
        lock (Sync)
            return IsLegacy || authenticated || Group(key) == "2c70" ? GattCommunicationStatus.Success : GattCommunicationStatus.AccessDenied;
    }

    /// <summary>A read over a link; reading the challenge makes a new one.</summary>
    internal GattCommunicationStatus ClientRead(string key, out string? text)
    {
        lock (Sync)
        {
            text = null;
            GattCommunicationStatus status = ClientMayUse(key);
            if (status != GattCommunicationStatus.Success)
                return status;

            if (key == AuthChallenge)
                values[key] = challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

            text = values[key];
            return status;
        }
    }

    /// <summary>A write over a link: stores the text, then acts on it.</summary>
    internal GattCommunicationStatus ClientWrite(string key, string text)
    {
        lock (Sync)
        {
            GattCommunicationStatus status = ClientMayUse(key);
            if (status != GattCommunicationStatus.Success)
                return status;

            values[key] = text;
            string command = text.Trim('\0', '\r', '\n', ' ');

            if (key == AuthResponse)
            {
                string expected = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SharedSecret), Encoding.UTF8.GetBytes(challenge)));
                authenticated = challenge.Length > 0 && command == expected;
                values[AuthState] = authenticated ? "1" : "0";
            }
            else if (key == WifiEnable)
            {
                bool up = (command == "1" || command.Equals("true", StringComparison.OrdinalIgnoreCase)) && values[WifiSsid].Trim().Length > 0;
                values[WifiStatus] = up ? "connected" : "disconnected";
                values[WifiIp] = up ? "127.0.0.1" : string.Empty;
            }
            else if (key == OtaAction)
            {
                RunOtaAction(command);
            }

            NotifyLinks(key, text);
            return status;
        }
    }

    /// <summary>Queues an event of the box; the queue raises them in order on thread-pool threads.</summary>
    internal void Post(Action raise)
    {
        lock (Sync)
        {
            events = events.ContinueWith(_ =>
            {
                try
                {
                    raise();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[SimulatedBox {Name}] event handler failed: {ex.Message}");
                }
            }, TaskScheduler.Default);
        }
    }

    private void RunOtaAction(string command)
    {
        string staged = values[OtaStaged[0]].Trim();
        switch (command)
        {
            case "install_selected":
                _ = RebootAsync(staged.Length > 0 ? staged : null);
                break;
            case "install_latest":
                _ = RebootAsync(LatestVersion);
                break;
            case "check":
                _ = RebootAsync(null);
                break;
            case "clear_selected":
                foreach (string key in OtaStaged)
                    values[key] = string.Empty;
                break;
        }
    }

    /// <summary>
    /// The write is acknowledged first; then the box installs (a new firmware version, if any),
    /// drops its links, is gone for RebootTime and advertises again.
    /// </summary>
    private async Task RebootAsync(string? installVersion)
    {
        await Task.Delay(50);
        lock (Sync)
        {
            if (installVersion != null)
                values[FirmwareVersion] = installVersion;
            advertising = false;
            DropLinks();
        }

        await Task.Delay(RebootTime);
        lock (Sync)
            advertising = !removed;
    }

    private void NotifyLinks(string key, string text)
    {
        if (!Notifying.Contains(key))
            return;

        byte[] data = Encoding.UTF8.GetBytes(text);
        foreach (BluetoothLEDevice link in links)
        {
            if (!link.IsUp || link.Cccd.GetValueOrDefault(key) != GattClientCharacteristicConfigurationDescriptorValue.Notify)
                continue;

            foreach (GattCharacteristic characteristic in link.Characteristics.Where(c => c.Key == key))
                Post(() => characteristic.RaiseValueChanged(data));
        }
    }

    private void DropLinks()
    {
        foreach (BluetoothLEDevice link in links)
            link.Drop();

        links.Clear();
        Deauthenticate();
    }

    private void Deauthenticate()
    {
        authenticated = false;
        challenge = string.Empty;
        if (values.ContainsKey(AuthState))
            values[AuthState] = "0";
    }

    private string Known(string uuid)
    {
        string key = Guid.Parse(uuid).ToString();
        return values.ContainsKey(key) ? key : throw new ArgumentException($"The box has no characteristic {uuid}.", nameof(uuid));
    }

    private static string Uuid(string suffixAndGroup) => "7d9880" + suffixAndGroup + "-474b-a4cb-9e36fe820a3c";

    private static string Group(string key) => key.Substring(9, 4);
}
