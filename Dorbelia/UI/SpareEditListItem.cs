/*
 * Shows one spare item in a list cell and lets the user change its required quantity or ask for
 * its removal. Plus and minus taps step the quantity, and tapping the quantity label opens a
 * number prompt. All of these keep the quantity between 1 and 999. The remove tap only passes the
 * item to the callback given to the constructor. Every handler reads the item that is captured
 * when the cell appears.
 */
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Translations;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpareEditListItem : ViewCell
    {
        /// <summary>
        /// Supplied by the owning list. The cell never removes itself and only hands its item to
        /// this callback.
        /// </summary>
        private Action<SpareItem> RemoveSpare;
        /// <summary>
        /// Taken from the binding context in OnAppearing. The handlers change it directly and then
        /// copy the value into the label by hand.
        /// </summary>
        private SpareItem Spare;
        public SpareEditListItem(Action<SpareItem> RemoveSpare)
        {
            InitializeComponent();
            this.RemoveSpare = RemoveSpare;
            var AddSpareTap = new TapGestureRecognizer();
            AddSpareTap.NumberOfTapsRequired = 1;
            AddSpareTap.Command = new Command(() =>
            {
                // 999 is the upper bound, matching the prompt's three-digit limit. A tap at 999
                // does nothing.
                if (Spare.RequiredQuantitiy < 999)
                {
                    Spare.RequiredQuantitiy += 1;
                    RequiredQuantitiyLabel.Text = Spare.RequiredQuantitiy.ToString();
                }
            });
            SpareAddButton.GestureRecognizers.Add(AddSpareTap);
            var ReduceSpareTap = new TapGestureRecognizer();
            ReduceSpareTap.NumberOfTapsRequired = 1;
            ReduceSpareTap.Command = new Command(() =>
            {
                // 1 is the lower bound. Going below 1 is left to the separate remove tap.
                if (Spare.RequiredQuantitiy > 1)
                {
                    Spare.RequiredQuantitiy -= 1;
                    RequiredQuantitiyLabel.Text = Spare.RequiredQuantitiy.ToString();
                }
            });
            SpareReduceButton.GestureRecognizers.Add(ReduceSpareTap);
            var RemoveSapareTap = new TapGestureRecognizer();
            RemoveSapareTap.NumberOfTapsRequired = 1;
            RemoveSapareTap.Command = new Command(() =>
            {
                // With a null callback the tap does nothing.
                RemoveSpare?.Invoke(Spare);
            });
            SpareRemoveButton.GestureRecognizers.Add(RemoveSapareTap);
            RequiredQuantitiyLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    var res = await UserDialogs.Instance.PromptAsync(new PromptConfig
                    {
                        InputType = InputType.PositiveInteger,
                        Title = AppStrings.InputQuantity,
                        Message = AppStrings.InputRange,
                        MaxLength = 3
                    });
                    if (res.Ok)
                    {
                        int number;
                        // If parsing fails, number stays 0 and is clamped to 1 below. Empty input
                        // or "0" both become 1.
                        int.TryParse(res.Value, out number);
                        if (number < 1)
                        {
                            number = 1;
                        }
                        else if (number > 999)
                        {
                            number = 999;
                        }
                        Spare.RequiredQuantitiy = number;
                        RequiredQuantitiyLabel.Text = number.ToString();
                    }
                })
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The handlers depend on this assignment having run before any tap.
            Spare = BindingContext as SpareItem;
        }

    }
}
