/*
 * Drives the ObtCommonControl service and the chassis classes through the simulated PXI system and
 * checks what callers see. The checks cover GetInfo values, availability and its status text, and
 * the clamping of the maximum RPM temperature. They also cover the MIMO trigger routes read back
 * through GetInfo's "GetValue;…" commands, the choice among several chassis, the error report
 * after a failing driver open, and the temperature and fan alarms. Tests that change the resource
 * lines after a chassis is open rely on those lines being reread on every call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Agilent.MimeVia.ObtCommonControl.Tests
{
    public class ObtCommonControlTests
    {
        [Fact]
        public void StartOpensTheFoundChassisAndGetInfoReadsIt()
        {
            using (ObtCommonControl service = Simulation.Start())
            {
                Assert.Equal("M9018B", Simulation.Info(service, "Model"));
                Assert.Equal("MY00001234", Simulation.Info(service, "SerialNumber"));
                Assert.Equal("Gen2 x8", Simulation.Info(service, "Fabric"));
                Assert.Equal("PXI0::0::INSTR", Simulation.Info(service, "Address"));
                // Each reading is followed by one space, so the expected strings end in a space.
                Assert.Equal("31 33 35 ", Simulation.Info(service, "TemperatureAll"));
                Assert.Equal("2400 2500 2600 ", Simulation.Info(service, "FanSpeedAll"));
                string value;
                // An unknown property name makes GetInfo return false.
                Assert.False(service.GetInfo(ModuleType.CHASSIS, "Colour", out value));
            }
        }

        [Fact]
        public void AvailabilityAndMonitorPeriodNeedAnOpenChassis()
        {
            bool available;
            string initStatus;
            using (ObtCommonControl service = Simulation.Start())
            {
                service.GetAvailability(ModuleType.CHASSIS, out available, out initStatus);
                Assert.True(available);
                Assert.Equal("", initStatus);
                Assert.True(service.ConfigureTemperatureMonitor(60000));
            }
            // With no resource lines, no chassis opens. The status then reads "Not initialized"
            // and every chassis operation returns false.
            using (ObtCommonControl service = Simulation.Start("# no instruments"))
            {
                service.GetAvailability(ModuleType.CHASSIS, out available, out initStatus);
                Assert.False(available);
                Assert.Equal("Not initialized", initStatus);
                Assert.False(service.ConfigureTemperatureMonitor(60000));
                Assert.False(service.ChassisSetMaxRPMTemperature(45));
                Assert.False(service.ChassisSetupMimoConfiguration(new int[] { 0 }, true, 0, true));
            }
        }

        [Fact]
        public void StopClosesTheChassisAndIsLogged()
        {
            // Points Mono's event log at a fresh directory, so the log read back below holds only
            // this test's entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "obt-tests-eventlog-" + Guid.NewGuid()));
            using (ObtCommonControl service = Simulation.Start())
            {
                service.Stop();
                Assert.False(service.ConfigureTemperatureMonitor(60000));
                Assert.Equal("N/A", Simulation.Info(service, "Model"));
            }
            // Reads the log named "SA" on the local machine, then resets the variable so later
            // tests do not write there.
            string[] logged = new EventLog("SA", ".").Entries.Cast<EventLogEntry>().Select(entry => entry.Message).ToArray();
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            // The messages are compared in order with the service's prefix removed. After Stop,
            // the monitor call fails and GetInfo reports "N/A".
            Assert.Equal(new string[] { "Starting", "Enter original Obt service start", "Temperature monitoring started on chassis at address PXI0::0::INSTR", "Stopped" },
                         logged.Select(message => message.Replace("Obt Common Control Service: ", "").Trim()));
        }

        [Fact]
        public void MaxRPMTemperatureIsClampedBeforeTheChassisGetsIt()
        {
            using (ObtCommonControl service = Simulation.Start())
            {
                string traced = Simulation.Traced(() =>
                {
                    // Read in order, what reached the fan control was 50 for 0, 40 for 35, 60 for
                    // 75, and 45 unchanged. So values are kept within 40 to 60, and 0 becomes 50.
                    foreach (int temperature in new int[] { 0, 35, 75, 45 })
                    {
                        Assert.True(service.ChassisSetMaxRPMTemperature(temperature));
                    }
                });
                Assert.Matches("= 50\\s+.*= 40\\s+.*= 60\\s+.*= 45\\s+$", traced);
            }
        }

        [Fact]
        public void MimoConfigurationRoutesTheLineAndANewRouteReplacesTheOld()
        {
            using (ObtCommonControl service = Simulation.Start())
            {
                // Master BBG at index 0: line 0 from segment 1 to segments 2 and 3.
                Assert.True(service.ChassisSetupMimoConfiguration(new int[] { 0 }, true, 0, true));
                string routes = Simulation.Info(service, "GetValue;QueryRouteAll");
                Assert.Contains("Bus 3 Line 0: reservation:1;SourceBus:1;SourceTrigger:0;ClienLable:VXT MIMO Control", routes);
                Assert.Contains("Bus 1 Line 4: reservation:0;SourceBus:0;SourceTrigger:-1;ClienLable:", routes);
                Assert.Equal(24, routes.Trim().Split('\n').Length);

                // Slave BBG at index 0 of a master at index 2: line 0 from segment 1 to segment 2 only.
                Assert.True(service.ChassisSetupMimoConfiguration(new int[] { 2 }, false, 0, true));
                routes = Simulation.Info(service, "GetValue;QueryRouteAll");
                Assert.Contains("Bus 2 Line 0: reservation:1;SourceBus:1", routes);
                // Segment 3 is free again, so the slave setup removed the earlier master route
                // before routing its own.
                Assert.Contains("Bus 3 Line 0: reservation:0", routes);

                // A receiver uses line index + 4: master receiver at index 2 routes line 6 from segment 3.
                Assert.True(service.ChassisSetupMimoConfiguration(new int[0], true, 2, false));
                Assert.Contains("Bus 1 Line 6: reservation:1;SourceBus:3;SourceTrigger:6", Simulation.Info(service, "GetValue;QueryRouteAll"));
            }
        }

        [Fact]
        public void MimoConfigurationRejectsIndicesPastTheSegments()
        {
            using (ObtCommonControl service = Simulation.Start())
            {
                // With three segments, index 4 fails both as the service's own index and as the
                // master index, while 3 passes. A slave also fails when the list gives it no
                // master index.
                Assert.False(service.ChassisSetupMimoConfiguration(new int[] { 0 }, true, 4, true));
                Assert.False(service.ChassisSetupMimoConfiguration(new int[] { 4 }, false, 0, true));
                Assert.False(service.ChassisSetupMimoConfiguration(new int[0], false, 0, true));
                Assert.True(service.ChassisSetupMimoConfiguration(new int[] { 3 }, false, 3, true));
            }
        }

        [Fact]
        public void QueryRouteReadsOneLineWithinRangeAndClearAllFreesIt()
        {
            using (ObtCommonControl service = Simulation.Start())
            {
                Assert.True(service.ChassisSetupMimoConfiguration(new int[] { 0 }, true, 2, true));
                Assert.Equal("reservation:1;SourceBus:2;SourceTrigger:2;ClienLable:VXT MIMO Control", Simulation.Info(service, "GetValue;QueryRoute;1;2"));
                Assert.Equal("reservation:0;SourceBus:0;SourceTrigger:-1;ClienLable:", Simulation.Info(service, "GetValue;QueryRoute;1;3"));
                // A bus outside 1 to 3, a non-number, a line outside 0 to 7, or a missing line
                // each give an empty string.
                foreach (string outOfRange in new string[] { "0;2", "4;2", "x;2", "1;8", "1;-1", "1" })
                {
                    Assert.Equal("", Simulation.Info(service, "GetValue;QueryRoute;" + outOfRange));
                }
                // ClearAll answers with an empty string and frees every route.
                Assert.Equal("", Simulation.Info(service, "SetValue;ClearAll"));
                Assert.StartsWith("reservation:0;", Simulation.Info(service, "GetValue;QueryRoute;1;2"));
            }
        }

        [Fact]
        public void WithSeveralChassisChassisOneIsWatched()
        {
            // With chassis 2 and chassis 1 listed, the service watches chassis 1's address. With
            // only chassis 2 and 3 listed, no chassis becomes available.
            string chassisTwo = "resource=PXI1::0::INSTR;M9018B;15BC;123C;0;2;";
            using (ObtCommonControl service = Simulation.Start(Simulation.Lines(chassisTwo, Simulation.Chassis)))
            {
                Assert.Equal("PXI0::0::INSTR", Simulation.Info(service, "Address"));
            }
            using (ObtCommonControl service = Simulation.Start(Simulation.Lines(chassisTwo, chassisTwo.Replace("PXI1::0::INSTR", "PXI2::0::INSTR").Replace(";2;", ";3;"))))
            {
                bool available;
                string initStatus;
                service.GetAvailability(ModuleType.CHASSIS, out available, out initStatus);
                Assert.False(available);
            }
        }

        [Fact]
        public void AChassisThatKeepsFailingFallsBackToTheM9018ADriverAndIsReported()
        {
            // initerror makes every KtMPxiChassis open throw a COMException with that code.
            // initStatus then starts with the M9018A driver's error and code and also carries the
            // chassis init error.
            using (ObtCommonControl service = Simulation.Start(Simulation.Lines(Simulation.Chassis, "initerror=-2147205118")))
            {
                bool available;
                string initStatus;
                service.GetAvailability(ModuleType.CHASSIS, out available, out initStatus);
                Assert.False(available);
                Assert.StartsWith("AGM9018 Init Error: -2147205118", initStatus);
                Assert.Contains("Chassis Init Error", initStatus);
            }
        }

        [Fact]
        public void AnM9010GetsItsOwnRoutingTables()
        {
            string m9010 = "resource=PXI0::0::INSTR;M9010A;15BC;123D;0;1;";
            // segments=2 gives this backplane's trigger manager two segments.
            using (ObtCommonControl service = Simulation.Start(Simulation.Lines(m9010, "segments=2")))
            {
                // Master BBG at index 1 routes line 1 from segment 2 to segment 1 (the base tables
                // would route it from segment 1 to segments 2 and 3).
                Assert.True(service.ChassisSetupMimoConfiguration(new int[0], true, 1, true));
                Assert.StartsWith("reservation:1;SourceBus:2;", Simulation.Info(service, "GetValue;QueryRoute;1;1"));
            }
        }

        [Fact]
        public void SmartTemperaturePollSeesAnOverTemperatureAndASlowFan()
        {
            Simulation.Use(Simulation.Lines(Simulation.Chassis));
            bool available = false;
            // The chassis is created with a limit of 70 degrees and 1200 RPM. A temperature above
            // 70 or a fan below 1200 trips its alarm.
            IChassisControl chassis = new ChassisFactory().Create("M9018A", "PXI0::0::INSTR", new StringBuilder(), 70, 1200, ref available);
            string reason;
            Assert.False(chassis.SmartTemperaturePoll(out reason));
            Assert.Equal("", reason);

            // Changing the lines after the chassis is open works because the readings are reread
            // on every poll. Here 71 is above the limit.
            Simulation.Use(Simulation.Chassis, "temperatures=31,71", "fans=2400");
            Assert.True(chassis.SmartTemperaturePoll(out reason));
            Assert.Equal("Temperature alarm tripped on chassis", reason);

            // 70 equals the limit and does not trip, but the fan at 1199 does, so the fan message
            // is returned.
            Simulation.Use(Simulation.Chassis, "temperatures=70", "fans=2400,1199");
            Assert.True(chassis.SmartTemperaturePoll(out reason));
            Assert.Equal("Fan alarm tripped on chassis", reason);
            chassis.Shutdown();
            // After Shutdown, the poll reports no alarm.
            Assert.False(chassis.SmartTemperaturePoll(out reason));
        }

        [Fact]
        public void AnAbnormalSegmentCountIsReportedAndLeavesTheAlarmsUnset()
        {
            // Four segments are not accepted by the canned setup. OpenAndInit still returns true
            // but records the error and leaves the alarms unconfigured, so even 90 degrees does
            // not trip.
            Simulation.Use(Simulation.Chassis, "segments=4", "temperatures=90");
            BaseChassisFamily chassis = new BaseChassisFamily();
            StringBuilder errors = new StringBuilder();
            Assert.True(chassis.OpenAndInit("PXI0::0::INSTR", errors, 70, 1200));
            Assert.Equal("AGM9018 Init Error SetupCannedConfiguration: Backplane trigger segment count abnormal detected! segment count is 4.", errors.ToString());
            string reason;
            Assert.False(chassis.SmartTemperaturePoll(out reason));
        }
    }
}
