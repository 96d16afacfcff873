/*
 * Holds the box settings screen's observable state for Wi-Fi, OTA firmware releases, Modbus
 * RTU/TCP warnings and preferred network, with generated properties that raise change
 * notifications. Two change hooks add behaviour: enabling Wi-Fi with a non-blank SSID marks Wi-Fi
 * as set, and enabling cloud upload switches off MQTT, Modbus TCP and Modbus RTU under a guard
 * flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dashboard.Shared.Models;
using Dashboard.Shared.Services;

namespace Dashboard.Shared.ViewModel
{
    public partial class BoxSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Baud rate is kept as text, defaulting to "19200", not as a number.
        /// </summary>
        [ObservableProperty]
        private string _modbusRtuBaudRate = "19200";

        [ObservableProperty]
        private ObservableCollection<ModbusFormatOption> _modbusRtuFormatOptions = new();

        [ObservableProperty]
        private bool _wifiSet;

        [ObservableProperty]
        private bool _wifiEnabled;

        [ObservableProperty]
        private string _wifiSsid = string.Empty;

        /// <summary>
        /// Set while cloud upload clears the other data modes.
        /// </summary>
        private bool _suppressExclusiveModeChanges;

        [ObservableProperty]
        private bool _isModbusTcpFirstRegisterInvalid;

        [ObservableProperty]
        private string _modbusTcpFirstRegisterWarning = string.Empty;

        [ObservableProperty]
        private bool _isModbusRtuFirstRegisterInvalid;

        [ObservableProperty]
        private string _modbusRtuFirstRegisterWarning = string.Empty;

        [ObservableProperty]
        private ObservableCollection<WifiNetworkInfo> _availableWifiNetworks = new();

        /// <summary>
        /// Starts as an empty instance rather than null, unlike the nullable OTA release selections
        /// below.
        /// </summary>
        [ObservableProperty]
        private WifiNetworkInfo _selectedWifiNetwork = new();

        [ObservableProperty]
        private bool _showAvailableWifiNetworks;

        [ObservableProperty]
        private bool _otaSupported;

        [ObservableProperty]
        private string _otaHardwareVersion = string.Empty;

        [ObservableProperty]
        private string _otaCurrentFirmwareVersion = string.Empty;

        [ObservableProperty]
        private string _otaDeviceStatus = string.Empty;

        [ObservableProperty]
        private string _otaLatestStableVersion = string.Empty;

        [ObservableProperty]
        private string _otaLatestBetaVersion = string.Empty;

        [ObservableProperty]
        private string _otaSectionStatus = string.Empty;

        [ObservableProperty]
        private bool _otaAllowBeta;

        [ObservableProperty]
        private bool _otaAllowRegression;

        [ObservableProperty]
        private bool _isOtaLoading;

        /// <summary>
        /// Null means no release is chosen; the stable and beta selections below are separate
        /// nullable slots.
        /// </summary>
        [ObservableProperty]
        private OtaReleaseInfo? _selectedOtaRelease;

        [ObservableProperty]
        private OtaReleaseInfo? _selectedStableOtaRelease;

        [ObservableProperty]
        private OtaReleaseInfo? _selectedBetaOtaRelease;

        [ObservableProperty]
        private bool _otaUpdateAvailable;

        [ObservableProperty]
        private OtaReleaseInfo? _latestOtaRelease;

        [ObservableProperty]
        private string _otaUpdateMessage = string.Empty;

        [ObservableProperty]
        private ObservableCollection<OtaReleaseInfo> _otaReleases = new();

        [ObservableProperty]
        private ObservableCollection<OtaReleaseInfo> _otaStableReleases = new();

        [ObservableProperty]
        private ObservableCollection<OtaReleaseInfo> _otaBetaReleases = new();

        /// <summary>
        /// Holds an int that defaults to 0 until assigned.
        /// </summary>
        [ObservableProperty]
        private int _preferredNetwork;

        [ObservableProperty]
        private bool _preferredNetworkSupported;

        [ObservableProperty]
        private string _preferredNetworkStatus = string.Empty;

        /// <summary>
        /// Only ever sets WifiSet to true: disabling Wi-Fi or blanking the SSID leaves it
        /// unchanged.
        /// </summary>
        partial void OnWifiEnabledChanged(bool value)
        {
            // A whitespace-only SSID such as "  " fails this check, so WifiSet stays as it was.
            if (value && !string.IsNullOrWhiteSpace(WifiSsid))
            {
                WifiSet = true;
            }
        }

        partial void OnCloudUploadEnabledChanged(bool value)
        {
            // Turning cloud upload off changes nothing, so the other modes stay off until
            // re-enabled. A change made while the flag is raised also returns here, which stops
            // re-entry.
            if (_suppressExclusiveModeChanges || !value) return;

            // The flag is raised before the three setters run and stays raised while any change
            // hooks they trigger execute.
            _suppressExclusiveModeChanges = true;
            try
            {
                MqttEnabled = false;
                ModbusTcpEnabled = false;
                ModbusRtuEnabled = false;
            }
            finally
            {
                // Lowered in finally so a throwing setter cannot leave the flag stuck on and block
                // later clears.
                _suppressExclusiveModeChanges = false;
            }
        }
    }
}
