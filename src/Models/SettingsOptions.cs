namespace Dashboard.Shared.Models
{
    // The settings view model only holds these in its collections and selections.
    public class ModbusFormatOption { }

    public class EthernetModeOption { }

    public class WifiNetworkInfo { }

    public class OtaReleaseInfo { }
}
