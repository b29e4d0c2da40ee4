/*
 * A content view that shows a label beside either a switch or a status image; callers set the
 * properties, call Build to push them into the controls, and receive switch changes through
 * OnToggled.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToggleActionLayout : ContentView
    {
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public string StatusImage { get; set; }
        public Action<bool> OnToggled;

        public ToggleActionLayout()
        {
            InitializeComponent();

            ActionSwitch.Toggled += ActionSwitch_Toggled;
        }

        private void ActionSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // With no callback assigned, toggles are ignored.
            OnToggled?.Invoke(e.Value);
        }

        /// <summary>
        /// Property changes made after Build reach the controls only when Build runs again.
        /// </summary>
        public ToggleActionLayout Build()
        {
            ActionLabel.Text = Description;
            IndicatorImageView.Source = StatusImage;

            RefreshState();
            return this;
        }

        /// <summary>
        /// The image and the switch are never visible together: Enabled true shows only the image,
        /// false shows only the switch.
        /// </summary>
        private void RefreshState()
        {
            IndicatorImageView.IsVisible = Enabled;
            ActionSwitch.IsVisible = !Enabled;
        }
    }
}
