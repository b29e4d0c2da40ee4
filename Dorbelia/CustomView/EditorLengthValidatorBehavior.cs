/*
 * Caps an attached Editor's text at MaxLength. Attaching subscribes a handler to TextChanged and
 * detaching removes it, and the handler rolls back any edit that goes past the limit.
 */
using Xamarin.Forms;
namespace Dorbelia.CustomView
{
    public class EditorLengthValidatorBehavior:Behavior<Editor>
    {
        public int MaxLength { get; set; }
    
        protected override void OnAttachedTo(Editor bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }
    
        protected override void OnDetachingFrom(Editor bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= OnEntryTextChanged;
        }
    
        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            var entry = (Editor)sender;
            if (entry.Text != null && entry.Text.Length > MaxLength)
            {
                // The handler unsubscribes while it rewrites Text so the rollback does not
                // re-enter it. It then restores the previous text, or truncates when there was
                // none; for example, a 12-character paste into an empty editor with MaxLength 10
                // keeps the first 10.
                entry.TextChanged -= OnEntryTextChanged;
                //we remove the last character
                if (!string.IsNullOrEmpty(e.OldTextValue))
                    entry.Text = e.OldTextValue;
                else
                    entry.Text = entry.Text.Substring(0, MaxLength);
                entry.TextChanged += OnEntryTextChanged;
            }
        }
    }
}
