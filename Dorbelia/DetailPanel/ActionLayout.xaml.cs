/*
 * Shows a description label beside a button: callers set the three properties, then call Build,
 * which copies them into the named controls.
 */
using System;

using Xamarin.Forms;

namespace Dorbelia.DetailPanel
{
    public partial class ActionLayout : ContentView
    {
        public ActionLayout()
        {
            InitializeComponent();
        }

        public string Description { get; set; }

        public string ActionText { get; set; }

        public Action Command { get; set; }

        public ActionLayout Build()
        {
            // Whitespace-only text counts as missing, so all three properties must be set before
            // Build.
            if (string.IsNullOrWhiteSpace(this.Description) || string.IsNullOrWhiteSpace(this.ActionText) || this.Command == null)
            {
                throw new Exception("Action layout cannot be created. Invalid parameters");
            }

            this.ActionLabel.Text = this.Description;
            this.ActionButton.Text = this.ActionText;
            // The plain Action is wrapped in a Command because the button's Command property takes
            // an ICommand.
            this.ActionButton.Command = new Command(this.Command);
            return this;
        }
    }
}
