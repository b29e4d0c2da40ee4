/*
 * Customizes the native EditText behind an XEntry: it sets the keyboard action key from
 * ReturnType, applies the entry_line background, can drop the cursor drawable, and passes the
 * editor action back to the Forms entry. All of this happens in OnElementChanged, and only when
 * the element is an XEntry.
 */
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Dorbelia.CustomView;
using Xamarin.Forms.Platform.Android;

namespace Dorbelia.Droid.Renderer
{
    public class XEntryRenderer : EntryRenderer
    {
        public XEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);

            var base_entry = Element as XEntry;
            // Elements that aren't XEntry keep the stock entry behavior.
            if (Control != null && base_entry != null)
            {
                SetReturnType(base_entry);

                var d = ContextCompat.GetDrawable(Context, Resource.Drawable.entry_line);
                Control.Background = d;

                // On API 28 and below, writing 0 into TextView's private mCursorDrawableRes field
                // through JNI removes the custom cursor drawable, so the cursor follows the text
                // color; newer versions skip this step.
                if (base_entry.UseTextColorForCursor && Build.VERSION.SdkInt <= BuildVersionCodes.P)
                {
                    IntPtr class_handle = JNIEnv.FindClass(typeof(TextView));
                    IntPtr mCursorDrawableRes_handle = JNIEnv.GetFieldID(class_handle, "mCursorDrawableRes", "I");
                    JNIEnv.SetField(Control.Handle, mCursorDrawableRes_handle, 0);
                }

                // When the action key is pressed, every return type except Next drops focus, and
                // Completed is then raised for all types.
                Control.EditorAction += (object sender, TextView.EditorActionEventArgs args) =>
                {
                    if (base_entry?.ReturnType != CustomReturnType.Next)
                        base_entry?.Unfocus();
                    base_entry?.InvokeCompleted();
                };
            }
        }

        /// <summary>
        /// Each ReturnType sets both the IME action and its key label; any value not listed falls
        /// through to Done.
        /// </summary>
        void SetReturnType(XEntry entry)
        {
            switch (entry.ReturnType)
            {
                case CustomReturnType.Go:
                    Control.ImeOptions = ImeAction.Go;
                    Control.SetImeActionLabel("Go", Android.Views.InputMethods.ImeAction.Go);
                    break;
                case CustomReturnType.Next:
                    Control.ImeOptions = ImeAction.Next;
                    Control.SetImeActionLabel("Next", Android.Views.InputMethods.ImeAction.Next);
                    break;
                case CustomReturnType.Send:
                    Control.ImeOptions = ImeAction.Send;
                    Control.SetImeActionLabel("Send", Android.Views.InputMethods.ImeAction.Send);
                    break;
                case CustomReturnType.Search:
                    Control.ImeOptions = ImeAction.Search;
                    Control.SetImeActionLabel("Search", Android.Views.InputMethods.ImeAction.Search);
                    break;
                default:
                    Control.ImeOptions = ImeAction.Done;
                    Control.SetImeActionLabel("Done", Android.Views.InputMethods.ImeAction.Done);
                    break;

            }
        }
    }
}
