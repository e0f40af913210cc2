/*
 * Holds one found resource's identity (resource name, model, slot, chassis, aliases, description)
 * and derives display strings from it for a bound view. Only IsSelected raises PropertyChanged;
 * the other setters change values silently, so a view bound to them sees a change only when it
 * rereads.
 */
using System.ComponentModel;
using System.Text;
using System.Collections.Generic;

namespace Agilent.Utilities.VisaIO
{
    public class Module : INotifyPropertyChanged
    {
        private string mResourceName;
        private string mModel;
        private string mDescription;
        private List<string> mAlias;
        private string mSlotNo;
        private string mChassisNo;
        private bool mIsSelected;

        /// <summary>
        /// The Display* getters append this after non-empty values so adjacent columns do not run
        /// together.
        /// </summary>
        private const string DYNAMIC_PADDING = "   ";     // Space between the resource string and model string on the display

        /// <summary>
        /// Every string starts empty and Alias starts as an empty list, so the display getters can
        /// read them without null checks. Alias must not later be set to null, because AliasString
        /// and DisplayName read its Count.
        /// </summary>
        public Module() {
            mResourceName = ""; mModel = ""; mDescription = "";
            mAlias = new List<string>(); mSlotNo = ""; mChassisNo = "";
        }

        public string ResourceName {
            get { return mResourceName; }
            set { mResourceName = value; }
        }

        public string SlotNo {
            get { return mSlotNo; }
            set { mSlotNo = value; }
        }

        public string ChassisNo {
            get { return mChassisNo; }
            set { mChassisNo = value; }
        }

        public string Model {
            get { return mModel; }
            set { mModel = value; }
        }

        public string Description {
            get { return mDescription; }
            set { mDescription = value; }

        }

        public List<string> Alias {
            get { return mAlias; }
            set { mAlias = value; }
        }

        public string AliasString {
            get {
                string val = "";
                if (mAlias.Count > 0) {
                    // Aliases are joined one per line; for example ["A", "B"] gives "A\r\nB".
                    val = string.Join("\r\n", mAlias.ToArray());
                }
                return val;
            }
        }

        /// <summary>
        /// Aliases come first, then " - " and the model. For example, alias ["Scope1"] with model
        /// "M1" gives "Scope1 - M1", and no alias gives just "M1".
        /// </summary>
        public string DisplayName {
            get {
                if (string.IsNullOrEmpty(mModel) && mAlias.Count == 0) return "";

                StringBuilder aliasModel = new StringBuilder();

                if (mAlias.Count > 0) {
                    aliasModel.Append(AliasString);
                }

                if (!string.IsNullOrEmpty(mModel)) {
                    if (aliasModel.Length > 0) aliasModel.Append(" - ");
                    aliasModel.Append(mModel);
                }

                return aliasModel.ToString();
            }
        }

        public string DisplayAlias {

            get {
                var _alias = AliasString;

                if (!string.IsNullOrEmpty(_alias)) {
                    // Empty values return an empty string without padding, so missing columns take
                    // no space.
                    return _alias + DYNAMIC_PADDING;
                }

                return string.Empty;
            }
        }

        public string DisplaySlot {
            get {
                var _slot = SlotNo;

                if (!string.IsNullOrEmpty(_slot)) {
                    return _slot + DYNAMIC_PADDING;
                }

                return string.Empty;
            }
        }

        public string DisplayModel {
            get {
                var _model = Model;

                if (!string.IsNullOrEmpty(_model)) {
                    return _model + DYNAMIC_PADDING;
                }

                return string.Empty;
            }
        }

        public string DisplayDetails {
            get {
                // Prefers Description and falls back to the resource name when Description is
                // empty or null.
                if (!string.IsNullOrEmpty(mDescription)) return mDescription;
                return mResourceName;
            }
        }

        public bool IsSelected {
            get { return mIsSelected; }
            set {
                // The event fires on every set, even when the value does not change.
                mIsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
