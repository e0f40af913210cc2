using System.ServiceModel;

namespace Agilent.MimeVia.ObtCommonControl
{
    /// <summary>
    /// The modules that the service answers for.
    /// </summary>
    public enum ModuleType
    {
        CHASSIS
    }

    /// <summary>
    /// The service's WCF contract, called by other programs on the same computer.
    /// </summary>
    [ServiceContract]
    public interface IObtCommonControl
    {
        /// <summary>
        /// Set the polling time of the temperature monitor, in milliseconds.
        /// </summary>
        [OperationContract]
        bool ConfigureTemperatureMonitor(int period);

        /// <summary>
        /// Whether the module is available for use, with its initialization status messages.
        /// </summary>
        [OperationContract]
        void GetAvailability(ModuleType module, out bool available, out string initStatus);

        /// <summary>
        /// Set the chassis fan control's maximum RPM temperature: 0, 40 to 60.
        /// </summary>
        [OperationContract]
        bool ChassisSetMaxRPMTemperature(int maxRPGTemperature);

        /// <summary>
        /// Turn on the needed routes for MIMO configuration
        /// </summary>
        [OperationContract]
        bool ChassisSetupMimoConfiguration(int[] moduleList, bool isMaster, int slot, bool isBBG);

        /// <summary>
        /// Return the requested device information as a string
        /// </summary>
        [OperationContract]
        bool GetInfo(ModuleType module, string property, out string value);
    }
}
