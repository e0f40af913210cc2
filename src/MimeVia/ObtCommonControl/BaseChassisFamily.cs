/*
 * Controls a PXI chassis and its backplane trigger routing through the Keysight chassis and
 * trigger drivers. DoDriverInit opens the chassis session, derives the backplane address from the
 * chassis number, opens the trigger manager on it and resets the per-line route record, retrying
 * on certain COM errors. IsOpen requires both sessions, and the sensor, model, serial and link
 * queries fall back to fixed text when it is false. SetTriggerRoute tears down the route last set
 * on a bus line before setting the new one, using TriggerRouteState to turn a route value into a
 * source slot and sink slots. SafeCloseAndPrepareForInit releases both sessions and is shared by
 * init, retry and Shutdown.
 */
using System;
using System.Collections.Generic;
using Keysight.KtMPxiChassis;
using Keysight.KtMTrig;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace Agilent.MimeVia.ObtCommonControl
{
    /// <summary>
    /// Holds two driver sessions, the chassis and the backplane trigger manager, which stay null
    /// until DoDriverInit opens them and are set back to null by SafeCloseAndPrepareForInit.
    /// </summary>
    public class BaseChassisFamily : AbstractChassisControl
    {
        protected KtMPxiChassis m_chassis = null;
        /// <summary>
        /// Created once in the constructor and kept across re-initialisation; DoDriverInit hands it
        /// each newly opened trigger manager.
        /// </summary>
        protected PxiInformationHelpper _pxiInforHelpper = null;

        protected AbstractChassisControl.TrigBusEnum[] mLastTrigBusEnum = null; // used to keep track of last TriggerBus of channel

        /// <summary>
        /// Backplane trigger session; SetupCannedConfiguration, ClearAll, RouteInformation(int,
        /// int) and MaxBackplaneTriggerSegments use it without a null check, so they need a
        /// completed DoDriverInit.
        /// </summary>
        protected KtMTrig mTriggerManager = null;

        public BaseChassisFamily()
        {
            _pxiInforHelpper = new PxiInformationHelpper();
            mLastTrigBusEnum = new AbstractChassisControl.TrigBusEnum[8];
        }

        /// <summary>
        /// Initialization of chassis
        /// </summary>
        /// <param name="visaAddress"> Chassis address</param>
        /// <param name="errorList">Log any errors</param>
        /// <returns></returns>
        public override bool DoDriverInit(string visaAddress, StringBuilder errorList)
        {
            SafeCloseAndPrepareForInit();  // close to be sure anything opened previously is cleared up

            int numRetries = 0;
            bool success = false;

            do
            {
                try
                {
                    // Only COMException is caught below; any other exception type thrown in this
                    // block leaves DoDriverInit and goes to the caller.
                    m_chassis = new KtMPxiChassis(visaAddress, true, true);

                    /// Open backplane trigger with address acquired from chassis 
                    string backPlaneVisaAddress = GetBackplaneAddress(m_chassis.System.ChassisNumber);
                    // Fixed option string for the trigger driver, with simulation turned off.
                    string mOptions = "Simulate=false, DriverSetup=ClientLabel=VXT MIMO Control, Model=";

                    bool resetDevice = false;

                    bool optionSimulate = false;

                    // Only reached with a non-empty address from GetBackplaneAddress, so the else
                    // branch returns false with a message and no retry.
                    if (backPlaneVisaAddress != string.Empty && backPlaneVisaAddress != null)
                    {
                        // Opens the trigger manager at the derived address without resetting the
                        // device, e.g. chassis number 1 gives PXI0::1::BACKPLANE.
                        mTriggerManager = new KtMTrig(backPlaneVisaAddress, resetDevice, optionSimulate, mOptions);
                        _pxiInforHelpper.TriggerManagerInit(mTriggerManager);

                        // initiate mLasTrigBusEnum
                        for (int ii = 0; ii < mLastTrigBusEnum.Length; ii++)
                        {
                            // Starting every line at TrigBusIsolateAll makes the first
                            // SetTriggerRoute on each line skip the clear step, since no route is
                            // recorded yet.
                            mLastTrigBusEnum[ii] = AbstractChassisControl.TrigBusEnum.TrigBusIsolateAll;
                        }
                        System.Diagnostics.Trace.WriteLine("PCIeLink = " + m_chassis.SystemSlot.PCIeLink);
                        // Ends the loop; the method then returns true.
                        success = true;
                    }

                    else
                    {
                        errorList.Append("backplane address find fail!");
                        return false;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // This one code is counted as success: the loop ends and true is returned even
                    // though the trigger manager was not opened by this attempt.
                    if (ex.ErrorCode == -2147205115)
                    {
                        // chassis controller found is not the right family, likely connected to a M9010/M9019A, just move on
                        success = true;
                    }
                    else if (ex.ErrorCode == ERROR_SMB_READ_FAILED || ex.ErrorCode == ERROR_VISA_TIMEOUT)
                    {
                        // Try to close and retry the initialiaztion operation
                        string errString = string.Format("AGM9018 Init Error: {0}, {1}.", ex.ErrorCode, ex.Message);
                        // Post-increment check: failures one to six see values 0 to 5 and retry,
                        // the seventh sees 6 and gives up, so there are at most seven attempts in
                        // all.
                        if (numRetries++ > 5)
                        {
                            errorList.Append(errString);
                            return false; // give up
                        }
                        else
                        {
                            // Releases whatever the failed attempt opened before the next attempt
                            // creates new sessions, then pauses 300 ms.
                            SafeCloseAndPrepareForInit();
                            System.Diagnostics.Trace.WriteLine(errString + " RETRYING!");
                            Thread.Sleep(300);
                            // will loop around to retry
                        }
                    }
                    else
                    {
                        // The message is appended but true is returned, so the caller sees success
                        // together with a non-empty errorList.
                        string errString = string.Format("AGM9018 Init Error: {0}, {1}.", ex.ErrorCode, ex.Message);
                        errorList.Append(errString);
                        return true; // serious error, but don't prevent use of navigators that would work anyhyow (1016 family is the primary need right now)
                    }
                }
            }
            while (!success);

            // Only reached with success true, since every other exit returns from inside the loop.
            return success;
        }

        // return -1 if the xppected format is not recgonized
        private int GetChassisNumberFromAddress(string resourceName)
        {
            // Splits on "::", so "PXI0::3::BACKPLANE" gives ["PXI0", "3", "BACKPLANE"] and returns
            // 3; fewer than three parts, a third part other than BACKPLANE, or a non-numeric
            // second part all throw, and the catch turns each into -1.
            try
            {
                const string delimiter = "::";
                string[] splitStr = Regex.Split(resourceName, delimiter);

                if (splitStr[2] != "BACKPLANE")
                {
                    throw new InvalidOperationException("Unable to retrieve chassis number due to invalid chassis backplane address format is used. Valid chassis backplane address format: \"PXI0::'Chassis Number'::BACKPLANE\".");
                }

                return int.Parse(splitStr[1]);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds the backplane resource name from a chassis number, e.g. 2 gives
        /// PXI0::2::BACKPLANE; the interface number is fixed at 0 and the result is never empty.
        /// </summary>
        private string GetBackplaneAddress(int chassisNumber)
        {
            return String.Format("PXI0::{0}::BACKPLANE", chassisNumber);
        }

        /// <summary>
        /// Releases both sessions, clearing every client's routes and reservations before closing
        /// the trigger manager. All exceptions are swallowed, so a throw from one step skips the
        /// remaining steps and leaves those fields as they were.
        /// </summary>
        private void SafeCloseAndPrepareForInit()
        {
            try
            {
                if (m_chassis != null)
                {
                    m_chassis.Close();
                    m_chassis = null;
                }
                if (mTriggerManager != null)
                {
                    // clear all routes
                    mTriggerManager.System.Administration.ClearAllRoutesAndReservationsAllClients();

                    mTriggerManager.Close();
                    mTriggerManager = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same release path as init, so after a Shutdown whose closes succeed IsOpen
        /// returns false and DoDriverInit can be called again.
        /// </summary>
        public override void Shutdown()
        {
            SafeCloseAndPrepareForInit();
        }

        public override bool IsOpen
        {
            get
            {
                // Both sessions are required; a chassis opened without a trigger manager counts as
                // closed.
                return ((m_chassis != null) && (mTriggerManager != null));
            }
        }

        public override string GetPCIeLink()
        {
            if (IsOpen)
            {
                return m_chassis.SystemSlot.PCIeLink;
            }
            return "PCIeLink unknown";
        }

        /// <summary>
        /// Uses m_chassis without an IsOpen check, so it needs a successful DoDriverInit. Each
        /// alarm is configured and then cleared, which resets any alarm state that
        /// SmartTemperaturePoll would otherwise read as tripped.
        /// </summary>
        public override void SetUpAlarms(int maxTemperature, int minRPM)
        {
            // Set a maximum temperature for chassis
            m_chassis.TemperatureSensors.Alarm.Configure(true, maxTemperature);
            m_chassis.TemperatureSensors.Alarm.Clear();

            // Set a minimum RPM for Fan Tray
            m_chassis.FanTrays["FAN_TRAY1"].Fans.Alarm.Configure(true, minRPM);
            m_chassis.FanTrays["FAN_TRAY1"].Fans.Alarm.Clear();
        }

        /// <summary>
        /// Returns true with a message when the temperature alarm is set, or when the fan alarm is
        /// still set after being cleared and rechecked 10 ms later; a closed chassis or no alarm
        /// gives false and an empty message. The temperature alarm is not cleared here.
        /// </summary>
        public override bool SmartTemperaturePoll(out string alarmMessage)
        {
            if (IsOpen)
            {
                // Check alarm conditions on this attempt
                if (m_chassis.TemperatureSensors.Alarm.Occurred)
                {
                    alarmMessage = "Temperature alarm tripped on chassis";
                    return true;
                }

                if (m_chassis.FanTrays["FAN_TRAY1"].Fans.Alarm.Occurred)
                {
                    // Retry this one as it many times is a false error
                    m_chassis.FanTrays["FAN_TRAY1"].Fans.Alarm.Clear();
                    System.Threading.Thread.Sleep(10);

                    if (m_chassis.FanTrays["FAN_TRAY1"].Fans.Alarm.Occurred)
                    {
                        alarmMessage = "Fan alarm tripped on chassis";
                        return true;
                    }
                }
            }
            alarmMessage = "";
            return false;
        }

        /// <summary>
        /// Clamps the value to 40..60, with 0 mapped to 50: 0 gives 50, 35 or any negative value
        /// gives 40, 75 gives 60 and 45 stays 45. It needs an open chassis, as m_chassis is not
        /// checked.
        /// </summary>
        public override void SetMaxRPMTemperature(int maxRPGTemperature)
        {
            if (maxRPGTemperature == 0)
            {
                maxRPGTemperature = 50;
            }
            else if (maxRPGTemperature < 40)
            {
                maxRPGTemperature = 40;
            }
            else if (maxRPGTemperature > 60)
            {
                maxRPGTemperature = 60;
            }

            m_chassis.FanTrays.Control.MaxRPMTemperature = maxRPGTemperature;
        }

        /// <summary>
        /// Clears routes and reservations held by every client on the backplane, not only this one.
        /// </summary>
        public override void SetupCannedConfiguration()
        {
            // clear all reservations; Nothing else done here yet
            mTriggerManager.System.Administration.ClearAllRoutesAndReservationsAllClients();
        }

        /// <summary>
        /// Tears down the route recorded for busLine, sets the new one, then records it; a busLine
        /// outside 0..7 throws IndexOutOfRangeException here. Any exception is only traced, and the
        /// record keeps its previous value if the set step throws.
        /// </summary>
        public override void SetTriggerRoute(short busLine, TrigBusEnum route)
        {
            try
            {
                if (mLastTrigBusEnum[busLine] != TrigBusEnum.TrigBusIsolateAll)
                {
                    TriggerRouteState(busLine, mLastTrigBusEnum[busLine], true);
                }
                // Passing TrigBusIsolateAll as the new route sets nothing, so the call only
                // removes the old route and then records the line as isolated.
                TriggerRouteState(busLine, route, false);
                mLastTrigBusEnum[busLine] = route;
                Trace.WriteLine(String.Format("Set Trigger Line {0} bus segment: {1}", busLine, route));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Turns a route into one source slot and one or two sink slots among three fixed slots,
        /// then clears or sets that path on busLine. It does nothing when no trigger manager is
        /// open or the route is TrigBusIsolateAll. Clear failures are only traced, while set
        /// failures propagate to the caller.
        /// </summary>
        private void TriggerRouteState(short busLine, TrigBusEnum route, bool clear)
        {
            if ((mTriggerManager == null) || (route == TrigBusEnum.TrigBusIsolateAll))
            {
                return;
            }

            const int slot1 = 2;
            const int slot2 = 8;
            const int slot3 = 14;

            int[] pathVariable;
            int sourceSlot = slot1;
            List<int> sinkSlotsList = new List<int>();

            // Example: TrigBus2To1And3 gives source 8 and sinks {2, 14}; TrigBus3To2To1 gives
            // source 14 and sinks {2, 8}.
            switch (route)
            {
                case TrigBusEnum.TrigBus1To2:
                    sourceSlot = slot1;
                    sinkSlotsList.Add(slot2);
                    break;

                case TrigBusEnum.TrigBus1To2To3:
                    sourceSlot = slot1;
                    sinkSlotsList.Add(slot2);
                    sinkSlotsList.Add(slot3);
                    break;

                case TrigBusEnum.TrigBus2To1:
                    sourceSlot = slot2;
                    sinkSlotsList.Add(slot1);
                    break;

                case TrigBusEnum.TrigBus2To1And3:
                    sourceSlot = slot2;
                    sinkSlotsList.Add(slot1);
                    sinkSlotsList.Add(slot3);
                    break;

                case TrigBusEnum.TrigBus2To3:
                    sourceSlot = slot2;
                    sinkSlotsList.Add(slot3);
                    break;

                case TrigBusEnum.TrigBus3To2:
                    sourceSlot = slot3;
                    sinkSlotsList.Add(slot2);
                    break;

                case TrigBusEnum.TrigBus3To2To1:
                    sourceSlot = slot3;
                    sinkSlotsList.Add(slot1);
                    sinkSlotsList.Add(slot2);
                    break;

                case TrigBusEnum.TrigBusIsolateAll:
                    break;
            }

            pathVariable = sinkSlotsList.ToArray();
            if (clear)
            {
                try
                {
                    // clear trignalTrigger routes
                    mTriggerManager.ClearTriggerPathBetweenSlots(sourceSlot, pathVariable, busLine);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("clear route fail at {0}, {1},{2}", sourceSlot, busLine, e.Message));
                }
            }
            else
            {
                mTriggerManager.SetTriggerPathBetweenSlots(sourceSlot, pathVariable, busLine);
            }
        }

        /// <summary>
        /// Joins each sensor's temperature followed by a space, e.g. two sensors at 35 and 38 give
        /// "35 38 " with a trailing space; the result is empty when the chassis is not open.
        /// </summary>
        public override string GetAllTempSensorReadings()
        {
            string s = "";
            if (IsOpen)
            {
                foreach (IKtMPxiChassisTemperatureSensor sensor in m_chassis.TemperatureSensors)
                {
                    s += string.Format("{0} ", sensor.Temperature);
                }
            }
            return s;
        }

        /// <summary>
        /// Same format for the fans of FAN_TRAY1 only, one RPM value per fan.
        /// </summary>
        public override string GetAllFanSensorReadings()
        {
            string s = "";
            if (IsOpen)
            {
                foreach (IKtMPxiChassisFan fan in m_chassis.FanTrays["FAN_TRAY1"].Fans)
                {
                    s += string.Format("{0} ", fan.RPM);
                }
            }
            return s;
        }

        public override string ModelName
        {
            get
            {
                if (IsOpen) return m_chassis.Identity.InstrumentModel; else return "N/A";
            }
        }

        public override string SerialNumber
        {
            get
            {
                if (IsOpen) return m_chassis.System.SerialNumber; else return "00000000000";
            }
        }

        /// <summary>
        /// Fills the trigger-bus lookup tables for the backplane's segment count: one segment
        /// leaves them unchanged, three uses the base class tables and any other count throws.
        /// Nothing happens when no trigger manager is open.
        /// </summary>
        protected override void BuildBusConfig()
        {
            if (mTriggerManager != null)
            {
                switch (mTriggerManager.System.SegmentCount)
                {
                    case 1:
                        {
                            break;
                        }
                    case 2:
                        {
                            // Two-segment tables: four master entries each, and four-by-four slave
                            // tables with TrigBusIsolateAll on every diagonal entry of both.
                            _sourceMasterTriggerBus = new TrigBusEnum[] { TrigBusEnum.TrigBus1To2To3, TrigBusEnum.TrigBus1To2To3, TrigBusEnum.TrigBus2To1And3, TrigBusEnum.TrigBus3To2To1 };
                            _receiverMasterTriggerBus = new TrigBusEnum[] { TrigBusEnum.TrigBus1To2To3, TrigBusEnum.TrigBus2To1And3, TrigBusEnum.TrigBus3To2To1, TrigBusEnum.TrigBus3To2To1 };
                            _sourceSlaveTriggerBus = new TrigBusEnum[4][] { new TrigBusEnum[] { TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBus1To2, TrigBusEnum.TrigBus1To2To3 },
                                                                            new TrigBusEnum[] { TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBus1To2, TrigBusEnum.TrigBus1To2To3 },
                                                                            new TrigBusEnum[] { TrigBusEnum.TrigBus2To1, TrigBusEnum.TrigBus2To1, TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBus2To3 },
                                                                            new TrigBusEnum[] { TrigBusEnum.TrigBus3To2To1, TrigBusEnum.TrigBus3To2To1, TrigBusEnum.TrigBus3To2, TrigBusEnum.TrigBusIsolateAll }
                                                                          };
                            _receiverSlaveTriggerBus = new TrigBusEnum[4][] { new TrigBusEnum[] { TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBus1To2, TrigBusEnum.TrigBus1To2To3, TrigBusEnum.TrigBus1To2To3 },
                                                                             new TrigBusEnum[] { TrigBusEnum.TrigBus2To1, TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBus2To3, TrigBusEnum.TrigBus2To3 },
                                                                             new TrigBusEnum[] { TrigBusEnum.TrigBus3To2To1, TrigBusEnum.TrigBus3To2, TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBusIsolateAll },
                                                                             new TrigBusEnum[] { TrigBusEnum.TrigBus3To2To1, TrigBusEnum.TrigBus3To2, TrigBusEnum.TrigBusIsolateAll, TrigBusEnum.TrigBusIsolateAll }
                                                                            };
                            break;
                        }
                    case 3:
                        {
                            base.BuildBusConfig();
                            break;
                        }
                    default:
                        {
                            throw new Exception("Backplane trigger segment count abnormal detected! segment count is " + mTriggerManager.System.SegmentCount);
                        }
                }
            }
        }

        public override void ClearAll()
        {
            // Clears routes and reservations through the driver's PXI9 interface; needs an open
            // trigger manager.
            mTriggerManager.PXI9.ClearAllRoutesAndReservations();
        }

        public override string RouteInformation(int busLine, int triggerLine)
        {
            int ResNum = 0;
            int sourceBus = 0;
            int SourceTrigger = -1;
            string clientLabel = string.Empty;
            // The starting values of the locals are overwritten by the out parameters and then
            // formatted into one semicolon-separated string.
            mTriggerManager.PXI9.GetLineInformation(busLine, triggerLine, out ResNum, out sourceBus, out SourceTrigger, out clientLabel);

            return string.Format("reservation:{0};SourceBus:{1};SourceTrigger:{2};ClienLable:{3}", ResNum, sourceBus, SourceTrigger, clientLabel);
        }

        public override string RouteInformation()
        {
            // Builds a new helper on each call instead of using _pxiInforHelpper and passes it the
            // current trigger manager.
            PxiInformationHelpper _helpper = new PxiInformationHelpper();
            return _helpper.RouteState(mTriggerManager);
        }

        public override int MaxBackplaneTriggerSegments
        {
            get
            {
                // Read from the trigger driver on each access; a null trigger manager makes this
                // throw NullReferenceException.
                return mTriggerManager.System.SegmentCount;
            }
        }
    }
}
