/*
 * Checks that DeviceFinder, given a VISA search expression and a map from "VVVV:DDDD" PXI
 * manufacturer and model codes to model names, keeps only the resources whose model is in the
 * requested list. It also checks that each resulting Module carries its model, slot, chassis and
 * padded display strings, and that it raises PropertyChanged.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.Utilities.VisaIO;
using Xunit;

namespace Agilent.MimeVia.ObtCommonControl.Tests
{
    public class DeviceFinderTests
    {
        [Fact]
        public void FindListsTheSupportedInstrumentsWithModelSlotChassisAndAlias()
        {
            // The first PXI entry's manufacturer id 15BC and model code 123C form the key
            // "15BC:123C", which the map turns into M9018A even though its listed model name is
            // M9018B. The 9999 entry has no map entry, so it is left out.
            Simulation.Use("resource=PXI0::3::INSTR;M9018B;15BC;123C;3;1;MIMO chassis",
                           "resource=USB0::0x2A8D::0x1301::MY00012345::INSTR;N9912A;2A8D;1301;0;0;",
                           "resource=PXI0::5::INSTR;M9300A;15BC;9999;5;1;");
            DeviceFinder finder = new DeviceFinder("?*INSTR", new Dictionary<string, string>() { { "15BC:123C", "M9018A" } }, "");
            finder.Find(new List<string>() { "N9912A", "M9018A" });

            Assert.Equal(2, finder.Modules.Count);
            Module chassis = finder.Modules[0];
            Assert.Equal(("PXI0::3::INSTR", "M9018A", "3", "1"), (chassis.ResourceName, chassis.Model, chassis.SlotNo, chassis.ChassisNo));
            // The expected display strings carry trailing-space padding: three spaces after the
            // alias and three after the slot.
            Assert.Equal(("MIMO chassis - M9018A", "MIMO chassis   ", "3   "), (chassis.DisplayName, chassis.DisplayAlias, chassis.DisplaySlot));
            Module usb = finder.Modules[1];
            // A USB resource has no slot or chassis, so both stay empty and its display name is
            // the bare model.
            Assert.Equal(("N9912A", "", "", "N9912A"), (usb.Model, usb.SlotNo, usb.ChassisNo, usb.DisplayName));
            Assert.Equal(("", "USB0::0x2A8D::0x1301::MY00012345::INSTR"), (usb.DisplayAlias, usb.DisplayDetails));

            string changed = null;
            usb.PropertyChanged += (sender, e) => changed = e.PropertyName;
            usb.IsSelected = true;
            Assert.Equal("IsSelected", changed);

            // Without a map a PXI model is its "VVVV:DDDD" key, and an empty model list takes all.
            finder = new DeviceFinder("pxi?*instr", null, "");
            finder.Find(new List<string>());
            // The lower-case pattern still matches both PXI entries case-insensitively, in file
            // order, and skips the USB one.
            Assert.Equal(new string[] { "15BC:123C", "15BC:9999" }, finder.Modules.Select(module => module.Model));
        }
    }
}
