/*
 * Lets the user pick a SharePoint tenant domain and site and enter an email and password, then
 * applies and checks them. On save, the chosen values are written to Configuration and the
 * SharePointREST settings. The page then requests authentication cookies and fetches the server
 * configuration, and restores the previous values if either step fails or the server's mobile API
 * version differs from the client's. The site and domain choices live in two JSON arrays persisted
 * as strings in Settings and mirrored in the pickers; a first run seeds them with built-in
 * defaults. After saving, an existing session is logged out and the app restarts at a fresh login
 * page; without a session the page just closes.
 */
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharePointREST.Client;
using SharePointREST.Config;
using SharePointREST.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Utils;

namespace Dorbelia.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsPage : ContentPage
	{
		#region Data Fields
		/// <summary>
		/// Starts from the stored user name, while the password starts null, so Save stays disabled
		/// until a password is typed.
		/// </summary>
		public string _email = Configuration.SPDefaultUserName;
		private JArray SitesJSON;
		private JArray TenantJSON;
		public string _password;
		/// <summary>
		/// Snapshot of the stored settings taken when the page opens; it is compared against the
		/// new entries and restored on rollback.
		/// </summary>
		private Credentials OldCredential;
		private Credentials NewCredential;

		/// <summary>
		/// Both setters re-run updateButton, so the Save button follows every edit made through the
		/// binding.
		/// </summary>
		public string Email
		{
			get => _email;

			set
			{
				_email = value;
				updateButton();
			}
		}
		public string Password
		{
			get => _password;

			set
			{
				_password = value;
				updateButton();
			}
		}
		public bool ExperimentMode
		{
			get => Preferences.ExperimentalMode;

			set => Preferences.ExperimentalMode = value;
		}
		/// <summary>
		/// Shows "None" when no user is logged in or the user has no device id.
		/// </summary>
		public string DeviceID
		{
			get
			{
				User u = SessionManager.CurrentUser;
				if (u == null || String.IsNullOrEmpty(u.DeviceID))
				{
					return "None";
				}
				return u.DeviceID;
			}
		}
		#endregion

		/// <summary>
		/// Save is enabled only when both fields are non-empty and the email passes the address
		/// check; a null field makes the comparison false.
		/// </summary>
		private void updateButton()
		{
			SaveButton.IsEnabled = Password?.Length > 0 &&
				Email?.Length > 0 &&
				CommonUtils.IsEmailAddress(Email);
		}

		public SettingsPage()
		{
			InitializeComponent();

			OldCredential = new Credentials
			{
				Domain = removeSchema(Configuration.TenantUrl),
				SiteName = Configuration.SiteName,
				Email = Configuration.SPDefaultUserName,
				Password = Configuration.SPDefaultPassword
			};

			if (UIUtils.IsTablet)
			{
				ContentView.WidthRequest = Dimen.TabletContentWidth;
				ContentView.HorizontalOptions = LayoutOptions.Center;

			}
			// Both lists must be loaded before UpdateUI, which iterates them to fill the pickers.
			InitSitesList();
			InitTenantList();

			BindingContext = this;
			UpdateUI();

			EmailEntry.Completed += (s, e) => PasswordEntry.Focus();
			PasswordEntry.Completed += (s, e) => SaveButton.Focus();
		}

		private void InitSitesList()
		{
			// An empty stored string means first run: the defaults are seeded and written back, so
			// later visits parse the saved array, including user additions.
			if (String.IsNullOrEmpty(Settings.StoredSites))
			{
				SitesJSON = new JArray();
				SitesJSON.Add("Test2");
				SitesJSON.Add("DorbeliaMobile");
				SitesJSON.Add("DorbeliaTesting");
				SitesJSON.Add("DorbeliaTrial");
				SitesJSON.Add("PriberaTesting");
				SitesJSON.Add("GINUAT");

				Settings.StoredSites = SitesJSON.ToString();
			}
			else
				SitesJSON = JArray.Parse(Settings.StoredSites);
		}

		private void InitTenantList()
		{
			if (String.IsNullOrEmpty(Settings.StoredTenants))
			{
				TenantJSON = new JArray();
				TenantJSON.Add("tenant-trial.example");
				TenantJSON.Add("tenant-trial2.example");
				TenantJSON.Add("tenant-impl.example");
				TenantJSON.Add("tenant-impl4.example");
				TenantJSON.Add("tenant-dev4.example");

				Settings.StoredTenants = TenantJSON.ToString();
			}
			else
				TenantJSON = JArray.Parse(Settings.StoredTenants);
		}

		void UpdateUI()
		{
			ClientVersionLabel.Text = "Dorbelia Client version " + DorbeliaConfigurationAPI.CLIENT_VERSION;

			foreach (var site in SitesJSON)
			{
				var s = (String)site;
				SiteNamePicker.Items.Add(s);
			}

			// Preselects the configured site; if it is not in the list, the picker stays
			// unselected and Save will ask for a choice.
			var idx = SiteNamePicker.Items.IndexOf(Configuration.SiteName);
			if (idx != -1)
			{
				SiteNamePicker.SelectedIndex = idx;
			}

			for (int index = 0; TenantJSON != null &&  index < TenantJSON.Count; index++)
			{
				String domain = (String)TenantJSON[index];
				TenantNamePicker.Items.Add(domain);	
			}

			idx = TenantNamePicker.Items.IndexOf(removeSchema(Configuration.TenantUrl));
			if (idx != -1)
			{
				TenantNamePicker.SelectedIndex = idx;
			}
		}

		/// <summary>
		/// Flow: require both picker selections, skip if nothing changed, confirm logout when a
		/// session exists, persist the new values, verify them, and roll back unless verification
		/// passes.
		/// </summary>
		async void OnClickSave(object sender, EventArgs e)
		{
			if (SiteNamePicker.SelectedIndex < 0 || TenantNamePicker.SelectedIndex < 0)
			{
				await UIUtils.ShowInfo("Please select a domain and a site name");
				return;
			}
			var SiteName = SiteNamePicker.Items[SiteNamePicker.SelectedIndex];
			var Domain = TenantNamePicker.Items[TenantNamePicker.SelectedIndex];
			var hasActiveSession = SessionManager.CurrentUser != null;

			// update only if config is different
			NewCredential = new Credentials
			{
				Email = Email,
				Password = Password,
				SiteName = SiteName,
				Domain = Domain
			};
			// Credentials is a struct, so Equals compares all four fields by value; changing any
			// of them counts as a change.
			if (OldCredential.Equals(NewCredential))
			{
				if (!hasActiveSession)
				{
					await Navigation.PopAsync();
				}
				else
				{
					await UIUtils.ShowInfo("Same as Old Configuration");
				}
				return;
			}
			if (hasActiveSession)
			{
				var config = new ConfirmConfig()
				{
					Title="Warning!",
					Message = "Site preference update will logout current user"
				};
				var result = await UserDialogs.Instance.ConfirmAsync(config);
				Logger.WriteLine("Logout " + result.ToString());
				if (!result)
				{
					return;
				}
			}

			var progressConfig = new ProgressDialogConfig()
			{
				Title = "Updating configuration...",
				IsDeterministic = false,
				MaskType = MaskType.Black
			};
			var dialog = UserDialogs.Instance.Progress(progressConfig);
			// The new values are written before the checks run; every failure path below resets
			// rollback to restore OldCredential.
			PersistCredentials(NewCredential);

			bool invalidUrl = false;
			try
			{
				// Any exception here is treated as an unreachable or invalid tenant rather than
				// surfacing to the user.
				await SharePointClient.InitializeCookie(true);
			}
			catch
			{
				invalidUrl = true;
			}
			bool rollback = true;
			String msg;
			// Both FedAuth and RTFA cookies must be present for the sign-in to count as
			// successful.
			if (invalidUrl || String.IsNullOrEmpty(SharePointClient.FedAuth) || String.IsNullOrEmpty(SharePointClient.RTFA))
			{
				msg = "Please verify sharepoint credentials";
			}
			else
			{
				WebResponse res = await DorbeliaConfigurationAPI.GetConfiguration();

				if (res.IsSuccess)
				{
					var config = res.Data as List<SPSetup>;
					var result = VerifyConfiguration(config);
					// rollback becomes false only when the fetched configuration passes the
					// version check; every other branch keeps it true.
					rollback = !result.Item1 ;
					msg = result.Item2;
				}
				else
				{
					msg = "Failed to update configuration";
				}
			}

			dialog.Dispose();
			if (rollback)
			{
				PersistCredentials(OldCredential);
			}
			await UIUtils.ShowAlert(rollback ? AppStrings.Error : AppStrings.Info, msg + (rollback? "\nRolled back to previous settings" : ""), AppStrings.OK);


			// This runs even after a rollback, because the logout was already confirmed before the
			// settings were applied.
			if (hasActiveSession)
			{
				SessionManager.Logout();
				var login = new LoginPage();
				NavigationPage.SetHasNavigationBar(login, false);
				var navPage = new NavigationPage(login);
				navPage.BarBackgroundColor = (Color)Application.Current.Resources["BarBackroundColor"];
				navPage.BarTextColor = Color.White;
				Application.Current.MainPage = navPage;
			}
			else
			{
				await Navigation.PopAsync();
			}


		}
		private void PersistCredentials(Credentials c)
		{
			Configuration.SiteName = c.SiteName;
			// The scheme is added back here, which is the reverse of removeSchema.
			Configuration.TenantUrl = "https://" + c.Domain;
			Configuration.SPDefaultPassword = c.Password;
			Configuration.SPDefaultUserName = c.Email;
			SharePointREST.Helpers.Settings.ActiveSite = c.SiteName;
			SharePointREST.Helpers.Settings.ActiveDomain = c.Domain;
			SharePointREST.Helpers.Settings.ActiveUsername = c.Email;
			SharePointREST.Helpers.Settings.ActivePassword = c.Password;
		}
		/// <summary>
		/// Returns success plus a message for the alert; fails when mobile_api_version is missing
		/// or blank, or when it is not exactly equal to CLIENT_VERSION.
		/// </summary>
		private Tuple<bool, string> VerifyConfiguration(List<SPSetup> config)
		{
			string server_version = config.GetValue("mobile_api_version");
			if (server_version == null || string.IsNullOrWhiteSpace(server_version))
			{
				return new Tuple<bool, string>(false, "Server not compatible with Dorbelia client app");
			}
			if (!server_version.Equals(DorbeliaConfigurationAPI.CLIENT_VERSION))
			{
				return new Tuple<bool, string>(false, "Server API version " + server_version + " not matching client version " + DorbeliaConfigurationAPI.CLIENT_VERSION);
			}
			return new Tuple<bool, string>(true, "Configuration updated successfully");
		}

		private struct Credentials
		{
			public string Domain;

			public string SiteName;

			public string Email;

			public string Password;
		}
        void AddSite(object sender, EventArgs e)
        {
			PromptConfig promptConfig = new PromptConfig
			{
				Title = "Site name",
				OnTextChanged = (args) =>
				{
					// Accepts names longer than three characters with no spaces that are not
					// already in the picker, ignoring case.
					args.IsValid = args.Value.Length > 3
					&& !args.Value.Contains(" ")
					&& !SiteNamePicker.Items.Contains(args.Value, StringComparer.CurrentCultureIgnoreCase);
				},
				OnAction = (result) =>
				{
					if (result.Ok)
					{
						Logger.WriteLine("Dialog Result: " + result.Value);
						// The JSON list is saved only when the name is new to it, while the picker
						// always gets the entry.
						if (!SitesJSON.Contains(result.Value))
						{
							SitesJSON.Add(result.Value);
							Settings.StoredSites = SitesJSON.ToString();
						}
						SiteNamePicker.Items.Add(result.Value);
						// The new entry is last, so this selects it.
						SiteNamePicker.SelectedIndex = SiteNamePicker.Items.Count - 1;
					}
				}
			};
			UserDialogs.Instance.Prompt(promptConfig);
        }

        void AddTenant(object sender, EventArgs e)
        {
			PromptConfig promptConfig = new PromptConfig
			{
				Title = "Domain",
				OnTextChanged = (args) =>
				{
					args.IsValid = args.Value.Length > 3
					&& !args.Value.Contains(" ")
					&& !args.Value.Contains(":")
					&& !args.Value.Contains("/")
					&& !TenantNamePicker.Items.Contains(args.Value, StringComparer.CurrentCultureIgnoreCase);
				},
				OnAction = (result) =>
				{
					if (result.Ok)
					{
						Logger.WriteLine("Dialog Result: " + result.Value);
						if (!TenantJSON.Contains(result.Value))
						{
							TenantJSON.Add(result.Value);
							Settings.StoredTenants = TenantJSON.ToString();
						}
						TenantNamePicker.Items.Add(result.Value);
						TenantNamePicker.SelectedIndex = TenantNamePicker.Items.Count - 1;
					}
				}
			};
			UserDialogs.Instance.Prompt(promptConfig);
        }

        string removeSchema(string url)
        {
			if(url.Contains("//"))
			{ 
				url = url.Substring(url.IndexOf("//", StringComparison.Ordinal) + 2);				
			}
			return url;
        }
    }
}
