/*
 * Holds a box's editable settings for cloud upload, MQTT, Modbus TCP, Ethernet, network status and
 * Modbus RTU. The CommunityToolkit source generator turns each field into a public property that
 * raises change notifications, which is why the class is partial. The class has no methods, so it
 * never links the Set, Supported and Enabled flags to their groups' values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Shared.Models;
using System.Collections.ObjectModel;

namespace Dashboard.Shared.ViewModel
{
    public partial class BoxSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Each marked field yields a property with the underscore dropped and the first letter
        /// capitalised, so _cloudUploadEnabled becomes CloudUploadEnabled. Only setting that
        /// property raises a change notification.
        /// </summary>
        [ObservableProperty]
        private bool _cloudUploadEnabled = false;

        [ObservableProperty]
        private bool _isLegacyBox = false;

        [ObservableProperty]
        private bool _advancedSettingsSupported = false;

        [ObservableProperty]
        private bool _mqttSet = false;

        [ObservableProperty]
        private bool _mqttEnabled = false;

        [ObservableProperty]
        private string _mqttBrokerUri = "";

        /// <summary>
        /// The port is held as text, so nothing here checks that it is numeric or in range.
        /// </summary>
        [ObservableProperty]
        private string _mqttPort = "";

        [ObservableProperty]
        private string _mqttTopicBase = "";

        [ObservableProperty]
        private string _mqttUsername = "";

        [ObservableProperty]
        private string _mqttPassword = "";

        /// <summary>
        /// These two send flags start true, while every other boolean starts false.
        /// </summary>
        [ObservableProperty]
        private bool _mqttSendResistance = true;

        [ObservableProperty]
        private bool _mqttSendTemperature = true;

        [ObservableProperty]
        private bool _modbusTcpSet = false;

        [ObservableProperty]
        private bool _modbusTcpEnabled = false;

        [ObservableProperty]
        private int _modbusTcpFormat = 0;

        [ObservableProperty]
        private string _modbusTcpFirstRegister = "";

            /// <summary>
            /// The collection raises its own events when items are added or removed. The property
            /// notifies only when the whole collection is replaced.
            /// </summary>
            [ObservableProperty]
    private ObservableCollection<ModbusFormatOption> _modbusTcpFormatOptions = new();

    [ObservableProperty]
    private bool _ethernetSettingsSupported = false;

    [ObservableProperty]
    private bool _webInterfaceEnabled = false;

    [ObservableProperty]
    private bool _ethernetSet = false;

    [ObservableProperty]
    private bool _ethernetEnabled = false;

    /// <summary>
    /// Starts at -1, unlike the int format fields, which start at 0.
    /// </summary>
    [ObservableProperty]
    private int _ethernetAddressMode = -1;

    [ObservableProperty]
    private string _ethernetStaticIp = "";

    [ObservableProperty]
    private string _ethernetSubnetMask = "";

    [ObservableProperty]
    private string _ethernetGateway = "";

    [ObservableProperty]
    private string _ethernetDnsServer = "";

    [ObservableProperty]
    private ObservableCollection<EthernetModeOption> _ethernetModeOptions = new();

    [ObservableProperty]
    private string _activeNetwork = "Unknown";

    [ObservableProperty]
    private string _currentIp = "";

    [ObservableProperty]
    private bool _modbusRtuSupported = false;

    [ObservableProperty]
    private bool _modbusRtuEnabled = false;

    [ObservableProperty]
    private int _modbusRtuFormat = 0;

    [ObservableProperty]
    private string _modbusRtuFirstRegister = "";

    [ObservableProperty]
    private string _modbusRtuSlaveAddress = "";
}
}
