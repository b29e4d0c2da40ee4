/*
 * Receives Firebase token-refresh events, keeps the new token in FCMToken and hands it to Register
 * on the UI thread of the current activity. Register pairs the Azure push client's installation id
 * with that token in an AzureDevice and stores it through SessionManager for later tag
 * registration.
 */
using System;

using Android.App;
using Android.Support.V4.App;

using Firebase.Iid;
using Android.Util;

using Microsoft.WindowsAzure.MobileServices;
using Dorbelia.Session;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Dorbelia.Droid.APNS
{
	[Service]
	[IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
	class DorbeliaFirebaseIIDService : FirebaseInstanceIdService
	{
		const string TAG = "DorbeliaFirebaseIIDService";

		public override void OnTokenRefresh()
		{
			var refreshedToken = FirebaseInstanceId.Instance.Token;
			// Register reads FCMToken rather than a parameter, so the token must be stored before
			// SendRegistrationToServer runs.
			FCMToken = refreshedToken;


			Log.Debug(TAG, "Refreshed token: " + refreshedToken);
			Log.Error(TAG, "Refreshed token: " + refreshedToken);
			SendRegistrationToServer(refreshedToken);
		}

        public string FCMToken { get; set; }

        void SendRegistrationToServer(string token)
		{
            // Register with AzureHub
			var push = AzureHub.Instance.CurrentClient.GetPush();

            // The cast assumes MainActivity.CurrentActivity holds a live Activity when a refresh
            // arrives.
            var mainActivity = (Android.App.Activity)MainActivity.CurrentActivity;
            mainActivity.RunOnUiThread(() =>
            {
				this.Register(push);
			});
        }


		public void Register(Push push)
		{
			try
			{
				JObject templates = new JObject();
				templates["genericMessage"] = new JObject
				{
					{"body", "{\"data\":{\"message\":\"$(messageParam)\"}}"}
				};


				var device = new AzureDevice() { InstallationId = push.InstallationId, PNSHandle = FCMToken };
				SessionManager.SaveDevice(device);

				// Debug
				Log.Info("Azure Push installation", device.ToString());
			}
			catch (Exception)
			{
				// Any failure goes to Debugger.Break and does not propagate, so no device is
				// saved.
				Debugger.Break();
			}			
		}

	}
}
