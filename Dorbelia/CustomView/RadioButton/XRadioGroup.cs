/*
 * Builds a single-choice radio group. Assigning ItemSource regenerates one XRadioButton per item,
 * labelled by its ToString and numbered from 0 as RadId, and subscribes the group to each button's
 * CheckedChanged. When a button becomes checked, the group unchecks the others and stores its
 * RadId in Selection, which raises RadioSelectionHandler. Setting Selection from outside checks
 * the matching button. Items keeps the generated buttons alongside Children so handlers can be
 * detached on the next rebuild.
 */
using System.Linq;

namespace Dorbelia.CustomView.RadioButton {
	public class XRadioButton : Xamarin.Forms.View { 
        /// <summary>
        /// Raised from the Checked setter on every assignment with the new value, even when the
        /// value has not changed.
        /// </summary>
        public System.EventHandler<bool> CheckedChanged;

        public bool Checked {
            get {
                return (bool)GetValue(CheckedProperty);
            }
            set {
                SetValue(CheckedProperty, value);
                CheckedChanged?.Invoke(this, value);
            }
        }
        public int RadId {get;set;}
        public string Text {
            get {
                return GetValue(TextProperty) as string;
            }
            set {
                SetValue(TextProperty, value);
            }
        }

        public Xamarin.Forms.BindableProperty TextProperty = Xamarin.Forms.BindableProperty.Create("Text", typeof(string), typeof(XRadioButton), string.Empty, Xamarin.Forms.BindingMode.TwoWay, null, (b, oldVal, newVal) => {
            var radio = b as XRadioButton;
            radio.Text = (string)newVal;
        });
		public static Xamarin.Forms.BindableProperty CheckedProperty = Xamarin.Forms.BindableProperty.Create("Checked", typeof(bool), typeof(XRadioButton), false, Xamarin.Forms.BindingMode.TwoWay,null, (b, ondVal, newVal) => {
			var val = (bool)newVal;
            var radio = b as XRadioButton;
            radio.Checked = val;
		});
	}

	public class XRadioGroup : Xamarin.Forms.StackLayout {
		public XRadioGroup() {
			Items = new System.Collections.ObjectModel.ObservableCollection<XRadioButton>();
		}
		public System.Collections.IEnumerable ItemSource { 
			get { 
				return GetValue(ItemSourceProp) as System.Collections.IEnumerable;
            }
			set { 
				SetValue(ItemSourceProp,value);
            }
		}
		public System.Collections.ObjectModel.ObservableCollection<XRadioButton> Items;

        /// <summary>
        /// Returns early on unchecks so that clearing the other buttons, which raises false, does
        /// not re-enter the selection logic. Example: with RadIds 0, 1 and 2, checking 2 sets 0 and
        /// 1 to false and Selection to 2.
        /// </summary>
        private void OnCheckedChanged(object sender, bool isChecked) {
            if (!isChecked) return;
            var currentSelection = sender as XRadioButton;
            if (currentSelection == null) return;
            foreach(var item in this.Items) {
                if(item.RadId != currentSelection.RadId) {
                    item.Checked = false;
				} else {
                    Selection = currentSelection.RadId;
                }
            }
        }

        /// <summary>
        /// Runs only when ItemSource changes to a different value. It first detaches the group from
        /// the existing buttons, then clears Children and rebuilds. The counter starts at 0, so
        /// each RadId equals the item's position in ItemSource.
        /// </summary>
        public static Xamarin.Forms.BindableProperty ItemSourceProp = Xamarin.Forms.BindableProperty.Create(
            "Items",typeof(System.Collections.IEnumerable),typeof(XRadioGroup), null,Xamarin.Forms.BindingMode.TwoWay, null, (bindable, oldVal, newVal) => {
                var listRadios = bindable as XRadioGroup;
                foreach(var item in listRadios.Items) {
                    item.CheckedChanged -= listRadios.OnCheckedChanged;
				}
                listRadios.Children.Clear();
                var index = 0;
                foreach (var item1 in listRadios.ItemSource) {
                    var radButton = new XRadioButton {
                        RadId = index++,
                        Text = item1.ToString(),
                    };
                    radButton.CheckedChanged += listRadios.OnCheckedChanged;
                    listRadios.Items.Add(radButton);
                    listRadios.Children.Add(radButton);
                }
        }
        );

        public int Selection {
            get {
                return (int) GetValue(SelectionProperty);
            }
            set {
                // The equality check stops recursion. The SelectionProperty callback assigns
                // Selection again with the same value, which is now equal, so SetValue and
                // RadioSelectionHandler run once per real change.
                if(Selection != value) {
                    SetValue(SelectionProperty, value);
                    RadioSelectionHandler?.Invoke(this, value);
				}
            }
        }
        public System.EventHandler<int> RadioSelectionHandler;
      

        /// <summary>
        /// The default of -1 means nothing is selected, because RadIds start at 0. The callback
        /// checks the button whose RadId matches. That button's CheckedChanged then unchecks the
        /// rest through OnCheckedChanged.
        /// </summary>
        public static Xamarin.Forms.BindableProperty SelectionProperty = Xamarin.Forms.BindableProperty.Create("Selection", typeof(int), typeof(XRadioGroup), -1, Xamarin.Forms.BindingMode.OneWayToSource, null, (s, oldval, newval) => {
			var _selection = (int)newval;
            (s as XRadioGroup).Selection = _selection;
            foreach(var item in (s as XRadioGroup).Items.Where(rad => rad.RadId == _selection)) {
                item.Checked = true;
			}
        });

		public class RadioSelectedEvent {
			public int index;
            public object value;
        }

    }

}
