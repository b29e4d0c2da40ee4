/*
 * Reads and writes plain text on the system clipboard through the Forms context's clipboard
 * service.
 */
using System;
using Android.Content;
using Dorbelia.IoC;

namespace Dorbelia.Droid.IoC
{
    public class ClipBoard : IClipBoard
    {
        public string GetTextFromClipBoard()
        {
            ClipboardManager clipboardManager = (ClipboardManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.ClipboardService);
            var primaryClipDescription = clipboardManager.PrimaryClip;
            // An absent or empty clip returns null; otherwise only the first item is read, and its
            // Text can itself be null for non-text content.
            if (primaryClipDescription == null || primaryClipDescription.ItemCount == 0)
                return null;
            ClipData.Item clipDataitem = primaryClipDescription.GetItemAt(0);
            String text = clipDataitem.Text;
            return text;
        }

        public void PutTextToClipBoard(string text)
        {
            ClipboardManager clipboardManager = (ClipboardManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.ClipboardService);
            // The clip carries a fixed label, and assigning PrimaryClip replaces whatever the
            // clipboard held before.
            ClipData clip = ClipData.NewPlainText("xxx_title", text);
            clipboardManager.PrimaryClip = clip;
        }
    }
}
