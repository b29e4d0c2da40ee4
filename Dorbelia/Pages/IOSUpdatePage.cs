/*
 * Blocking iOS screen that keeps sending the user to the App Store. It reacts to connectivity
 * changes, to app resume and to its button tap. Each opens the store when online and otherwise
 * shows a network alert.
 */
using System;
using Dorbelia.IoC;
using Dorbelia.Utils;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Translations;

namespace Dorbelia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IOSUpdatePage : ContentPage, IIOSLifecycle
    {
        
        public IOSUpdatePage()
        {
            InitializeComponent();
            CrossConnectivity.Current.ConnectivityChanged += (sender, args) => CheckConnection();
        }

        /// <summary>
        /// All three triggers call this, so the store opens only when the device reports a
        /// connection.
        /// </summary>
        public void CheckConnection()
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                DependencyService.Get<IMethods>().openItuneStore();
            }
            else
            {
                DependencyService.Get<IMethods>().ShowAlert(AppStrings.NetworkAlert_Title, AppStrings.NetworkAlert);
            }
        }

        public void OnResume()
        {
            CheckConnection();
        }

        void OpenStore(object sender, EventArgs e)
        {
            CheckConnection();
        }
    }
}
