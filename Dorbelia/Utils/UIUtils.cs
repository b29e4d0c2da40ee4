/*
 * Platform checks and dialog helpers built on Acr.UserDialogs: toasts, progress dialogs, alerts,
 * and the colour key and icon file used for a complaint status. The info and error helpers both go
 * through ShowAlert, which fills in the localized OK text when none is given.
 */
using System;

using Xamarin.Forms;

using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Translations;
using System.Threading.Tasks;
using Dorbelia.Pages;
using Dorbelia.Utils.Extensions;

namespace Dorbelia.Utils
{
    public static class UIUtils
    {
        /// <summary>
        /// Desktop counts as a tablet here; both flags are computed once, when the class is first
        /// used.
        /// </summary>
        public static readonly bool IsTablet = Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop;
        public static bool IsWindows = Device.RuntimePlatform == Device.UWP;


        /// <summary>
        /// True only on UWP running as desktop or tablet; UWP on other idioms gives false.
        /// </summary>
        public static bool IsPC()
        {
            if (Device.RuntimePlatform == Device.UWP &&
                (Device.Idiom == TargetIdiom.Desktop || Device.Idiom == TargetIdiom.Tablet))
                return true;

            return false;
        }

        /// <summary>
        /// Shows a three-second toast with white text.
        /// </summary>
        public static void ShortToast(string message)
        {
            var toastConfig = new ToastConfig(message);
            toastConfig.Duration = TimeSpan.FromSeconds(3);
            toastConfig.MessageTextColor = System.Drawing.Color.White;

            var toast = toastConfig;
            UserDialogs.Instance.Toast(toast);
        }

        /// <summary>
        /// Indeterminate progress with no mask. The returned dialog stays open until the caller
        /// hides or disposes it.
        /// </summary>
        public static IProgressDialog ShowProgressDialog(string message)
        {
            var progressConfig = new ProgressDialogConfig();
            progressConfig.Title = message;
            progressConfig.IsDeterministic = false;
            progressConfig.MaskType = MaskType.None;

            return UserDialogs.Instance.Progress(progressConfig);
        }

        public static async Task ShowInfo(string message)
        {
            await ShowAlert(Translations.AppStrings.Info, message, Translations.AppStrings.OK);
        }

        public static async Task ShowError(string message)
        {
            await ShowAlert(Translations.AppStrings.Error, message, Translations.AppStrings.OK);
        }

        public static async Task ShowAlert(string title, string message, string okText = null)
        {
            if (okText == null) okText = Translations.AppStrings.OK;
            await UserDialogs.Instance.AlertAsync(message, title, okText);
        }
        /// <summary>
        /// returns a tuple with two items: 
        ///     item 1 => colour <br/>
        ///     item 2 => icon short form
        /// </summary>
        public static Tuple<string, string> GetColorAndIconForStatus(string status)
        {
            // Checks run in order and the first match wins; an empty or unmatched status returns
            // null, which callers must handle. Item1 is a colour resource key name and Item2 an
            // image file name. Wrongly assigned and not accepted share one colour and icon.
            if (!string.IsNullOrEmpty(status))
            {
                if (status.Equals(ComplaintStatus.Assigned.Name)) return new Tuple<string, string>("AssignedColor", "assigned.png");
                if (status.Equals(ComplaintStatus.InProgess.Name)) return new Tuple<string, string>("InProgressColor", "in_progress.png");
                if (ComplaintStatus.WronglyAssigned.Equals(status) || ComplaintStatus.NotAccepted.Equals(status)) return new Tuple<string, string>("WronglyAssignedColor", "wrongly_assigned.png");
                if (status.Equals(ComplaintStatus.Resolved.Name)) return new Tuple<string, string>("ResolvedColor", "resolved.png");
                if (status.Equals(ComplaintStatus.OnHold.Name)) return new Tuple<string, string>("HoldColor", "hold.png");
                if (status.Equals(ComplaintStatus.Closed.Name)) return new Tuple<string, string>("ClosedColor", "closed.png");
                if (status.Equals(ComplaintStatus.QuoteRequested.Name)) return new Tuple<string, string>("ConfirmationColor", "spare_required.png");
            }
            return null;
        }
    }
}
