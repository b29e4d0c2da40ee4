/*
 * Forwards the send button's click to openItuneStore on the platform-registered
 * IFileDownloadProvider, resolved through DependencyService.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    public partial class IOSUpdatePage : ContentPage
    {
        void sendButton_Clicked(object sender, EventArgs e)
        {
            DependencyService.Get<IFileDownloadProvider>().openItuneStore();
        }
    }
}
