/*
 * Finds VISA instrument resources and turns each one that passes a model filter into a Module.
 * Find is the public entry point: it runs FindModules, which clears and rebuilds the shared module
 * list that Modules exposes, so an earlier call's results are dropped. Discovery opens the default
 * resource manager and collects every resource name the discovery filter matches. It then reopens
 * each resource to read its model, by name for USB and otherwise by a hex vendor:model-code key
 * that can map to a name, plus its slot, chassis and alias. Exceptions are traced and swallowed at
 * each stage, so a failing call yields fewer or emptier modules rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;


namespace Agilent.Utilities.VisaIO
{
    public class DeviceFinder
    {
        private List<Module> mModuleList;
        /// <summary>
        /// Default search pattern passed to viFindRsrc; the three-argument constructor replaces it
        /// with its discoveryFilter argument.
        /// </summary>
        private string mDiscoveryFilter = "?*INSTR";
        /// <summary>
        /// Maps "VVVV:MMMM" keys (upper-case, zero-padded hex vendor and model codes) to model
        /// names; it may be null, and then the key itself becomes the model.
        /// </summary>
        private Dictionary<string, string> mVidPidToModelMap;
        private string mVisaLibrary = "agVisa32.dll";
        private Array mRsc = Array.CreateInstance(typeof(string), MAX_INSTR);
        private static int MAX_INSTR = 20;

        public DeviceFinder() {
            mModuleList = new List<Module>();
        }

        /// <summary>
        /// visaLibrary must not be null, since its Length is read; an empty string keeps the
        /// default library name.
        /// </summary>
        public DeviceFinder(string discoveryFilter, Dictionary<string, string> vidPidToModelMap, string visaLibrary) {
            mModuleList = new List<Module>();
            mDiscoveryFilter = discoveryFilter;
            mVidPidToModelMap = vidPidToModelMap;
            if (visaLibrary.Length > 0) {
                mVisaLibrary = visaLibrary;
            }
        }

        /// <summary>
        /// Callers get no error signal here: a failure is only traced, and Modules then holds
        /// whatever was collected before it.
        /// </summary>
        public void Find(List<string> supportedModels) {
            try {
                FindModules(supportedModels);
            }
            catch(Exception ex) {
                System.Diagnostics.Trace.WriteLine("Unable to find modules. " + ex.Message);
            }
        }

        private void FindModules(List<string> supportedModels) {
            int BUFFER_SIZE = 256;

            // Cleared before anything else, so a failed run leaves an empty or partial list rather
            // than the previous results.
            mModuleList.Clear();
            int session;
            int i, status;
            List<string> Rsrc = new List<string>();
            // Sorts the caller's list in place; CheckModel only tests membership with Contains.
            supportedModels.Sort();
            try {
                int findList;
                StringBuilder buffer = new StringBuilder(BUFFER_SIZE);

                // Open the default resource manager.
                status = visa32.viOpenDefaultRM(out session);

                if (status == 0) {
                    int nFind;
                    // Search for devices
                    // The discovery filter could be something like - visa32.VI_FIND_RSRC, GPIB0::INSTR";
                    status = visa32.viFindRsrc(session, mDiscoveryFilter, out findList, out nFind, buffer);
                    short iRsrcClass, iExtendedRsrcClass;
                    if (status == 0) {
                        try {
                            if (!string.IsNullOrEmpty(buffer.ToString())) {
                                Rsrc.Add(buffer.ToString());
                            }
                            // Starts at 1 because the first match was already read from
                            // viFindRsrc; a failed viFindNext drops that one name but the loop
                            // goes on.
                            for (i = 1; i < nFind; i++) {
                                // A fresh buffer each pass stops the previous name from being
                                // reread if viFindNext writes nothing.
                                buffer = new StringBuilder(BUFFER_SIZE);
                                status = visa32.viFindNext(findList, buffer);
                                if (status == 0) {
                                    if (!string.IsNullOrEmpty(buffer.ToString())) {
                                        Rsrc.Add(buffer.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception ex) {
                            System.Diagnostics.Trace.WriteLine("Unexpected exception in viFindRsrc() or viFindNext() error, " + ex.Message);
                        }
                        status = visa32.viClose(findList);
                    }
                    iRsrcClass = 0;
                    iExtendedRsrcClass = 0;

                    foreach (string resourceName in Rsrc) {
                        string model = "";
                        short slotNumber = 0;
                        short chassisNumber = 0;

                        // Each resource is reopened with an open timeout of 100, reusing the
                        // findList variable as the device session. If the open fails, model stays
                        // "" and slot and chassis stay 0, and CheckModel still accepts an empty
                        // model, so the resource is listed anyway.
                        status = visa32.viOpen(session, resourceName, 0, 100, out findList);
                        if (status == 0) {
                            try {
                                iExtendedRsrcClass = 0;
                                // The parsed interface class picks the branch below;
                                // iExtendedRsrcClass is reset before each parse.
                                status = visa32.viParseRsrc(session, resourceName, ref iRsrcClass, ref iExtendedRsrcClass);
                                if (iRsrcClass == visa32.VI_INTF_USB) {
                                    StringBuilder buff = new StringBuilder(BUFFER_SIZE);
                                    status = visa32.viGetAttribute(findList, visa32.VI_ATTR_MODEL_NAME, buff);
                                    if (status == 0) {
                                        model = buff.ToString();
                                    }
                                }
                                else {
                                    int vendorID = 0;
                                    int deviceID = 0;

                                    status = visa32.viGetAttribute(findList, visa32.VI_ATTR_MANF_ID, out vendorID);
                                    if (status == 0) status = visa32.viGetAttribute(findList, visa32.VI_ATTR_MODEL_CODE, out deviceID);
                                    if (status == 0) {
                                        // For example, vendorID 0x1A and deviceID 0x2B give the
                                        // key "001A:002B", which is looked up in the map and
                                        // otherwise used as the model text.
                                        string key = String.Format("{0:X4}:{1:X4}", vendorID, deviceID);
                                        model = mVidPidToModelMap != null && mVidPidToModelMap.ContainsKey(key) ? mVidPidToModelMap[key] : key;
                                        // only applicable to chassis with interface card
                                        status = visa32.viGetAttribute(findList, visa32.VI_ATTR_SLOT, out slotNumber);
                                        status = visa32.viGetAttribute(findList, visa32.VI_ATTR_PXI_CHASSIS, out chassisNumber);
                                    }
                                }
                            }
                            catch (Exception ex) {
                                System.Diagnostics.Trace.WriteLine("Unexpected exception in viParseRsrc() or viGetAttribute() error, " + ex.Message);
                            }
                            status = visa32.viClose(findList);
                        }
                        // filters out unwanted products
                        if (CheckModel(model, supportedModels)) {
                            Module module = new Module();
                            module.ResourceName = resourceName;
                            module.Model = model;
                            // module specific
                            if (slotNumber > 0) {
                                module.SlotNo = slotNumber.ToString();
                            }
                            else {
                                module.SlotNo = string.Empty;
                            }
                            if (chassisNumber > 0) {
                                module.ChassisNo = chassisNumber.ToString();
                            }
                            else {
                                module.ChassisNo = string.Empty;
                            }

                            string alias = "";
                            try { // To retrieve module alias from PXI resource name string
                                var aliasIfExist = new StringBuilder(BUFFER_SIZE);
                                var Manufacturer = new StringBuilder(BUFFER_SIZE);
                                var descData = new StringBuilder(BUFFER_SIZE);

                                short rc = 0, rcEx = 0;
                                List<string> resourceAliases = new List<string>();
                                // The alias is taken from the last text buffer (descData), not
                                // from aliasIfExist.
                                status = visa32.viParseRsrcEx(session, resourceName, ref rc, ref rcEx, aliasIfExist, Manufacturer, descData);
                                if (status == 0) {
                                    alias = descData.ToString();
                                    if (!string.IsNullOrEmpty(alias)) {
                                        resourceAliases.Add(alias);
                                    } 
                                }
                                // Alias is replaced by a new list of zero or one entries; if an
                                // exception is thrown first, the Module keeps the empty list from
                                // its constructor.
                                module.Alias = resourceAliases;
                            } catch (Exception ex) {
                                System.Diagnostics.Trace.WriteLine("Unexpected exception in viParseRsrcEx(), " + ex.Message);
                            }
                            mModuleList.Add(module);                                                          
                        }
                    }
                    // The resource manager session stays open across the whole loop, because each
                    // viOpen and viParseRsrc call uses it.
                    status = visa32.viClose(session);
                }
                else {
                    System.Diagnostics.Trace.WriteLine("Unexpected error from viOpenDefaultRM: " + status);
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine("Unexpected exception while finding modules, " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the model is empty, when the supported list is empty, or on an exact,
        /// case-sensitive match. For example, supported ["A", "B"] with model "C" gives false. Any
        /// exception leaves the result false.
        /// </summary>
        private bool CheckModel(string model, List<string> supportedModels) {
            bool retVal = false;

            try {
                if (model.Length == 0) retVal = true;
                else if (supportedModels.Count == 0) retVal = true;
                else if (supportedModels.Contains(model)) retVal = true;
            }
            catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine("Unexpected exception: " + System.Reflection.MethodBase.GetCurrentMethod() + " " + ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the same list instance every time, which the next Find clears and refills.
        /// </summary>
        public List<Module> Modules {
            get { return mModuleList; }
        }
    }
}
