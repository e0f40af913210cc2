using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using Ivi.Driver;

using Agilent.AgM9018.Interop;

namespace Agilent.MimeVia.ObtCommonControl
{
    /// <summary>
    /// Common base for chassis control: driver start-up, alarms and backplane trigger routing.
    /// </summary>
    public abstract class AbstractChassisControl : IChassisControl
    {
        protected const int ERROR_SMB_READ_FAILED = -2147205118;
        protected const int ERROR_VISA_TIMEOUT = -2147205119;
        protected const int MIMO_WDIF_LINE_START = 4;
        protected const int MAX_MODULE = 4;

        /// <summary>
        /// Routes a backplane trigger line
        /// </summary>
        /// <param name="busLine">the trigger line</param>
        /// <param name="route">the route across the bus segments</param>
        public abstract void SetTriggerRoute(short busLine, TrigBusEnum route);

        /// <summary>
        /// Did it init.
        /// </summary>
        /// <param name="visaAddress"></param>
        /// <param name="errorList"></param>
        /// <returns></returns>
        public abstract bool DoDriverInit(string visaAddress, StringBuilder errorList);

        /// <summary>
        /// Set up alarms for the chassis
        /// </summary>
        /// <param name="maxTemperature">The maximum temperature in degrees C</param>
        /// <param name="minRPM">the minimum RPM</param>
        public abstract void SetUpAlarms(int maxTemperature, int minRPM);

        /// <summary>
        /// Is a connection open
        /// </summary>
        public abstract bool IsOpen { get; }

        /// <summary>
        /// Closes the connection
        /// </summary>
        public abstract void Shutdown();

        /// <summary>
        /// The model name of the chassis
        /// </summary>
        public abstract string ModelName { get; }

        /// <summary>
        /// Chassis serial number
        /// </summary>
        public abstract string SerialNumber { get; }

        /// <summary>
        /// Link speed and width
        /// </summary>
        /// <returns></returns>
        public abstract string GetPCIeLink();

        /// <summary>
        /// Returns TRUE if alarm condition is present.
        /// </summary>
        public abstract bool SmartTemperaturePoll(out string alarmMessage);

        /// <summary>
        /// Sets the maximum RPM temperature
        /// </summary>
        /// <param name="maxRPGTemperature"></param>
        public abstract void SetMaxRPMTemperature(int maxRPGTemperature);

        /// <summary>
        /// Conduct specific function for a chassis into a known state
        /// </summary>
        public abstract void SetupCannedConfiguration();

        /// <summary>
        /// Gets all the temperature sensors from the chassis
        /// </summary>
        /// <returns>A comma separated list of the sensor readings</returns>
        public abstract string GetAllTempSensorReadings();

        /// <summary>
        /// Gets all the fan sensors from the chassis
        /// </summary>
        /// <returns>A comma separated list of the sensor readings</returns>
        public abstract string GetAllFanSensorReadings();

        /// <summary>
        /// Bus clean up in chassis level.
        /// </summary>
        public abstract void ClearAll();

        /// <summary>
        /// The vertical route from a bus set(four bus lines) and a trigger line
        /// </summary>
        /// <param name="busLine">From 1 to 4</param>
        /// <param name="triggerLine">From 0 to 7</param>
        /// <returns>the string with 0b0000_...</returns>
        public abstract string RouteInformation(int busLine, int triggerLine);

        /// <summary>
        /// All route information, but slow
        /// </summary>
        /// <returns>a route information for all backplane lines</returns>
        public abstract string RouteInformation();

        /// <summary>
        /// Initializes the driver, puts the chassis into a known state and sets up the alarms.
        /// </summary>
        public bool OpenAndInit(string visaAddress, StringBuilder errorList, int maxTemperature, int minRPM)
        {
            // Returns true only when the driver start succeeded. A later failure in setup or alarm
            // configuration is appended to errorList but leaves the result true, so the caller
            // still gets an open chassis.
            bool initialized;
            try
            {
                initialized = DoDriverInit(visaAddress, errorList);
                if (initialized)
                {
                    try
                    {
                        // The order matters. Every line is isolated first, then the routing tables
                        // are built, then alarms are set. BuildBusConfig only fills tables and
                        // sends nothing to the hardware, so lines stay isolated until
                        // SetupMimoConfiguration is called.
                        SetupCannedConfiguration();
                        BuildBusConfig();
                        // Alarms are set last, so a throw from an earlier step means the alarms
                        // are never set for this session.
                        SetUpAlarms(maxTemperature, minRPM);
                    }
                    catch (Exception setupException)
                    {
                        string errorStr = String.Format("AGM9018 Init Error SetupCannedConfiguration: {0}.", setupException.Message);
                        errorList.Append(errorStr);
                    }
                }
            }
            catch (Exception e)
            {
                // Catches throws from DoDriverInit itself, such as COM activation failures, and
                // reports them as a failed start.
                initialized = false;
                string errorStr = String.Format("Chassis Init Error: {0}.", e.Message);
                errorList.Append(errorStr);
            }
            return initialized;
        }

        #region Trigger Route Control

        protected TrigBusEnum[] _sourceMasterTriggerBus;
        protected TrigBusEnum[] SourceMasterTriggerBus
        {
            get
            {
                return _sourceMasterTriggerBus;
            }
        }


        protected TrigBusEnum[] _receiverMasterTriggerBus;
        protected TrigBusEnum[] ReceiverMasterTriggerBus
        {
            get
            {
                return _receiverMasterTriggerBus;
            }
        }

        protected TrigBusEnum[][] _sourceSlaveTriggerBus;
        protected TrigBusEnum[][] SourceSlaveTriggerBus
        {
            get
            {
                return _sourceSlaveTriggerBus;
            }
        }

        protected TrigBusEnum[][] _receiverSlaveTriggerBus;
        protected TrigBusEnum[][] ReceiverSlaveTriggerBus
        {
            get
            {
                return _receiverSlaveTriggerBus;
            }
        }

        /// <summary>
        /// The row is the slave index and the column is the master index. Only the master index is
        /// range-checked here, so a slave index beyond the table throws IndexOutOfRangeException
        /// instead.
        /// </summary>
        protected TrigBusEnum MIMOSlaveTriggerBusSetting(int slaveIndex, int masterIndex, bool isBBG)
        {
            // The check uses greater-than, so an index equal to MaxBackplaneTriggerSegments still
            // passes. It must stay a valid column of every slave row.
            if (masterIndex > MaxBackplaneTriggerSegments)
            {
                string mex = string.Format("masterIndex  great than Chassis backplane segments, input {0}, max Segment is {1}", masterIndex, MaxBackplaneTriggerSegments);
                throw new ArgumentOutOfRangeException(mex);
            }
            if (isBBG)
                return SourceSlaveTriggerBus[slaveIndex][masterIndex];
            else
                return ReceiverSlaveTriggerBus[slaveIndex][masterIndex];
        }

        /// <summary>
        /// This path has no range check, so an index past the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected TrigBusEnum MIMOMasterTriggerBusSetting(int masterIndex, bool isBBG)
        {

            if (isBBG)
                return SourceMasterTriggerBus[masterIndex];
            else
                return ReceiverMasterTriggerBus[masterIndex];
        }

        /// <summary>
        /// Set up trigger_in lines according to the definition.
        /// Multi eval, MIMO, wideband MIMO and HCDR capability are supported for now.
        /// </summary>
        public void SetupMimoConfiguration(int[] ModuleList, bool IsMaster, int ModuleIndex, bool IsBBG)
        {
            // The limit is MaxBackplaneTriggerSegments, so on the base chassis ModuleIndex can be
            // 0 to 3. This matches the four entries in each routing table.
            if (ModuleIndex > MaxBackplaneTriggerSegments)
            {
                string mex = string.Format("ModuleIndex great than Chassis backplane segments, input {0}, max Segment is {1}", ModuleIndex, MaxBackplaneTriggerSegments);
                throw new ArgumentOutOfRangeException(mex);
            }

            // Source modules use backplane lines 0 to 3 and receivers use lines 4 to 7. For
            // example, ModuleIndex 2 gives line 2 for a source and line 6 for a receiver.
            int triggerLine = (IsBBG == true) ? ModuleIndex : ModuleIndex + MIMO_WDIF_LINE_START;
            TrigBusEnum triggerLinesetting = TrigBusEnum.TrigBusIsolateAll;
            if (IsMaster)
            {
                triggerLinesetting = MIMOMasterTriggerBusSetting(ModuleIndex, IsBBG);
            }
            else
            {
                // A slave looks up its route by its own index and the master's index, taken from
                // ModuleList[0]. ModuleList must therefore hold at least one entry on the slave
                // path. It is not read on the master path.
                triggerLinesetting = MIMOSlaveTriggerBusSetting(ModuleIndex, ModuleList[0], IsBBG);
            }
            //Trigger lines 0, 1, 2, 3 are mapped to BackPlane Lines 4, 5, 6, 7 respectively.
            SetTriggerRoute((short)triggerLine, triggerLinesetting);
        }

        /// <summary>
        /// Fills the four routing tables used by SetupMimoConfiguration. Subclasses that override
        /// this must fill all four, or the lookups hit null arrays.
        /// </summary>
        protected virtual void BuildBusConfig()
        {
            //Based on keysight M9021A/m9020A development guide, 
            //the same config for master/slave/test do not work for instr connect, hangs on 
            //some MIMO combinations. We have to config all three sets.

            //For 0: BBG/ESG, 1: ESG, 2: ESG, 3: ESG
            //M9021A development guide P54, Table 2-12. Master BBG Setting for MIMO Trigger Configurations
            _sourceMasterTriggerBus = new TrigBusEnum[4] {  TrigBusEnum.TrigBus1To2To3, //P54, 1) BBG(M), ESG
                                                            TrigBusEnum.TrigBus1To2To3, // P54, 2) BBG(M), ESG, ESG
                                                            TrigBusEnum.TrigBus2To1And3,// P54, 3) ESG(M), BBG, ESG
                                                            TrigBusEnum.TrigBus3To2To1};// P54, 4) ESG(M), ESG, BBG
            //For 0: BBG/ESG, 1: ESG, 2: ESG, 3: ESG
            _receiverMasterTriggerBus = new TrigBusEnum[4] {  TrigBusEnum.TrigBus1To2To3, //P54, 1) BBG(M), ESG
                                                              TrigBusEnum.TrigBus2To1And3,// P54, 2) BBG(M), ESG, ESG
                                                              TrigBusEnum.TrigBus3To2To1, // P54, 3) ESG(M), BBG, ESG
                                                              TrigBusEnum.TrigBus3To2To1};// P54, 4) ESG(M), ESG, BBG

            //M9021A development guide P55, Table 2-13. Slave BBG Setting for MIMO Trigger Configurations
            // 4) BBG(S), ESG(M)
            TrigBusEnum[] slaveMasterIsBbgEsg = new TrigBusEnum[4] { TrigBusEnum.TrigBusIsolateAll,
                                                                     TrigBusEnum.TrigBusIsolateAll,
                                                                     TrigBusEnum.TrigBus1To2,
                                                                     TrigBusEnum.TrigBus1To2To3};
            // 5) BBG(S), ESG(S), ESG(M)
            TrigBusEnum[] slavesMasterIsBbgEsgEsg = new TrigBusEnum[4] 
                                                                  { TrigBusEnum.TrigBusIsolateAll,
                                                                    TrigBusEnum.TrigBusIsolateAll,
                                                                    TrigBusEnum.TrigBus1To2,
                                                                    TrigBusEnum.TrigBus1To2To3};
            // 6) ESG(S), BBG(M), ESG
            TrigBusEnum[] slaveMasterIsEsgBbgEsg = new TrigBusEnum[4] 
                                                                  { TrigBusEnum.TrigBus2To1,
                                                                    TrigBusEnum.TrigBus2To1,
                                                                    TrigBusEnum.TrigBusIsolateAll,
                                                                    TrigBusEnum.TrigBus2To3 };
            // 7) ESG(S), ESG(M), BBG
            TrigBusEnum[] slaveMasterIsEsgEsgBbg = new TrigBusEnum[4] 
                                                                  { TrigBusEnum.TrigBus3To2To1,
                                                                    TrigBusEnum.TrigBus3To2To1,
                                                                    TrigBusEnum.TrigBus3To2,
                                                                    TrigBusEnum.TrigBusIsolateAll};
            // Each row index is the slave index and each column is the master index.
            _sourceSlaveTriggerBus = new TrigBusEnum[4][]{
                                                            slaveMasterIsBbgEsg,
                                                            slavesMasterIsBbgEsgEsg,
                                                            slaveMasterIsEsgBbgEsg,
                                                            slaveMasterIsEsgEsgBbg
                                                        };
                                                        
            
            // 6) BBG(S), ESG(M), 
            TrigBusEnum[] slaveMasterIsEsgReceiver1 = new TrigBusEnum[4] 
                                                                    { TrigBusEnum.TrigBusIsolateAll,
                                                                        TrigBusEnum.TrigBus1To2,
                                                                        TrigBusEnum.TrigBus1To2To3,
                                                                        TrigBusEnum.TrigBus1To2To3 };
            TrigBusEnum[] slaveMasterIsEsgReceiver2 = new TrigBusEnum[4] 
                                                                    { TrigBusEnum.TrigBus2To1,
                                                                        TrigBusEnum.TrigBusIsolateAll,
                                                                        TrigBusEnum.TrigBus2To3,
                                                                        TrigBusEnum.TrigBus2To3 };
            TrigBusEnum[] slaveMasterIsEsgReceiver3 = new TrigBusEnum[4] 
                                                                    { TrigBusEnum.TrigBus3To2To1,
                                                                        TrigBusEnum.TrigBus3To2,
                                                                        TrigBusEnum.TrigBusIsolateAll,
                                                                        TrigBusEnum.TrigBusIsolateAll };
            // Rows 2 and 3 refer to the same array instance. A change to one row through the table
            // also shows up in the other.
            _receiverSlaveTriggerBus = new TrigBusEnum[4][]{
                                                                  slaveMasterIsEsgReceiver1,
                                                                  slaveMasterIsEsgReceiver2,
                                                                  slaveMasterIsEsgReceiver3,
                                                                  slaveMasterIsEsgReceiver3
                                                                };
        }

        #endregion

        /// <summary>
        /// Text command entry for route queries and bus clean up.
        /// </summary>
        /// <returns></returns>
        public string DoMagic(string args)
        {
            // Commands are fields separated by semicolons. The first field selects a query or a
            // setter, and the second field names the operation.
            String[] args_arr = args.Split(';');

            // |args_arr|
            // GetValue;QueryRoute;## source M9021B with source M9021A
            // GetValue;QueryRouteAll

            // GetValue : pratically a query with returns
            // SetValue : pratically a modifier with no returns
            if (args_arr[0] == "GetValue")
            {
                // Any command this method does not recognise falls through and returns an empty
                // string.
                if (args_arr.Length > 1)
                {
                    //GetValue;QueryRoute;0;0
                    
                    if (args_arr[1] == "QueryRoute" )
                    {
                        // A array where,
                        // Index 0 = GetValue , 1 = QueryRouteid, 2 = ThatBus, 3 = this Trigger
                        // Values for Index 2 and 3 needs to used by the ChassisControl in question
                        if (args_arr.Length > 3)
                        {
                            // Both parse results are used even if parsing fails. TryParse then
                            // sets the value to 0, so a bus that cannot be parsed becomes 0, fails
                            // the range check below and gives an empty string.
                            int ThatBus = 1, ThatTrigger = 0;

                            Int32.TryParse(args_arr[2], out ThatBus);
                            Int32.TryParse(args_arr[3], out ThatTrigger);
                            // Buses 1 to MaxBackplaneTriggerSegments (1 to 3 by default) and
                            // triggers 0 to MaxTriggerNumber (0 to 7 by default) are accepted.
                            // Anything else falls through to the empty result.
                            if((ThatBus > 0 && ThatBus <= MaxBackplaneTriggerSegments) 
                                && (ThatTrigger >= 0 && ThatTrigger <= MaxTriggerNumber))

                            return RouteInformation(ThatBus, ThatTrigger);
                        }
                    }
                    else if (args_arr[1] == "QueryRouteAll")
                    {
                        return RouteInformation();
                    }
                }
            }
            else if (args_arr[0] == "SetValue" && args_arr.Length > 1)
            {
                // The setter returns an empty string. On ChassisM9018A, ClearAll throws
                // NotImplementedException, so the exception reaches the caller.
                if (args_arr[1] == "ClearAll")
                {
                    ClearAll();
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Subclasses override this to match how many bus segments their backplane has. It limits
        /// both the module index in SetupMimoConfiguration and the bus number in DoMagic.
        /// </summary>
        public virtual int MaxBackplaneTriggerSegments
        { 
         get { return 3; } //Trigger Bus, 1, 2, 3 
        }

        public virtual int MaxTriggerNumber
        { 
            get { return 7; } //Trigger line, 0 ~ 7
        }

        /// <summary>
        /// Routes across the backplane bus segments
        /// </summary>
        public enum TrigBusEnum
        {
            /// <summary>
            /// Routes are passed to the driver by name through MappingTrigBusEnum, not by these
            /// numbers.
            /// </summary>
            TrigBusIsolateAll = 0,
            TrigBus1To2 = 1,
            TrigBus1To2To3 = 2,
            TrigBus2To1 = 3,
            TrigBus2To3 = 4,
            TrigBus2To1And3 = 5,
            TrigBus3To2 = 6,
            TrigBus3To2To1 = 7,
        }
    }

    public class ChassisFactory
    {
        /// <summary>
        /// The first attempt uses ChassisM9010 when the module name contains M9010, and the base
        /// family otherwise. If that attempt fails and the name contains M9018, a second attempt is
        /// made with the AgM9018 driver class.
        /// </summary>
        public IChassisControl Create(string module, string visaAddress, StringBuilder errorList, int maxTemperature, int minRpm, ref bool chassisAvailable)
        {
            IChassisControl chassis = null;
            if (module.Contains("M9010"))
            {
                chassis = new ChassisM9010();
            }
            else
            {
                chassis = new BaseChassisFamily();
            }
            //We created the chassis according to measurement extensions,
            //For now, we only support M9010&M9018,
            //ChassisFactory() design for more cases.

            chassisAvailable = false;
            // Errors from the first attempt collect in this local list. They reach the caller's
            // errorList when no attempt succeeds.
            StringBuilder retErrorList = new StringBuilder();
            chassisAvailable = chassis.OpenAndInit(visaAddress, retErrorList, maxTemperature, minRpm);
            if (chassisAvailable == false)
            {
                if (module.Contains("M9018"))
                {
                    chassis = new ChassisM9018A();
                    chassisAvailable = chassis.OpenAndInit(visaAddress, errorList, maxTemperature, minRpm);
                    if (!chassisAvailable)
                    {
                        // The caller's list ends up with the first attempt's errors, followed by
                        // the errors from the M9018A attempt.
                        retErrorList.Append(errorList.ToString());
                        errorList.Clear();
                        errorList.Append(retErrorList.ToString());
                    }
                    if (chassisAvailable)
                    {
                        return chassis;
                    }
                    // Returns null when no attempt succeeded. chassisAvailable is false in that
                    // case.
                    return null;
                }
                errorList.Append(retErrorList.ToString());
                return null;
            }
            else
            {
                return chassis;
            }
        }


    }//ChassisFactory

    public class ChassisM9010 : BaseChassisFamily
    {
        /// <summary>
        /// Business for M9010
        /// </summary>
        protected override void BuildBusConfig()
        {
            // The M9010 tables hold two entries each, so master and slave indices must be 0 or 1
            // on this chassis.
            _sourceMasterTriggerBus = new AbstractChassisControl.TrigBusEnum[2] { AbstractChassisControl.TrigBusEnum.TrigBus1To2, AbstractChassisControl.TrigBusEnum.TrigBus2To1 };
            _receiverMasterTriggerBus = new AbstractChassisControl.TrigBusEnum[2] { AbstractChassisControl.TrigBusEnum.TrigBus1To2, AbstractChassisControl.TrigBusEnum.TrigBus2To1 };

            _sourceSlaveTriggerBus = new AbstractChassisControl.TrigBusEnum[2][] {
                new AbstractChassisControl.TrigBusEnum[2]{ AbstractChassisControl.TrigBusEnum.TrigBusIsolateAll, AbstractChassisControl.TrigBusEnum.TrigBus1To2},
                new AbstractChassisControl.TrigBusEnum[2]{AbstractChassisControl.TrigBusEnum.TrigBus2To1, AbstractChassisControl.TrigBusEnum.TrigBusIsolateAll}
            };

            _receiverSlaveTriggerBus = new AbstractChassisControl.TrigBusEnum[2][] {
                new AbstractChassisControl.TrigBusEnum[2]{ AbstractChassisControl.TrigBusEnum.TrigBusIsolateAll, AbstractChassisControl.TrigBusEnum.TrigBus1To2},
                new AbstractChassisControl.TrigBusEnum[2]{AbstractChassisControl.TrigBusEnum.TrigBus2To1, AbstractChassisControl.TrigBusEnum.TrigBusIsolateAll}
            };
        }

    }//ChassisM9010

    public class ChassisM9018A : AbstractChassisControl
    {
        private AgM9018.Interop.IAgM9018 m_chassis;
        #region Virtual Method Implementation
        /// <summary>
        /// Did it init.
        /// </summary>
        /// <param name="visaAddress"></param>
        /// <param name="errorList"></param>
        /// <returns></returns>
        public override bool DoDriverInit(string visaAddress, StringBuilder errorList)
        {
            //M9018 Community Rework

            // close the chassis if it's already open..
            SafeCloseAndPrepareForInit();
            // Counts retries of the two transient errors. Other COM errors end the loop right
            // away.
            int attempts = 0;
            bool status = false;

            do
            {
                try
                {
                    using (var sw = new StreamWriter(Path.Combine(Path.GetTempPath(), "testtt.txt")))
                    {
                        sw.WriteLine("Trying to init chassis");
                        m_chassis.Initialize(visaAddress, true, true, null);
                        sw.WriteLine(string.Format("Init OK, SerialNumber is {0}",
                            m_chassis.System.SerialNumber));
                    }

                    Trace.WriteLine("Chassis Init OK PCIeLink = " + m_chassis.PCIeLink);
                    status = true;
                }
                catch (COMException e)
                {
                    // This one driver error code is treated as a successful start, so the loop
                    // ends and true is returned.
                    if (e.ErrorCode == -2147205115)
                    {
                        status = true;
                    }
                    else if (e.ErrorCode == ERROR_SMB_READ_FAILED || e.ErrorCode == ERROR_VISA_TIMEOUT)
                    {
                        string errorStr = String.Format("AGM9018 Init Error: {0}, {1}.", e.ErrorCode, e.Message);

                        // The post-increment lets retries happen while attempts is 0 to 5. The
                        // seventh transient failure stops the loop, after six waits of 300 ms,
                        // about 1.8 s in total.
                        if (attempts++ > 5)
                        {
                            errorList.Append(errorStr);
                            // After the retries are used up, the result is whatever the driver
                            // reports as its state, not a fixed false.
                            return m_chassis.Initialized;
                        }

                        // give it another go..
                        SafeCloseAndPrepareForInit();
                        Thread.Sleep(300); // wait a bit before trying again !

                    }
                    else
                    {
                        string errorStr = String.Format("AGM9018 Init Error: {0}, {1}.", e.ErrorCode, e.Message);
                        errorList.Append(errorStr);
                        return m_chassis.Initialized;
                    }
                }

            }
            while (status == false);
            // M9018 Community Rework
            return status;
        }

        /// <summary>
        /// Closes the instance if in use and prepares it for initialization.
        /// Throws if it fails
        /// </summary>
        private void SafeCloseAndPrepareForInit()
        {
            // Close errors are ignored so that a half-open instance cannot block creating a new
            // one. Failures while creating the instance are not caught and propagate to the
            // caller.
            try
            {
                if (m_chassis != null)
                {
                    m_chassis.Close();
                }
            }
            catch (Exception) { }

            m_chassis = (AgM9018.Interop.AgM9018)Activator.CreateInstance(Type.GetTypeFromCLSID(
                        new Guid("{16FE97D2-5AB0-4104-A38F-BA585E96B067}")));
        }

        /// <summary>
        /// Is a connection open
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                // False after Shutdown, because m_chassis is set to null there.
                return (m_chassis != null) && m_chassis.Initialized;
            }
        }


        /// <summary>
        /// Closes the connection
        /// </summary>
        public override void Shutdown()
        {
            if (m_chassis != null)
            {
                // Unlike SafeCloseAndPrepareForInit, this Close call is not wrapped, so driver
                // errors reach the caller. m_chassis stays set in that case.
                m_chassis.Close();
                m_chassis = null;
            }
        }

        /// <summary>
        /// The model name of the chassis
        /// </summary>
        public override string ModelName
        {
            get
            {
                // When the chassis is not open, a fixed model name is returned instead of a driver
                // query.
                if (IsOpen)
                    return m_chassis.Identity.InstrumentModel;
                else
                    return "M9018A";
            }
        }

        /// <summary>
        /// Chassis serial number
        /// </summary>
        public override string SerialNumber
        {
            get
            {
                if (IsOpen)
                    return m_chassis.System.SerialNumber;
                else
                    return "00000000000";
            }
        }


        /// <summary>
        /// Link speed and width
        /// </summary>
        /// <returns></returns>
        public override string GetPCIeLink()
        {
            if (IsOpen)
                return m_chassis.PCIeLink;
            else
                return "PCIeLink unknown";
        }


        /// <summary>
        /// Set up alarms for the chassis
        /// </summary>
        /// <param name="maxTemperature">The maximum temperature in degrees C</param>
        /// <param name="minRPM">the minimum RPM</param>
        /// <returns></returns>
        public override void SetUpAlarms(int maxTemperature, int minRPM)
        {
            // Each alarm is cleared right after it is configured, so a condition latched before
            // this session does not show up on the first poll.
            m_chassis.TemperatureSensors.Alarm.Configure(true, maxTemperature);
            m_chassis.TemperatureSensors.Alarm.Clear();
            m_chassis.Fans.Alarm.Configure(true, minRPM);
            m_chassis.Fans.Alarm.Clear();
        }


        /// <summary>
        /// routine to check the chassis for tripping of the temperature /fan alarm.
        /// If the fan alarm has occured, clear and check again.
        /// The only reason we have to do this here, and not within the gropu broadcast 
        /// is that we need to turn off various modules but NOT the chassis
        /// so the chassis must handle this.
        /// </summary>
        /// <returns></returns>
        public override bool SmartTemperaturePoll(out string alarmMessage)
        {
            if (IsOpen)
            {
                // The temperature alarm is reported at once, with no clear and recheck, unlike the
                // fan alarm below.
                if (m_chassis.TemperatureSensors.Alarm.Occurred == true)
                {
                    alarmMessage = "Temperature alarm tripped on chassis";
                    return true;
                }

                // few fan alaims are getting tripped on the switches..
                // Possible solution to see if fan RPM is reducing for 2 succesive
                // readings over at least 10 seconds
                // or just switch it off across the board ?
                if (m_chassis.Fans.Alarm.Occurred == true)
                {
                    // it may only be momentary.. for parts swapping, try clearing it and waiting a moment
                    m_chassis.Fans.Alarm.Clear();
                    // The fan alarm counts only if it is still set 10 ms after being cleared, so
                    // momentary trips are ignored.
                    Thread.Sleep(10);
                    if (m_chassis.Fans.Alarm.Occurred == true)
                    {
                        alarmMessage = "Fan alarm tripped on chassis";
                        return true;
                    }
                }
            }
            // The message is empty whenever the method returns false, including when the chassis
            // is not open.
            alarmMessage = "";
            return false;
        }

        /// <summary>
        /// Sets the maximum RPM temperature
        /// </summary>
        /// <param name="maxRPGTemperature"></param>
        public override void SetMaxRPMTemperature(int maxRPGTemperature)
        {
            // for some unbelievably strange reason, although the chassis checks for valid temperature values when 
            // passed, the return to get the values is actually called rpm.. that's not temperature !!
            if (maxRPGTemperature == 0)
                maxRPGTemperature = 50;
            else if (maxRPGTemperature < 40)
                maxRPGTemperature = 40;
            else if (maxRPGTemperature > 60)
                maxRPGTemperature = 60;
            m_chassis.Fans.Control.MaxRPMTemperature = maxRPGTemperature;
        }


        /// <summary>
        /// Routes by slot number and module count, writing straight to the driver instead of using
        /// the routing tables. The line base is 0 for a source and 4 for a receiver.
        /// </summary>
        public void SetupMimoConfiguration_EXM(int[] ModuleList, bool IsMaster, int Slot, bool IsBBG)
        {
            int triggerlines;
            // Perhaps check the for the availablity of the instrument for the addressing scheme. At the moment, for setter
            // the sourceRef is made accessible through index(2) through the pipeline
            // We can also limit the triggerline numbers and output the desired output from here
            if (IsBBG == true)
            {
                triggerlines = 0;
            }
            else
            {
                triggerlines = MIMO_WDIF_LINE_START;
            }

            if (IsMaster == true)
            {
                // The master routes depend on how many entries ModuleList has. A count of 0, or
                // more than 3, throws.
                switch (ModuleList.Length)    // no of slave modules
                {
                    case 1:
                        {
                            // if sourceRef is for BBG or ESG is in Slot index 0, then 
                            // adjust trigger line
                            if (ModuleList[0] == 1)
                            {
                                if (IsBBG == true)
                                    m_chassis.TriggerBus.Connect(triggerlines, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
                                else
                                    m_chassis.TriggerBus.Connect(triggerlines, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus1To2);
                            }
                            else
                            {
                                if (IsBBG == true)
                                    m_chassis.TriggerBus.Connect(triggerlines + 2, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus2To3);
                                else
                                    m_chassis.TriggerBus.Connect(triggerlines + 2, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
                            }
                            break;
                        }
                    case 2:
                    case 3:
                        {
                            m_chassis.TriggerBus.Connect(triggerlines, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus1To2To3);
                            break;
                        }
                    default:
                        {
                            throw new Exception("Invalid syncref10 module count");
                        }

                }
            }
            else if (ModuleList[0] == 0)    // if sourceRef is for BBG or ESG is in slave
            {
                // For a slave whose ModuleList[0] is 0, the slot selects the line and route. Slots
                // 10, 12 and 13, and any slot not listed, leave the routing unchanged.
                switch (Slot)
                {
                    case 10:
                        {
                            break;
                        }
                    case 12:
                        {
                            break;
                        }
                    case 13:
                        {
                            break;
                        }
                    case 6:
                        {
                            m_chassis.TriggerBus.Connect(triggerlines + 1, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
                            break;
                        }
                    case 9:
                        {
                            m_chassis.TriggerBus.Connect(triggerlines + 1, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus2To1);
                            break;
                        }
                    case 11:
                        {
                            m_chassis.TriggerBus.Connect(triggerlines + 2, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus2To1);
                            break;
                        }
                    case 14:
                        {
                            m_chassis.TriggerBus.Connect(triggerlines + 2, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus3To2To1);
                            break;
                        }
                    case 15:
                    case 18:
                        {
                            m_chassis.TriggerBus.Connect(triggerlines + 3, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus3To2To1);
                            break;
                        }
                }
            }
            else
            {
                // Slaves with any other master index use line base + 3.
                if (IsBBG == true)
                    m_chassis.TriggerBus.Connect(triggerlines + 3, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus3To2);
                else
                    m_chassis.TriggerBus.Connect(triggerlines + 3, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            }
        }

        public override void SetTriggerRoute(short busLine, TrigBusEnum route)
        {
            // The short busLine is passed to the driver as the line number, from 0 to 7.
            m_chassis.TriggerBus.Connect(busLine, MappingTrigBusEnum(route));
        }

        private AgM9018.Interop.AgM9018TrigBusEnum MappingTrigBusEnum(TrigBusEnum route)
        {
            // Any value not named in the switch maps to isolate-all.
            AgM9018.Interop.AgM9018TrigBusEnum configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll;
            switch (route)
            {
                case TrigBusEnum.TrigBusIsolateAll:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll;
                    break;
                case TrigBusEnum.TrigBus1To2:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus1To2;
                    break;
                case TrigBusEnum.TrigBus1To2To3:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus1To2To3;
                    break;
                case TrigBusEnum.TrigBus2To1:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus2To1;
                    break;
                case TrigBusEnum.TrigBus2To3:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus2To3;
                    break;
                case TrigBusEnum.TrigBus2To1And3:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus2To1And3;
                    break;
                case TrigBusEnum.TrigBus3To2:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus3To2;
                    break;
                case TrigBusEnum.TrigBus3To2To1:
                    configSetting = AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBus3To2To1;
                    break;
                default:
                    break;
            }
            return configSetting;
        }
        #endregion


        /// <summary>
        /// Conduct specific function for a chassis into a known state
        /// </summary>
        public override void SetupCannedConfiguration()
        {
            // Isolate all lines to defaults
            m_chassis.TriggerBus.Connect(0, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            // Lines 0 to 7 cover both the source and the receiver halves used by the routing code.
            m_chassis.TriggerBus.Connect(1, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            m_chassis.TriggerBus.Connect(2, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            m_chassis.TriggerBus.Connect(3, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            m_chassis.TriggerBus.Connect(4, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            m_chassis.TriggerBus.Connect(5, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            m_chassis.TriggerBus.Connect(6, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
            m_chassis.TriggerBus.Connect(7, AgM9018.Interop.AgM9018TrigBusEnum.AgM9018TrigBusIsolateAll);
        }


        /// <summary>
        /// Gets all the temperature sensors from the chassis
        /// </summary>
        /// <returns>A comma separated list of the sensor readings</returns>
        public override string GetAllTempSensorReadings()
        {
            string al_readings = "";

            if (IsOpen)
            {
                int numSensors = m_chassis.TemperatureSensors.Count;
                for (int i = 0; i < numSensors; i++)
                {
                    // The driver collection index is 1-based and returns the sensor name. The
                    // reading is then looked up by that name.
                    string name = m_chassis.TemperatureSensors[i + 1];
                    al_readings += m_chassis.TemperatureSensors[name].Temperature.ToString();
                    if (i + 1 < numSensors)
                        al_readings += ",";
                }
            }
            // Returns an empty string when the chassis is not open or has no sensors.
            return al_readings;
        }


        /// <summary>
        /// Gets all the fan sensors from the chassis
        /// </summary>
        /// <returns>A comma separated list of the sensor readings</returns>
        public override string GetAllFanSensorReadings()
        {
            string al_readings = "";

            if (IsOpen)
            {
                int numSensors = m_chassis.Fans.Count;
                for (int i = 0; i < numSensors; i++)
                {
                    // Like temperature sensors, fans are indexed from 1 to get the name, then read
                    // by name.
                    string name = m_chassis.Fans[i + 1];
                    al_readings += m_chassis.Fans[name].RPM.ToString();
                    if (i + 1 < numSensors)
                        al_readings += ",";
                }
            }
            return al_readings;
        }

        #region Trigger Route Control

        /// <summary>
        /// Bus clean up in chassis level.
        /// </summary>
        public override void ClearAll()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// To verify start/stop pulse transfer sanarios between BBG/ESGs
        /// </summary>
        /// <param name="busLine">0..3 for access line 4..7 in chassis</param>
        /// <param name="triggerLine">0 ~ 7</param>
        /// <returns>the string with 0b0000_...</returns>
        public override string RouteInformation(int busLine, int triggerLine)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// All route information, but slow
        /// </summary>
        /// <returns>a route information for all backplane lines</returns>
        public override string RouteInformation()
        {
            throw new NotImplementedException();
        }
        #endregion
    }

    /// <summary>
    /// The Windows service: hosts ObtCommonControl on the WCF endpoint of App.config and starts
    /// its chassis monitoring.
    /// </summary>
    public class ObtCommonControlService : ServiceBase
    {
        private ObtCommonControl m_obtCommonControl;
        private ServiceHost m_serviceHost;

        public ObtCommonControlService()
        {
            ServiceName = "Obt Common Control Service";
        }

        public static void Main()
        {
            ServiceBase.Run(new ObtCommonControlService());
        }

        protected override void OnStart(string[] args)
        {
            m_obtCommonControl = new ObtCommonControl();
            m_serviceHost = new ServiceHost(m_obtCommonControl);
            m_serviceHost.Open();
            m_obtCommonControl.Start();
        }

        protected override void OnStop()
        {
            m_obtCommonControl.Stop();
            m_serviceHost.Close();
            m_obtCommonControl.Dispose();
        }
    }
}
