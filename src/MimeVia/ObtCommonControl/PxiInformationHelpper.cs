using System.Diagnostics;
using System.Text;
using Keysight.KtMTrig;

namespace Agilent.MimeVia.ObtCommonControl
{
    /// <summary>
    /// Reports what the backplane trigger manager holds.
    /// </summary>
    public class PxiInformationHelpper
    {
        /// <summary>
        /// Traces the backplane of a trigger manager that has just been opened.
        /// </summary>
        public void TriggerManagerInit(KtMTrig triggerManager)
        {
            Trace.WriteLine(string.Format("Trigger manager opened, backplane segment count = {0}", triggerManager.System.SegmentCount));
        }

        /// <summary>
        /// One line per bus segment and trigger line 0 to 7, e.g.
        /// "Bus 1 Line 0: reservation:0;SourceBus:0;SourceTrigger:-1;ClienLable:".
        /// </summary>
        public string RouteState(KtMTrig triggerManager)
        {
            StringBuilder sb = new StringBuilder();
            for (int busLine = 1; busLine <= triggerManager.System.SegmentCount; busLine++)
            {
                for (int triggerLine = 0; triggerLine <= 7; triggerLine++)
                {
                    int resNum, sourceBus, sourceTrigger;
                    string clientLabel;
                    triggerManager.PXI9.GetLineInformation(busLine, triggerLine, out resNum, out sourceBus, out sourceTrigger, out clientLabel);
                    sb.AppendLine(string.Format("Bus {0} Line {1}: reservation:{2};SourceBus:{3};SourceTrigger:{4};ClienLable:{5}", busLine, triggerLine, resNum, sourceBus, sourceTrigger, clientLabel));
                }
            }
            return sb.ToString();
        }
    }
}
