// Stands in for Mono.Android's views and widgets and the Android Support libraries the head uses; widgets hold their state and raise their events, nothing is drawn.
using System;
using Android.Content;

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Drawable(int resourceId)
        {
            ResourceId = resourceId;
        }

        public int ResourceId { get; }
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public Android.Graphics.Drawables.Drawable Background { get; set; }

        public event EventHandler Click;

        /// <summary>
        /// A resid of 0 still gives a Drawable with ResourceId 0 here, whereas on Android 0 removes
        /// the background.
        /// </summary>
        public void SetBackgroundResource(int resid)
        {
            Background = new Android.Graphics.Drawables.Drawable(resid);
        }

        public bool PerformClick()
        {
            var click = Click;
            click?.Invoke(this, EventArgs.Empty);
            return click != null;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Unspecified = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6
    }
}

namespace Android.Widget
{
    using Android.Views.InputMethods;

    public class TextView : Android.Views.View
    {
        string text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public string Text
        {
            get => text;
            set
            {
                value = value ?? string.Empty;
                if (value == text)
                    return;
                text = value;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ImeAction ImeOptions { get; set; }
        public string ImeActionLabel { get; private set; }

        public event EventHandler TextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        // A listener set through the event replaces the widget's own one, as on Android.
        internal EventHandler<EditorActionEventArgs> DefaultEditorAction;

        /// <summary>
        /// The actionId argument is ignored and only the label is kept; Android's setImeActionLabel
        /// stores both the label and the action id.
        /// </summary>
        public void SetImeActionLabel(string label, ImeAction actionId)
        {
            ImeActionLabel = label;
        }

        // The person presses the keyboard's action key.
        public void OnEditorAction(ImeAction actionCode)
        {
            var args = new EditorActionEventArgs(false, actionCode);
            (EditorAction ?? DefaultEditorAction)?.Invoke(this, args);
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId)
            {
                Handled = handled;
                ActionId = actionId;
            }

            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (value == isChecked)
                    return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context)
        {
        }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// The context is ignored and any id gives a Drawable that only carries that id; the real
        /// call loads the resource and throws for an id that does not exist.
        /// </summary>
        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id)
        {
            return new Android.Graphics.Drawables.Drawable(id);
        }
    }
}

namespace Android.Support.V4.View
{
    public static class ViewCompat
    {
    }
}

namespace Android.Support.V4.App
{
    public class FragmentActivity : Android.App.Activity
    {
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
    }
}
