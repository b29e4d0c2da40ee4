/*
 * Shows a tappable label in place of an editor until tapped, then swaps to the editor, and swaps
 * back when the editor loses focus. The tap command hides the label, reveals and focuses the
 * editor, and the Unfocused handler hides it again and shows either the typed text or the
 * placeholder. Both transitions call ContentEditorFocusChangeCallback first and raise
 * EditModeCallback last, with true on entry and false on exit.
 */
using System;

using Xamarin.Forms;

namespace Dorbelia.CustomView
{
    public partial class ExpandingEditor : ContentView
    {
        string _placeholder;
        double _height;
        int _fontSize;
        /// <summary>
        /// The placeholder color starts gray; the other fields keep their type defaults until their
        /// setters run.
        /// </summary>
        Color _holderTextColor = Color.Gray;
        Color _textColor;
        /// <summary>
        /// Read from the editor, so it is empty, never the placeholder, when nothing was typed.
        /// </summary>
        public string Text => ContentEditor.Text;
        public event EventHandler<bool> EditModeCallback;
        public Action<bool> ContentEditorFocusChangeCallback { get; set; } = null;
		public ExpandingEditor()
        {
            InitializeComponent();
            if (Utils.UIUtils.IsPC()) 
            {
                ContentEditor.Margin=new Thickness(0, 0, 0, 5);
            }
            HolderLabel.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1, Command = new Command(() =>
                {
                    if (ContentEditorFocusChangeCallback != null)
                    {
                        ContentEditorFocusChangeCallback(true);
                    }
                    HolderLabel.IsVisible = false;
                    // The text is cached, blanked and written back around making the editor
                    // visible, so the editor ends with its prior content.
                    string text = ContentEditor.Text;
                    ContentEditor.Unfocus();
                    ContentEditor.Text = "";
                    ContentEditor.IsVisible = true;
                    ContentEditor.Text = text;
                    // Focus and the true notification are queued on the main thread, so they run
                    // after the visibility changes above rather than inside the tap command.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ContentEditor.Focus();
                        EditModeCallback?.Invoke(this, true);
                    });
                
                })
            });
            ContentEditor.Unfocused += ContentEditor_Unfocused;

        }

        void ContentEditor_Unfocused(object sender, FocusEventArgs e)
        {
            if (ContentEditorFocusChangeCallback != null)
            {
                ContentEditorFocusChangeCallback(false);
            }
            ContentEditor.IsVisible = false;
            var text = "";
            // An empty editor shows the placeholder in HolderTextColor; otherwise the label shows
            // the typed text in TextColor, the editor's own color.
            if (String.IsNullOrEmpty(ContentEditor.Text)) {
                text = PlaceHolder;
                HolderLabel.TextColor = HolderTextColor;
            }
            else {
                HolderLabel.TextColor = TextColor;
                text = ContentEditor.Text;
            }
            // The label is blanked before it is shown and given its text afterwards, mirroring the
            // editor's reset in the tap command.
            HolderLabel.Text = "";
            HolderLabel.IsVisible = true;
            HolderLabel.Text = text;
            EditModeCallback?.Invoke(this, false);
        }

        public string PlaceHolder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                // Writes straight to the label, so setting it while typed text is displayed
                // replaces that text on screen until the next unfocus.
                HolderLabel.Text = _placeholder;
            }
        }
        public double EditorHeight
        {
            get => _height;
            set
            {
                _height = value;
                ContentEditor.HeightRequest = _height;
            }
        }
        public int FontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                // Applied to both controls so the label and editor match in size when they swap.
                ContentEditor.FontSize = _fontSize;
                HolderLabel.FontSize = _fontSize;
            }
        }
        public Color HolderTextColor
        {
            get => _holderTextColor;
            set
            {
                _holderTextColor = value;
                HolderLabel.TextColor = _holderTextColor;
            }
        }
        public Color TextColor
        {
            get => _textColor;
            set
            {
                _textColor = value;
                ContentEditor.TextColor = _textColor;
            }
        }
        public void Clear()
        {
            // Neither control's visibility changes and neither callback fires, so calling this
            // while editing leaves the editor shown.
            ContentEditor.Text = "";
            HolderLabel.Text = PlaceHolder;
            HolderLabel.TextColor = HolderTextColor;
        }
    }
}
