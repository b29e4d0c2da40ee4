/*
 * Static helpers for form validation, URL trimming, a modal loading indicator and runtime
 * permission prompts. The validators are pure checks on a string. The dialog helper returns a
 * progress dialog from Acr.UserDialogs. The two permission helpers follow the same
 * check-then-request pattern against the Permissions plugin. The shared email pattern is the only
 * state kept between calls.
 */
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dorbelia.IoC;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Xamarin.Forms;

namespace Dorbelia
{
    public static class CommonUtils
    {
        /// <summary>
        /// Built once and shared by every call. IsEmailAddress feeds it trimmed, lower-cased text,
        /// so the pattern only has to handle lowercase letters.
        /// </summary>
        static readonly Regex EmailAddress = new Regex(@"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$");

        public static bool IsEmailAddress(this string value)
        {
            // Null or empty input is rejected before the pattern runs. Whitespace-only input
            // reaches the pattern as an empty string after Trim.
            if (string.IsNullOrEmpty(value))
                return false;
            return EmailAddress.IsMatch(value.Trim().ToLower());
        }
    

        public static bool ContainsSpecialChars(string value)
        {
            var specialChars = "%!@#$%^&*()?/>.<,:;'\\|}]{[_~`+=-\"".ToCharArray();
            return value.IndexOfAny(specialChars) != -1;
        }

        public static bool IsNumber(string value)
        {
            long i;
            // Uses default integer parsing: "-42" gives true, while "4.2" and values beyond the
            // long range give false.
            return Int64.TryParse(value, out i);
        }

        public static string StripBaseAddress(string url)
        {
            var itemsPrefix = "items?";
            // Keeps everything after the marker. Example: "api/items?page=2" gives "page=2".
            return url.Substring(url.IndexOf(itemsPrefix, StringComparison.Ordinal) + itemsPrefix.Length);
        }

        public static IProgressDialog GetDialog(string text)
        {
            var loadingIndicator = new ProgressDialogConfig { Title = text, IsDeterministic = false, MaskType = MaskType.Black };
            return UserDialogs.Instance.Progress(loadingIndicator);
        }

        public static async Task<bool> RequestFilePermission()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
            // The system prompt only appears when the current status is not already granted.
            if (status != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                var result = results;
                status = result[Permission.Storage];
            }
            return status == PermissionStatus.Granted;
        }
        public static async Task<bool> RequestCameraPermission()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            if (status != PermissionStatus.Granted)
            {
                var results =
                    await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);

                var result = results;
                status = result[Permission.Camera];
            }
            return status == PermissionStatus.Granted;
        }
    }
}
