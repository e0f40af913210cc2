/*
 * Runs the chassis monitoring service: it finds one supported PXI chassis, opens it through
 * ChassisFactory and polls its alarms on a timer, forcing a power-off of the machine when an alarm
 * trips. Start queues the setup on a thread-pool thread. The setup, the timer callback, Stop and
 * every service operation take the m_serviceSync lock, so calls made during setup wait for it to
 * finish. Operations report an unopened chassis or a failure by returning false, and errors go to
 * the event log. Stop halts polling and shuts the chassis down, and Dispose releases the timer and
 * event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.Management;
using System.Diagnostics;
using System.Threading;
using Agilent.Utilities.VisaIO;
using System.Text;
using System.Xml;

namespace Agilent.MimeVia.ObtCommonControl
{
    // ServiceBehavior allows us to implement the callback
    [ServiceBehaviorAttribute(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ObtCommonControl : IObtCommonControl, IDisposable
    {
        /// <summary>
        /// Alarm polling timer; created only after setup has found and opened the chassis, so it
        /// stays null otherwise.
        /// </summary>
        Timer m_timerTemperatureMonitor;
        EventLog m_eventLog;
        /// <summary>
        /// Set by setup and left null when no chassis was found or setup threw; other members rely
        /// on IsOpen checks or their catch blocks when it is null.
        /// </summary>
        IChassisControl m_chassis;

        /// <summary>
        /// Availability as reported by ChassisFactory.Create through its ref parameter; stays false
        /// until setup succeeds.
        /// </summary>
        private bool m_chassisAvailable = false;
        private const int DEFAULT_TEMPERATURE_POLL_TIME = 120000;
        /// <summary>
        /// Used as both the first delay and the repeat interval of the timer, 120000 ms each.
        /// </summary>
        private const int INITIAL_TEMPERATURE_POLL_TIME = 120000;           // 2 min

        /// <summary>
        /// Passed to ChassisFactory.Create as the alarm limits.
        /// </summary>
        private const int MAX_TEMPERATURE = 70;
        private const int MIN_RPM = 1200;
        private bool m_disposed = false;

        /// <summary>
        /// Serialises setup, polling, Stop and the service operations, which matters because the
        /// service allows concurrent calls on its single instance.
        /// </summary>
        private object m_serviceSync = new object();

        private string m_chassisAddress = "";
        /// <summary>
        /// Holds the text ChassisFactory.Create wrote to its StringBuilder; GetAvailability returns
        /// it.
        /// </summary>
        private string m_chassisInitializationStatus = "Not initialized";

        // VXT/FieldFox devices that need to be found for the common control service.
        Dictionary<string, string> mSupportedChassis = new Dictionary<string, string>()
        {
            {"15BC:123C", "M9018A"},
            {"15BC:123E", "M9019A"},
            {"15BC:123D", "M9010A"}
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public ObtCommonControl()
        {
            // Writes to the event log named SA on the local machine, with source SA; LogEvent
            // ignores write failures.
            m_eventLog = new EventLog("SA", ".", "SA");
            LogEvent(EventLogEntryType.Information, "Starting", null);
        }

        internal void Start()
        {
            try
            {
                lock (m_serviceSync)
                {
                    // Use threadpool as this might take awhile.
                    ThreadPool.QueueUserWorkItem(ThreadPoolCallback);
                }
            }
            catch (Exception ex)
            {
                LogEvent(EventLogEntryType.Error, "Failed to start thread to initialize service", ex);
            }
        }

        public void ThreadPoolCallback(object threadContext)
        {
            lock (m_serviceSync)
            {
                SetupChassisAndTemperatureMonitor();
            }
        }

        /// <summary>
        /// Finds the chassis, builds its control object and starts polling. Each failure path logs
        /// and returns early, leaving the timer unset so no polling happens. The ref flag and the
        /// status string are stored even when the factory returns null.
        /// </summary>
        private void SetupChassisAndTemperatureMonitor()
        {
            try
            {
                string chassisModelNumber;
                m_chassisAddress = GetChassisAddress(out chassisModelNumber);
                // Empty means no supported chassis was found or, with several found, none matched
                // the configured chassis number.
                if (m_chassisAddress == string.Empty)
                {
                    LogEvent(EventLogEntryType.Error, "Unable to setup temperature monitoring - chassis not found", null);
                    return;
                }
                LogEvent(EventLogEntryType.Information, "Enter original Obt service start", null);

                ChassisFactory chassisFactory = new ChassisFactory();
                StringBuilder sb = new StringBuilder();
                m_chassis = chassisFactory.Create(chassisModelNumber, m_chassisAddress, sb, MAX_TEMPERATURE, MIN_RPM, ref m_chassisAvailable);
                m_chassisInitializationStatus = sb.ToString();
                if (m_chassis == null)
                {
                    LogEvent(EventLogEntryType.Error, string.Format("Unsupported chassis model number: {0}", chassisModelNumber), null);
                    return;
                }
                else if (!m_chassisAvailable)
                {
                    LogEvent(EventLogEntryType.Error, "Unable to setup temperature monitoring - chassis could not be initialized: " + m_chassisInitializationStatus, null);
                    return;
                }

                // Setup timer based temperature monitoring
                m_timerTemperatureMonitor = new Timer(TimerCallbackTemperatureMonitor, null, INITIAL_TEMPERATURE_POLL_TIME, INITIAL_TEMPERATURE_POLL_TIME);

                LogEvent(EventLogEntryType.Information, string.Format("Temperature monitoring started on chassis at address {0}", m_chassisAddress), null);
            }
            catch (Exception ex)
            {

                LogEvent(EventLogEntryType.Error, "Unable to setup temperature monitoring due to exception", ex);
            }
        }

        /// <summary>
        /// Perform any service specific cleanup as service is stopping.
        /// </summary>
        internal void Stop()
        {
            lock (m_serviceSync)
            {
                try
                {
                    if (m_timerTemperatureMonitor != null)
                    {
                        m_timerTemperatureMonitor.Change(Timeout.Infinite, Timeout.Infinite);   // stop timer
                    }
                }
                catch { }

                // Also reached when setup never created a chassis; the resulting exception is
                // ignored so that Stop still logs.
                try
                {
                    // close every thing
                    m_chassis.Shutdown();
                }
                catch { }
            }
            LogEvent(EventLogEntryType.Information, "Stopped", null);
        }

        /// <summary>
        /// Runs on a thread-pool thread each period, and holding the lock keeps it from overlapping
        /// service calls. A tripped alarm forces a power-off; a Win32Exception from a failed
        /// shutdown request, like any other exception, is only logged.
        /// </summary>
        private void TimerCallbackTemperatureMonitor(object state)
        {
            lock (m_serviceSync)
            {
                try
                {
                    string reason;
                    if (m_chassis.SmartTemperaturePoll(out reason))
                    {
                        LogEvent(EventLogEntryType.Error, "Shutting down due to: " + reason, null);
                        DoForcedShutdown();
                    }
                }
                catch (Exception ex)
                {
                    LogEvent(EventLogEntryType.Error, "Exception on Temperature monitoring", ex);
                }
            }
        }

        /// <summary>
        /// Set the polling time of the temperature monitor.
        /// </summary>
        /// <param name="period">Period in milliseconds.  0 infinite.</param>
        public bool ConfigureTemperatureMonitor(int period)
        {
            lock (m_serviceSync)
            {
                if (m_chassis == null || !m_chassis.IsOpen)
                {
                    return false;
                }

                try
                {
                    // Uses period as both delay and interval, following Timer.Change: 0 fires once
                    // right away and then stops repeating, while Timeout.Infinite (-1) stops the
                    // timer. When setup left the timer null, this throws, is logged and returns
                    // false.
                    m_timerTemperatureMonitor.Change(period, period);
                }
                catch (Exception ex)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in ConfigureTemperatureMonitor", ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// We only supoort the chassis being monitored by this service
        /// </summary>
        /// <param name="module">Module</param>
        /// <param name="available">True when device is available for use</param>
        /// <param name="initStatus"> String with initialization status messages</param>
        public void GetAvailability(ModuleType module, out bool available, out string initStatus)
        {
            lock (m_serviceSync)
            {
                if (module == ModuleType.CHASSIS)
                {
                    // Reports the result of setup; while setup runs, the lock makes this call wait
                    // for it.
                    available = m_chassisAvailable;
                    initStatus = m_chassisInitializationStatus;
                    return;
                }
                available = false;
                initStatus = "Unknown Module";
                LogEvent(EventLogEntryType.Error, "GetInfo, Unsupported module type: " + module.ToString(), null);
            }
        }
        /// <summary>
        /// Alter the maximum temperature value to improve the fan speed control firmware
        /// to stay quiet until much higher temperatures are reached.
        /// </summary>
        /// <param name="maxRPGTemperature"> 0, 40 to 60 </param>
        /// <returns></returns>
        public bool ChassisSetMaxRPMTemperature(int maxRPGTemperature)
        {
            lock (m_serviceSync)
            {
                if (m_chassis == null || !m_chassis.IsOpen)
                {
                    return false;
                }
                try
                {
                    // The chassis implementation decides the valid range; BaseChassisFamily, for
                    // one, maps 0 to 50 and holds other values to 40..60.
                    m_chassis.SetMaxRPMTemperature(maxRPGTemperature);
                }
                catch (Exception ex)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in ChassisSetMaxRPMTemperature", ex);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Turn on the needed routes for MIMO configuration
        /// </summary>
        /// <param name="moduleList"></param>
        /// <returns></returns>
        public bool ChassisSetupMimoConfiguration(int[] moduleList, bool isMaster, int slot, bool isBBG)
        {
            lock (m_serviceSync)
            {
                if (m_chassis == null || !m_chassis.IsOpen)
                {
                    return false;
                }
                try
                {
                    // Any exception from the chassis is logged and reported as false instead of
                    // being passed to the caller.
                    m_chassis.SetupMimoConfiguration(moduleList, isMaster, slot, isBBG);
                }
                catch (Exception ex)
                {
                    LogEvent(EventLogEntryType.Error, "Exception in SetupMimoConfiguration", ex);
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Return the requested device information as a string
        /// </summary>
        /// <param name="module"> Module to get information for.</param>
        /// <param name="property">Requested property string</param>
        /// <param name="value">Returned information</param>
        /// <returns></returns>
        public bool GetInfo(ModuleType module, string property, out string value)
        {
            lock (m_serviceSync)
            {
                try
                {
                    // Chassis property names are matched case-insensitively, and only the chassis
                    // module is supported.
                    switch (module)
                    {
                        case ModuleType.CHASSIS:
                            {
                                if (string.Compare(property, "Model", true) == 0)
                                {
                                    value = m_chassis.ModelName;
                                    return true;
                                }
                                if (string.Compare(property, "SerialNumber", true) == 0)
                                {
                                    value = m_chassis.SerialNumber;
                                    return true;
                                }
                                if (string.Compare(property, "Fabric", true) == 0)
                                {
                                    value = m_chassis.GetPCIeLink();
                                    return true;
                                }
                                if (string.Compare(property, "Address", true) == 0)
                                {
                                    value = m_chassisAddress;
                                    return true;
                                }
                                if (string.Compare(property, "TemperatureAll", true) == 0)
                                {
                                    value = m_chassis.GetAllTempSensorReadings();
                                    return true;
                                }
                                if (string.Compare(property, "FanSpeedAll", true) == 0)
                                {
                                    value = m_chassis.GetAllFanSensorReadings();
                                    return true;
                                }
                                // This substring test is case-sensitive, and any property
                                // containing GetValue or SetValue, not only one equal to it, is
                                // passed whole to DoMagic. A null property makes this line throw,
                                // which the catch turns into false.
                                if (property.Contains("GetValue") || property.Contains("SetValue"))
                                {
                                    value = m_chassis.DoMagic(property);
                                    return true;
                                }
                                else
                                {
                                    value = "";
                                    LogEvent(EventLogEntryType.Error, "GetInfo, Unknown info requested: " + property, null);
                                    return false;
                                }
                            }
                        default:
                            {
                                LogEvent(EventLogEntryType.Error, "GetInfo, Unsupported module type: " + module.ToString(), null);
                                value = "";
                                return false;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Covers a null m_chassis or a null property as well as chassis errors; value
                    // is set on every return path.
                    LogEvent(EventLogEntryType.Error, "Exception in GetInfo", ex);
                    value = "";
                    return false;
                }
            }
        }

        /// <summary>
        /// Parse the resource name
        /// </summary>
        /// <param name="address">resource name</param>
        /// <returns></returns>
        private int GetBusNumber(string address)
        {
            int busNumber = -1;

            // VisaAddress is in the form:  "PXI0::18::INSTR" (example)
            //                               PXI%s::%d::*INSTR
            string[] parts = System.Text.RegularExpressions.Regex.Split(System.Text.RegularExpressions.Regex.Replace(address, "PXI", string.Empty), ":");
            if ((parts.Length >= 1) && !int.TryParse(parts[0], out busNumber))
            {
                busNumber = -1;
            }
            return busNumber;
        }

        /// <summary>
        /// Returns the resource name of the chosen chassis and its model through moduleNumber, or
        /// an empty name and model when none qualifies. A single match is taken as it is; with
        /// several, the chassis number comes from MimoConfig.xml beside the service executable and
        /// defaults to "1".
        /// </summary>
        private string GetChassisAddress(out string moduleNumber)
        {
            moduleNumber = "";
            DeviceFinder df = new DeviceFinder("PXI?*INSTR", mSupportedChassis, "");
            df.Find(new List<string>(mSupportedChassis.Values));

            // find compatible chassis, select the first in the list
            if (df.Modules.Count == 0)
            {
                return String.Empty;
            }
            else if (df.Modules.Count == 1)
            {
                moduleNumber = df.Modules[0].Model;
                return df.Modules[0].ResourceName;
            }
            else
            {
                string targetChassisNum = "1";
                try
                {
                    string pathName = "";
                    // Looks up the installed service by name through WMI to find its executable
                    // path, removing the quotes around it; if several services matched, the last
                    // one wins.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT PathName FROM Win32_Service WHERE Name = '{0}'", "Obt Common Control Service")))
                    {
                        foreach (ManagementObject os in searcher.Get())
                        {
                            pathName = os["PathName"].ToString();
                            pathName = pathName.Replace("\"", "");
                        }
                    }
                    pathName = Path.GetDirectoryName(pathName);

                    // Any failure in this block, from WMI, a missing file or a missing MimoConfig
                    // root, is swallowed and leaves the default "1".
                    XmlDocument doc = new XmlDocument();
                    doc.Load(pathName + "\\MimoConfig.xml");
                    foreach (XmlNode Node in doc.SelectSingleNode("MimoConfig").ChildNodes)
                    {
                        // The first MIMOChassisNumber child of the root wins, and its text is used
                        // exactly as written.
                        if (Node.Name == "MIMOChassisNumber")
                        {
                            targetChassisNum = Node.InnerText;
                            break;
                        }
                    }
                }
                catch { }
                // Exact string match against each module's ChassisNo, e.g. config text 2 selects
                // the module whose ChassisNo is "2", while " 2" with a space selects none.
                Module targetChassis = df.Modules.Find(chas => chas.ChassisNo == targetChassisNum);
                if (targetChassis != null)
                {
                    moduleNumber = targetChassis.Model;
                    return targetChassis.ResourceName;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Do a system shutdown.
        /// </summary>
        private void DoForcedShutdown()
        {
            // http://msdn2.microsoft.com/en-us/library/aa394195(VS.85).aspx

            ManagementClass win32OperatingSystemClass = new ManagementClass("Win32_OperatingSystem");
            // Enables privileges on the WMI connection, because the shutdown call needs them.
            win32OperatingSystemClass.Scope.Options.EnablePrivileges = true;
            ManagementBaseObject mboShutdownParams = win32OperatingSystemClass.GetMethodParameters("Win32Shutdown");

            // Note: parms have to be strings.  Choose flags 12 as force power-off. 
            mboShutdownParams["Flags"] = "12";
            mboShutdownParams["Reserved"] = "0";

            // Invokes the shutdown on each operating system instance; a non-zero return code
            // becomes a Win32Exception, which the timer callback logs.
            foreach (ManagementObject manObj in win32OperatingSystemClass.GetInstances())
            {
                ManagementBaseObject outParams = manObj.InvokeMethod("Win32Shutdown", mboShutdownParams, null);
                int returnValue = Convert.ToInt32(outParams["returnValue"]);

                if (returnValue != 0)
                {
                    // Why on Earth is an exception not thrown by the InvokeMethod call?
                    // return a generic exception for the failed operation.
                    throw new Win32Exception(returnValue);
                }
            }
        }

        /// <summary>
        /// Log an event to the Application Event Log
        /// </summary>
        /// <param name="type">Type of EventLogEntryType</param>
        /// <param name="message">Description text for the Event Log</param>
        /// <param name="exception">Exception object that occurred</param>
        private void LogEvent(EventLogEntryType type, string message, Exception exception)
        {
            // Just log, but don't cause any problems
            if (m_eventLog != null)
            {
                try
                {
                    // Prefixes every entry with the service name and appends the full exception
                    // text on a new line when one is given; once Dispose has set the log to null,
                    // entries are dropped.
                    string eventMessage = "Obt Common Control Service: " + message + ((exception == null) ? "" : ("\r\n" + exception.ToString()));
                    m_eventLog.WriteEntry(eventMessage, type);
                }
                catch { }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing)
        {
            // Runs only once, and later calls do nothing. Only the timer and event log are
            // released here; the chassis is shut down by Stop, not by Dispose.
            if (!m_disposed)
            {
                if (disposing)
                {
                    // free managed resources
                    if (m_timerTemperatureMonitor != null)
                    {
                        m_timerTemperatureMonitor.Dispose();
                    }
                    m_timerTemperatureMonitor = null;

                    if (m_eventLog != null)
                    {
                        m_eventLog.Dispose();
                    }
                    m_eventLog = null;
                }
                m_disposed = true;
            }
        }
    }
}
