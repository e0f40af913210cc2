using System;
using System.Diagnostics;
using System.IO;
using Agilent.MimeVia.ObtCommonControl;
using Xunit;

// PXI_SIMULATION is process-wide, so the tests that set it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.MimeVia.ObtCommonControl.Tests
{
    /// <summary>
    /// Writes the simulated PXI system that the stand-ins in stubs/ read, and starts the service on it.
    /// </summary>
    internal static class Simulation
    {
        public const string Chassis = "resource=PXI0::0::INSTR;M9018B;15BC;123C;0;1;MIMO chassis";
        public static readonly string[] Readings = { "serial=MY00001234", "pcielink=Gen2 x8", "temperatures=31,33,35", "fans=2400,2500,2600" };

        public static void Use(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "obt-tests-pxi-system.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("PXI_SIMULATION", path);
        }

        /// <summary>
        /// Starts the service on these lines, or on one chassis with its readings when none are given.
        /// </summary>
        public static ObtCommonControl Start(params string[] lines)
        {
            Use(lines.Length > 0 ? lines : Lines(Chassis));
            ObtCommonControl service = new ObtCommonControl();
            service.ThreadPoolCallback(null);
            return service;
        }

        public static string[] Lines(params string[] lines)
        {
            string[] all = new string[lines.Length + Readings.Length];
            lines.CopyTo(all, 0);
            Readings.CopyTo(all, lines.Length);
            return all;
        }

        /// <summary>
        /// What the code traces while the action runs.
        /// </summary>
        public static string Traced(Action action)
        {
            StringWriter text = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(text);
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            return text.ToString();
        }

        public static string Info(ObtCommonControl service, string property)
        {
            string value;
            Assert.True(service.GetInfo(ModuleType.CHASSIS, property, out value), property);
            return value;
        }
    }
}
