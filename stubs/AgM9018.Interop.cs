// Stand-in for the COM interop types of the vendor's AgM9018 chassis driver, not its code: the
// types and members that ChassisM9018A calls, and no implementation. The driver is a COM class,
// and COM activation does not exist under Mono, so nothing here is ever created.
using Ivi.Driver;

namespace Agilent.AgM9018.Interop
{
    public enum AgM9018TrigBusEnum
    {
        AgM9018TrigBusIsolateAll,
        AgM9018TrigBus1To2,
        AgM9018TrigBus1To2To3,
        AgM9018TrigBus2To1,
        AgM9018TrigBus2To3,
        AgM9018TrigBus2To1And3,
        AgM9018TrigBus3To2,
        AgM9018TrigBus3To2To1,
    }

    public interface IAgM9018
    {
        void Initialize(string resourceName, bool idQuery, bool reset, string optionString);
        bool Initialized { get; }
        void Close();
        IIviDriverIdentity Identity { get; }
        IAgM9018System System { get; }
        string PCIeLink { get; }
        IAgM9018TemperatureSensors TemperatureSensors { get; }
        IAgM9018Fans Fans { get; }
        IAgM9018TriggerBus TriggerBus { get; }
    }

    /// <summary>
    /// The driver's COM class.
    /// </summary>
    public interface AgM9018 : IAgM9018
    {
    }

    public interface IAgM9018System
    {
        string SerialNumber { get; }
    }

    public interface IAgM9018Alarm
    {
        void Configure(bool enabled, double limit);
        void Clear();
        bool Occurred { get; }
    }

    public interface IAgM9018TemperatureSensor
    {
        double Temperature { get; }
    }

    /// <summary>
    /// Indexed by a 1-based number for the sensor's name, and by that name for the sensor.
    /// </summary>
    public interface IAgM9018TemperatureSensors
    {
        IAgM9018Alarm Alarm { get; }
        int Count { get; }
        string this[int index] { get; }
        IAgM9018TemperatureSensor this[string name] { get; }
    }

    public interface IAgM9018Fan
    {
        double RPM { get; }
    }

    public interface IAgM9018FanControl
    {
        int MaxRPMTemperature { get; set; }
    }

    public interface IAgM9018Fans
    {
        IAgM9018Alarm Alarm { get; }
        IAgM9018FanControl Control { get; }
        int Count { get; }
        string this[int index] { get; }
        IAgM9018Fan this[string name] { get; }
    }

    public interface IAgM9018TriggerBus
    {
        void Connect(int line, AgM9018TrigBusEnum setting);
    }
}
