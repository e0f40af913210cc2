// Stand-in for the vendor's KtMPxiChassis chassis driver, not its code: it opens a chassis listed in
// the simulated PXI system (SimulatedPxiSystem.cs) and reads its serial number, PCIe link,
// temperatures and fan speeds from there on every call; the alarms compare those readings with the
// limits they were configured with. "initerror=<code>" makes the open throw a COMException.
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ivi.Driver;

namespace Keysight.KtMPxiChassis
{
    public class KtMPxiChassis : IIviDriverIdentity
    {
        private readonly string[] mResource;

        public KtMPxiChassis(string resourceName, bool idQuery, bool reset)
        {
            mResource = SimulatedPxiSystem.Resource(resourceName);
            if (mResource == null)
            {
                throw new COMException("Resource not found: " + resourceName, SimulatedPxiSystem.VI_ERROR_RSRC_NFOUND);
            }
            string initError = SimulatedPxiSystem.Value("initerror");
            if (initError != null)
            {
                throw new COMException("Simulated initialization error", int.Parse(initError));
            }
            System = new KtMPxiChassisSystem(int.Parse(mResource[5]));
        }

        public KtMPxiChassisSystem System { get; private set; }
        public KtMPxiChassisSystemSlot SystemSlot { get; } = new KtMPxiChassisSystemSlot();
        public KtMPxiChassisReadings TemperatureSensors { get; } = new KtMPxiChassisReadings("temperatures", true);
        public KtMPxiChassisFanTrays FanTrays { get; } = new KtMPxiChassisFanTrays();

        public IIviDriverIdentity Identity
        {
            get { return this; }
        }

        public string InstrumentModel
        {
            get { return mResource[1]; }
        }

        public void Close()
        {
        }
    }

    public class KtMPxiChassisSystem
    {
        public KtMPxiChassisSystem(int chassisNumber)
        {
            ChassisNumber = chassisNumber;
        }

        public int ChassisNumber { get; private set; }

        public string SerialNumber
        {
            get { return SimulatedPxiSystem.Value("serial"); }
        }
    }

    public class KtMPxiChassisSystemSlot
    {
        public string PCIeLink
        {
            get { return SimulatedPxiSystem.Value("pcielink"); }
        }
    }

    public interface IKtMPxiChassisTemperatureSensor
    {
        double Temperature { get; }
    }

    public interface IKtMPxiChassisFan
    {
        double RPM { get; }
    }

    /// <summary>
    /// One reading of the file, seen as a temperature sensor or as a fan.
    /// </summary>
    internal class Reading : IKtMPxiChassisTemperatureSensor, IKtMPxiChassisFan
    {
        public Reading(double value)
        {
            Temperature = RPM = value;
        }

        public double Temperature { get; private set; }
        public double RPM { get; private set; }
    }

    /// <summary>
    /// Trips while it is enabled and a reading is above the limit (temperatures) or below it (fans).
    /// </summary>
    public class KtMPxiChassisAlarm
    {
        private readonly string mReadingsKey;
        private readonly bool mTripsAbove;
        private bool mEnabled;
        private double mLimit;

        internal KtMPxiChassisAlarm(string readingsKey, bool tripsAbove)
        {
            mReadingsKey = readingsKey;
            mTripsAbove = tripsAbove;
        }

        public void Configure(bool enabled, double limit)
        {
            mEnabled = enabled;
            mLimit = limit;
        }

        /// <summary>
        /// The condition is read live, so nothing stays latched to clear.
        /// </summary>
        public void Clear()
        {
        }

        public bool Occurred
        {
            get { return mEnabled && Array.Exists(SimulatedPxiSystem.Readings(mReadingsKey), reading => mTripsAbove ? reading > mLimit : reading < mLimit); }
        }
    }

    /// <summary>
    /// The readings of one key of the file, with their alarm.
    /// </summary>
    public class KtMPxiChassisReadings : IEnumerable
    {
        private readonly string mReadingsKey;

        internal KtMPxiChassisReadings(string readingsKey, bool tripsAbove)
        {
            mReadingsKey = readingsKey;
            Alarm = new KtMPxiChassisAlarm(readingsKey, tripsAbove);
        }

        public KtMPxiChassisAlarm Alarm { get; private set; }

        public IEnumerator GetEnumerator()
        {
            return Array.ConvertAll(SimulatedPxiSystem.Readings(mReadingsKey), value => new Reading(value)).GetEnumerator();
        }
    }

    public class KtMPxiChassisFanTray
    {
        public KtMPxiChassisReadings Fans { get; } = new KtMPxiChassisReadings("fans", false);
    }

    public class KtMPxiChassisFanTrays
    {
        private readonly KtMPxiChassisFanTray mFanTray = new KtMPxiChassisFanTray();

        /// <summary>
        /// The chassis has the one tray "FAN_TRAY1".
        /// </summary>
        public KtMPxiChassisFanTray this[string name]
        {
            get
            {
                if (name != "FAN_TRAY1")
                {
                    throw new ArgumentException("Unknown fan tray: " + name);
                }
                return mFanTray;
            }
        }

        public KtMPxiChassisFanControl Control { get; } = new KtMPxiChassisFanControl();
    }

    public class KtMPxiChassisFanControl
    {
        private int mMaxRPMTemperature;

        /// <summary>
        /// The temperature at which the fans reach full speed; traced when set.
        /// </summary>
        public int MaxRPMTemperature
        {
            get { return mMaxRPMTemperature; }
            set
            {
                mMaxRPMTemperature = value;
                Trace.WriteLine("KtMPxiChassis: MaxRPMTemperature = " + value);
            }
        }
    }
}
