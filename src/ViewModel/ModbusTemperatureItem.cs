/*
 * Holds one sensor's temperature reading with its raw register text, and derives a display label
 * from the number, so sensor 3 shows as T3.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Dashboard.Shared.ViewModel
{
    public class ModbusTemperatureItem
    {
        public int SensorNumber { get; set; }
        public double Temperature { get; set; }
        public string RawRegisters { get; set; }

        public string SensorLabel => $"T{SensorNumber}";
    }
}
