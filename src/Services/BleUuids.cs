/*
 * Defines the UUID strings that address the device's characteristics, plus enums for the sensor
 * profile, the box firmware mode and where temperatures come from. Entries of one settings group,
 * such as the MQTT ones with 2d08 or the Ethernet ones with 2d09, share their second block and
 * differ only in the first. Some names hold the same string: LogTime and LegacyLogTimeIn,
 * BleResistanceEn and BleDataStreamEn, WifiIp and NetworkCurrentIp, FirmwareVersion and
 * LegacyLogTimeOut. A lookup keyed by the UUID string therefore cannot tell those names apart.
 */
namespace Dashboard.Shared.Services
{
    /// <summary>
    /// The values are const, so the compiler copies them into every assembly that uses them; after
    /// changing one, those assemblies must be rebuilt before they use the new string.
    /// </summary>
    public static class BleUuids
    {
        public const string LegacyLogTimeIn = "7d988041-2c7c-474b-a4cb-9e36fe820a3c";
        public const string LegacyLogTimeOut = "7d988044-2c7c-474b-a4cb-9e36fe820a3c";
        public const string AuthChallenge = "7d988041-2c70-474b-a4cb-9e36fe820a3c";
        public const string AuthResponse = "7d988042-2c70-474b-a4cb-9e36fe820a3c";
        public const string AuthState = "7d988043-2c70-474b-a4cb-9e36fe820a3c";
        public const string WifiSet = "7d988040-2c7e-474b-a4cb-9e36fe820a3c";
        public const string WifiEn = "7d988041-2c7e-474b-a4cb-9e36fe820a3c";
        public const string WifiSsid = "7d988042-2c7e-474b-a4cb-9e36fe820a3c";
        public const string WifiPsk = "7d988043-2c7e-474b-a4cb-9e36fe820a3c";
        public const string WifiStatus = "7d988044-2c7e-474b-a4cb-9e36fe820a3c";
        public const string NetworkCurrentIp = "7d988045-2c7e-474b-a4cb-9e36fe820a3c";
        // Modern/WPF firmware still uses this legacy-looking IP read characteristic.
        // Keep the constant used by the app pointed at the device's actual char.
        public const string WifiIp = "7d988045-2c7e-474b-a4cb-9e36fe820a3c";
        public const string Resistance = "7d988042-2c7c-474b-a4cb-9e36fe820a3c";
        public const string Temperature = "7d988043-2c7c-474b-a4cb-9e36fe820a3c";
        public const string TemperatureResistance = "7d988049-2c7c-474b-a4cb-9e36fe820a3c";
        public const string LogTime = "7d988041-2c7c-474b-a4cb-9e36fe820a3c";
        public const string CalibrationSet = "7d988040-2c7d-474b-a4cb-9e36fe820a3c";
        public const string CalibrationEn = "7d988041-2c7d-474b-a4cb-9e36fe820a3c";
        public const string CalibrationFoilId = "7d988042-2c7d-474b-a4cb-9e36fe820a3c";
        public const string CalibrationData = "7d988043-2c7d-474b-a4cb-9e36fe820a3c";
        public const string BleDataStreamEn = "7d988041-2d03-474b-a4cb-9e36fe820a3c";
        /// <summary>
        /// Holds the very string of BleDataStreamEn, so code using either name reaches the same
        /// characteristic.
        /// </summary>
        public const string BleResistanceEn = "7d988041-2d03-474b-a4cb-9e36fe820a3c";
        public const string BleTemperatureEn = "7d988041-2d05-474b-a4cb-9e36fe820a3c";
        public const string SerialDataEn = "7d988041-2d04-474b-a4cb-9e36fe820a3c";
        public const string CloudUploadEn = "7d988041-2d02-474b-a4cb-9e36fe820a3c";
        public const string FirmwareVersion = "7d988044-2c7c-474b-a4cb-9e36fe820a3c";
        public const string MqttSet = "7d988040-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttEn = "7d988041-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttBrokerUri = "7d988042-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttTopicBase = "7d988043-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttUsername = "7d988044-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttPassword = "7d988045-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttSendResistance = "7d988046-2d08-474b-a4cb-9e36fe820a3c";
        public const string MqttSendTemperature = "7d988047-2d08-474b-a4cb-9e36fe820a3c";
        public const string ModbusTcpSet = "7d988040-2d01-474b-a4cb-9e36fe820a3c";
        public const string ModbusTcpEn = "7d988041-2d01-474b-a4cb-9e36fe820a3c";
        public const string ModbusTcpFormat = "7d988042-2d01-474b-a4cb-9e36fe820a3c";
        public const string ModbusTcpFirstRegister = "7d988043-2d01-474b-a4cb-9e36fe820a3c";
        public const string FactoryReset = "7d988047-2c7c-474b-a4cb-9e36fe820a3c";
        public const string WebInterfaceEn = "7d988041-2d07-474b-a4cb-9e36fe820a3c";
        public const string EthernetSet = "7d988040-2d09-474b-a4cb-9e36fe820a3c";
        public const string EthernetEn = "7d988041-2d09-474b-a4cb-9e36fe820a3c";
        public const string EthernetAddressMode = "7d988042-2d09-474b-a4cb-9e36fe820a3c";
        public const string EthernetStaticIp = "7d988043-2d09-474b-a4cb-9e36fe820a3c";
        public const string EthernetSubnetMask = "7d988044-2d09-474b-a4cb-9e36fe820a3c";
        public const string EthernetGateway = "7d988045-2d09-474b-a4cb-9e36fe820a3c";
        public const string EthernetDns = "7d988046-2d09-474b-a4cb-9e36fe820a3c";
        public const string PreferredNetwork = "7d988047-2d09-474b-a4cb-9e36fe820a3c";
        public const string ModbusRtuEn = "7d988041-2d00-474b-a4cb-9e36fe820a3c";
        public const string ModbusRtuFormat = "7d988042-2d00-474b-a4cb-9e36fe820a3c";
        public const string ModbusRtuFirstRegister = "7d988043-2d00-474b-a4cb-9e36fe820a3c";
        public const string ModbusRtuSlaveAddress = "7d988044-2d00-474b-a4cb-9e36fe820a3c";
        public const string ModbusRtuBaudRate = "7d988045-2d00-474b-a4cb-9e36fe820a3c";
        public const string HardwareVersion = "7d988045-2c7c-474b-a4cb-9e36fe820a3c";
        public const string OtaStatus = "7d988040-2d0b-474b-a4cb-9e36fe820a3c";
        public const string OtaAction = "7d988041-2d0b-474b-a4cb-9e36fe820a3c";
        public const string OtaSelectedVersion = "7d988042-2d0b-474b-a4cb-9e36fe820a3c";
        public const string OtaSelectedSha256 = "7d988043-2d0b-474b-a4cb-9e36fe820a3c";
        public const string OtaSelectedUrl = "7d988044-2d0b-474b-a4cb-9e36fe820a3c";
        public const string OtaAllowBeta = "7d988045-2d0b-474b-a4cb-9e36fe820a3c";
        public const string OtaAllowRegression = "7d988046-2d0b-474b-a4cb-9e36fe820a3c";
    }

    /// <summary>
    /// Unknown is 0, so a field that has never been set, or a cast from 0, reads as Unknown.
    /// </summary>
    public enum SensorProfile
    {
        Unknown = 0,
        Legacy8 = 1,
        Sensor24 = 2
    }

    /// <summary>
    /// The numbers are explicit, so reordering members does not change what an int converts to; 0
    /// stays Unknown, the value a field holds before it is assigned.
    /// </summary>
    public enum BoxFirmwareMode
    {
        Unknown = 0,
        LegacyUnauthenticated = 1,
        ModernV110011 = 2,
        ModernUnknownVersion = 3
    }

    /// <summary>
    /// How temperatures are produced after reading sensor resistance.
    /// </summary>
    public enum TemperatureSourceMode
    {
        /// <summary>Dashboard applies Calibration Polynomial to box resistance values (default).</summary>
        DashboardCalibrationFromResistance = 0,

        /// <summary>Device streams Box_Temperature readings; no Dashboard calibration applied.</summary>
        DeviceTemperatureFromBle = 1
    }
}
