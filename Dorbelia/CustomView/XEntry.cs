/*
 * Extends Entry with bindable properties for a custom return key, background color and cursor
 * coloring, a Completed event raised only through InvokeCompleted, and a length cap. The
 * constructor subscribes the entry to its own TextChanged so every edit is checked against
 * MaxLength, which defaults to 255.
 */
using System;
using Xamarin.Forms;
namespace Dorbelia.CustomView
{
    public class XEntry : Entry
    {
        public static Color ReservedColor = new Color(10, 10, 10, 0);
        public static readonly BindableProperty ReturnTypeProperty = BindableProperty.Create("CustomReturnType", typeof(CustomReturnType), typeof(XEntry), CustomReturnType.Done);
        public int MaxLength = 255;
        public static readonly BindableProperty BgColorProperty = BindableProperty.Create("BgColor", typeof(Color), typeof(XEntry), Color.Transparent);
        public CustomReturnType ReturnType
        {
            get { return (CustomReturnType)GetValue(ReturnTypeProperty); }
            set { SetValue(ReturnTypeProperty, value); }
        }
        public Color BgColor
        {
            get { return (Color)GetValue(BgColorProperty); }
            set { SetValue(BgColorProperty, value); }
        }
        public static readonly BindableProperty CursorColorPropery = BindableProperty.Create("UseTextColorForCursor", typeof(bool), typeof(XEntry), false);
        public bool UseTextColorForCursor
        {
            get { return (bool)GetValue(CursorColorPropery); }
            set { SetValue(CursorColorPropery, value); }
        }

        /// <summary>
        /// This declaration hides Entry's Completed event, so handlers added through an XEntry
        /// reference fire only when InvokeCompleted is called.
        /// </summary>
        public event EventHandler<EventArgs> Completed;

        public XEntry()
        {
            TextChanged += TextChangedEventArgs;
        }
        public void InvokeCompleted()
        {
            // The event args are null, so handlers must not read them.
            Completed?.Invoke(this, null);
        }
        public void TextChangedEventArgs(object sender, TextChangedEventArgs e)
        {
            var entry = ((Entry)sender);
            if (entry.Text != null && entry.Text.Length > MaxLength)
            {
                // The handler unsubscribes while rewriting Text to avoid re-entry. Typing a 256th
                // character restores the previous 255-character value; text over the limit with no
                // previous value is cut to the first MaxLength characters.
                entry.TextChanged -= TextChangedEventArgs;
                //we remove the last character
                if (!string.IsNullOrEmpty(e.OldTextValue))
                    entry.Text = e.OldTextValue;
                else
                    entry.Text = entry.Text.Substring(0, MaxLength);
                entry.TextChanged += TextChangedEventArgs;
            }
        }
    }
}
