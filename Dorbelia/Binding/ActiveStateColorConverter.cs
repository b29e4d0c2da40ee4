/*
 * Value converters for Xamarin.Forms bindings that turn a boolean, a date or a status or
 * escalation string into a label style, display text, an image file name or a color. Each Convert
 * reads only its input and static, shared styles or colors, so the converters keep no per-binding
 * state. Most ConvertBack methods pass the value through or return a constant, so these converters
 * only work one way, from source to view.
 */
using System;
using Xamarin.Forms;
using System.Globalization;
using Dorbelia.Api;

namespace Dorbelia.Binding
{
    public class ActiveStateColorConverter: IValueConverter
    {
        /// <summary>
        /// One Style instance is shared by every label bound through this converter.
        /// </summary>
        private static Style ACTIVE_STYLE =
            new Style(typeof(Label)) {
                Setters = {
                    new Setter {
                      Property = Label.TextColorProperty, Value = Color.FromHex("14497F")
                    }
                }
            };

        private static Style IN_ACTIVE_STYLE =
            new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                      Property = Label.TextColorProperty, Value = Color.Gray
                    }
                }
            };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value counts as false and gets the inactive style; a non-null value that is
            // not a bool fails the unboxing cast and throws.
            bool active = (bool) (value ?? false);
            return active ? ACTIVE_STYLE : IN_ACTIVE_STYLE;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true;
        }
    }

    public class DateConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and any non-DateTime value give an empty string instead of throwing.
            if (value == null || !(value is DateTime))
                return "";
            // Formatting uses the current thread culture, not the culture argument, so the month
            // abbreviation follows the device language.
            return ((DateTime)value).ToString("dd MMM yyyy");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Parsing also uses the current culture, and a non-string value throws on the cast.
            return DateTime.Parse((string)value);
        }
    }

    public class EscalateIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null falls back to "NoEscalation", which matches no case, so the method returns
            // null; a non-string value throws on the cast.
            string state = (string)value ?? "NoEscalation";
            switch (state)
            {
                case "Escalated":
                    return "escalate2.png";
                case "CanEscalate":
                    return "escalate1.png";
            }

            // A null image source means no icon is shown for any state other than the two matched
            // ones.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class EscalationConverter : IValueConverter
    {
        private static Color DEFAULT_COLOR = Color.FromHex("ffffff");
        private static Color ESCALATED_COLOR = Color.FromHex("b53f3f");
        private static Color CAN_ESCALATE_COLOR = Color.FromHex("ffe135");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and every unmatched state end at the default white.
            string state = (string) value ?? "NoEscalation";
            switch (state)
            {
                case "Escalated":
                    return ESCALATED_COLOR;
                case "CanEscalate":
                    return CAN_ESCALATE_COLOR;
            }
           
            return DEFAULT_COLOR;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class StatusColorConverter : IValueConverter
    {
        private static Color DEFAULT_COLOR = Res.XColor.StatusAssigned;
        private static Color RESOLVED_COLOR = Res.XColor.StatusResolved;
        private static Color CLOSED_COLOR = Res.XColor.StatusClosed;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The assigned color stays for non-string values and for any status whose text does
            // not exactly match the Closed or Resolved name, since the comparison is
            // case-sensitive.
            Color color = DEFAULT_COLOR;
            if (value is string)
            {
                string STATUS = value as string;

                if (ComplaintStatus.Closed.Name.Equals(STATUS))
                {
                    color = CLOSED_COLOR;
                }
                else if (ComplaintStatus.Resolved.Name.Equals(STATUS))
                {
                    color = RESOLVED_COLOR;
                }
            }
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class StatusIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Every status except Closed, and every non-string value, shows resolved.png, so the
            // Resolved branch below leaves the result unchanged.
            string icon = "resolved.png";
            if (value is string)
            {
                string STATUS = value as string;

                if (ComplaintStatus.Closed.Name.Equals(STATUS))
                {
                    icon = "closed.png";
                }
                else if (ComplaintStatus.Resolved.Name.Equals(STATUS))
                {
                    icon = "resolved.png";
                }
            }
            return icon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

}
