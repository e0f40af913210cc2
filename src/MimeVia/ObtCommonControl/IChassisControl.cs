using System.Text;

namespace Agilent.MimeVia.ObtCommonControl
{
    /// <summary>
    /// A chassis as the service and the chassis factory use it.
    /// </summary>
    public interface IChassisControl
    {
        /// <summary>
        /// Initializes the driver, puts the chassis into a known state and sets up the alarms.
        /// </summary>
        bool OpenAndInit(string visaAddress, StringBuilder errorList, int maxTemperature, int minRPM);

        /// <summary>
        /// Is a connection open
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Closes the connection
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Returns TRUE if alarm condition is present.
        /// </summary>
        bool SmartTemperaturePoll(out string alarmMessage);

        /// <summary>
        /// Sets the maximum RPM temperature
        /// </summary>
        void SetMaxRPMTemperature(int maxRPGTemperature);

        /// <summary>
        /// Turn on the needed routes for MIMO configuration
        /// </summary>
        void SetupMimoConfiguration(int[] ModuleList, bool IsMaster, int ModuleIndex, bool IsBBG);

        /// <summary>
        /// The model name of the chassis
        /// </summary>
        string ModelName { get; }

        /// <summary>
        /// Chassis serial number
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Link speed and width
        /// </summary>
        string GetPCIeLink();

        /// <summary>
        /// Gets all the temperature sensors from the chassis
        /// </summary>
        string GetAllTempSensorReadings();

        /// <summary>
        /// Gets all the fan sensors from the chassis
        /// </summary>
        string GetAllFanSensorReadings();

        /// <summary>
        /// Text command entry for route queries and bus clean up.
        /// </summary>
        string DoMagic(string args);
    }
}
