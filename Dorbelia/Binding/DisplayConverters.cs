/*
 * Xamarin.Forms binding converters that turn stored values into text or images for display.
 * Booleans become AppStrings labels, codes become display names through a lookup type's
 * GetDisplayName, and IDs and amounts become formatted strings. Profile picture references become
 * an ImageSource. Each converter is stateless and independent of the others. Most ConvertBack
 * methods return the value unchanged, so a two-way binding writes the shown value back as is; the
 * two boolean converters instead compare it with their "true" label.
 */
using System;
using Xamarin.Forms;
using System.Globalization;
using Dorbelia.Api;
using Dorbelia.Translations;
using DorbeLia.Api;

namespace Dorbelia.Binding
{
    public class ActiveStateTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null counts as inactive, as in ActiveStateColorConverter.
            bool active = (bool)(value ?? false);
            return active ? AppStrings.Active : AppStrings.Inactive;
        }

        /// <summary>
        /// Returns true only when the value equals the Active label exactly; the Inactive label,
        /// any other text and null all convert back to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return AppStrings.Active.Equals(value);
        }
    }

    public class AvailabilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null counts as unavailable, but a value that isn't a bool makes the unboxing cast
            // throw InvalidCastException.
            bool available = (bool)(value ?? false);
            return available ? AppStrings.Available : AppStrings.Unavailable;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // True only for the exact Available label; anything else, null included, gives false.
            return AppStrings.Available.Equals(value);
        }
    }

    public class ComplaintIDConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A request gets its ID after it is created; until then a dash is shown.
            string id = value as string;
            // A non-string value becomes null through the as cast and also shows the dash.
            // Example: "  A12 " shows as "A12", while "" or "   " shows as "-".
            return string.IsNullOrWhiteSpace(id) ? "-" : id.Trim();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class CurrencyFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "";
            // Same format as the quote amount in QuotePanel.
            return string.Format("₹{0:0.00}", System.Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class CustomerEscalateIconConverter : IValueConverter
    {
        /// <summary>
        /// The comparison is exact and case-sensitive; every other value, null included, returns a
        /// null image source.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Customers only see the flag once the request is escalated, not while it can be.
            return "Escalated".Equals(value) ? "escalate2.png" : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class IdentificationTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that isn't a string reaches the lookup as null.
            return IdentificationType.GetDisplayName(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class ProfileImageSrcConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string url = value as string;
            // Null, empty or whitespace-only values fall back to the bundled customer avatar.
            if (string.IsNullOrWhiteSpace(url))
                return ImageSource.FromFile("avatar_customer.png");
            // A bare file name lives in the profile picture library.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                uri = new Uri(EndPoints.ProfileImageRoot + url);
            // A full absolute URI is used as is. A bare name such as "me.png" is appended to
            // EndPoints.ProfileImageRoot, and if that joined text isn't a valid URI the Uri
            // constructor throws UriFormatException.
            return ImageSource.FromUri(uri);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class RequestTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return RequestType.GetDisplayName(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class StatusProxy : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ComplaintStatus.GetDisplayName(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class UsageTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The lookup goes through MachineType.GetDisplayName.
            return MachineType.GetDisplayName(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
