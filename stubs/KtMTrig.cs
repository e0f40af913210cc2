// Stand-in for the vendor's KtMTrig backplane trigger driver, not its code: it opens the backplane
// "PXI0::<n>::BACKPLANE" of a chassis n listed in the simulated PXI system (SimulatedPxiSystem.cs),
// takes its segment count from "segments=" (default 3), and keeps the trigger routes set through it
// in memory, per segment and trigger line. Slots 1-6, 7-12 and 13-18 lie in segments 1, 2 and 3.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Keysight.KtMTrig
{
    public class KtMTrig
    {
        private const int SLOTS_PER_SEGMENT = 6;
        // The segment that drives each routed (segment, trigger line).
        private readonly Dictionary<Tuple<int, int>, int> mRoutes = new Dictionary<Tuple<int, int>, int>();

        public KtMTrig(string resourceName, bool reset, bool simulate, string options)
        {
            Match match = Regex.Match(resourceName, @"^PXI0::(\d+)::BACKPLANE$", RegexOptions.IgnoreCase);
            if (!match.Success || !SimulatedPxiSystem.Resources().Exists(fields => fields[5] == match.Groups[1].Value))
            {
                throw new COMException("Resource not found: " + resourceName, SimulatedPxiSystem.VI_ERROR_RSRC_NFOUND);
            }
            System = new KtMTrigSystem(mRoutes);
            PXI9 = new KtMTrigPXI9(mRoutes, Regex.Match(options, "ClientLabel=([^,]*)").Groups[1].Value);
        }

        public KtMTrigSystem System { get; private set; }
        public KtMTrigPXI9 PXI9 { get; private set; }

        /// <summary>
        /// Routes the trigger line from the source slot's segment to each sink slot's segment.
        /// </summary>
        public void SetTriggerPathBetweenSlots(int sourceSlot, int[] sinkSlots, int triggerLine)
        {
            int sourceSegment = SegmentOf(sourceSlot);
            mRoutes[Tuple.Create(sourceSegment, triggerLine)] = sourceSegment;
            foreach (int sinkSlot in sinkSlots)
            {
                mRoutes[Tuple.Create(SegmentOf(sinkSlot), triggerLine)] = sourceSegment;
            }
        }

        public void ClearTriggerPathBetweenSlots(int sourceSlot, int[] sinkSlots, int triggerLine)
        {
            mRoutes.Remove(Tuple.Create(SegmentOf(sourceSlot), triggerLine));
            foreach (int sinkSlot in sinkSlots)
            {
                mRoutes.Remove(Tuple.Create(SegmentOf(sinkSlot), triggerLine));
            }
        }

        public void Close()
        {
        }

        private int SegmentOf(int slot)
        {
            if (slot < 1 || slot > SLOTS_PER_SEGMENT * System.SegmentCount)
            {
                throw new ArgumentOutOfRangeException("slot", slot, "No such slot on this backplane");
            }
            return (slot - 1) / SLOTS_PER_SEGMENT + 1;
        }
    }

    public class KtMTrigSystem
    {
        internal KtMTrigSystem(Dictionary<Tuple<int, int>, int> routes)
        {
            Administration = new KtMTrigAdministration(routes);
        }

        public int SegmentCount
        {
            get
            {
                string segments = SimulatedPxiSystem.Value("segments");
                return segments == null ? 3 : int.Parse(segments);
            }
        }

        public KtMTrigAdministration Administration { get; private set; }
    }

    public class KtMTrigAdministration
    {
        private readonly Dictionary<Tuple<int, int>, int> mRoutes;

        internal KtMTrigAdministration(Dictionary<Tuple<int, int>, int> routes)
        {
            mRoutes = routes;
        }

        public void ClearAllRoutesAndReservationsAllClients()
        {
            mRoutes.Clear();
        }
    }

    /// <summary>
    /// The PXI trigger bus lines of the backplane.
    /// </summary>
    public class KtMTrigPXI9
    {
        private readonly Dictionary<Tuple<int, int>, int> mRoutes;
        private readonly string mClientLabel;

        internal KtMTrigPXI9(Dictionary<Tuple<int, int>, int> routes, string clientLabel)
        {
            mRoutes = routes;
            mClientLabel = clientLabel;
        }

        /// <summary>
        /// A routed line is reserved once and names the segment and trigger line driving it and
        /// the label of the client that routed it; a free line gives 0, 0, -1 and "".
        /// </summary>
        public void GetLineInformation(int bus, int line, out int reservation, out int sourceBus, out int sourceTrigger, out string clientLabel)
        {
            bool routed = mRoutes.TryGetValue(Tuple.Create(bus, line), out sourceBus);
            reservation = routed ? 1 : 0;
            sourceTrigger = routed ? line : -1;
            clientLabel = routed ? mClientLabel : "";
        }

        public void ClearAllRoutesAndReservations()
        {
            mRoutes.Clear();
        }
    }
}
