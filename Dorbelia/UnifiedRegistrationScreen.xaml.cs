/*
 * Runs a two-mode sign-up page where a two-item picker switches between a customer form and a
 * partner form. With the page as its own binding context, the property setters feed each edit into
 * EnableRequestService or EnableNextButton, which enable the customer submit button or the partner
 * Next button. Focus-loss handlers show hints and run remote checks on the mobile number and
 * email. Mobile results are cached in a dictionary that the unfocus handler and RegisterCustomer
 * both read. Both submit paths first refresh the SharePoint cookie and stop with an alert if it is
 * empty, then post or push the next page.
 */
using Acr.UserDialogs;
using Dorbelia.Api;
using DorbeLia.Api;
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Plugin.Connectivity;
using SharePointREST.Client;
using SharePointREST.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia {
	public partial class UnifiedRegistrationScreen : ContentPage {
		/// <summary>
		/// Mobile verification results keyed by number plus picker index, e.g. "5551234" at index 0
		/// is stored as "55512340". Only non-ServerError results are stored, so a failed lookup is
		/// retried on the next check.
		/// </summary>
		private Dictionary<string, VerificationStatus> ValidatedMobileNumbers;
		/// <summary>
		/// Shared by RegisterCustomer and OnClickNext for their indeterminate, black-masked
		/// progress dialog.
		/// </summary>
		private ProgressDialogConfig config;
		private string _mobileNumber;
		private string _distributorID;
		private string _distributorName;
		private string _retypePassword;
		private string _password;
		private string _email;
		private string _customerName;
		private string _customerLastName;

		public UnifiedRegistrationScreen() {
			InitializeComponent();
			if (UIUtils.IsTablet) {
				ContentView.WidthRequest = Dimen.TabletContentWidth;
				ContentView.HorizontalOptions = LayoutOptions.Center;
			}

			// Binding to the page itself lets the property setters below see each edit and re-run
			// the button checks.
			this.BindingContext = this;
			// The dictionary is created after the listeners are attached. That works only because
			// those handlers fire on later focus events, never during construction.
			InitializePicker();
			AddMobileNumberListener();
			AddPasswordListener();
			AddCustomerNameListener();
			AddDistriubutorNameListener();
			ValidatedMobileNumbers = new Dictionary<string, VerificationStatus>();
			config = new ProgressDialogConfig {
				Title = AppStrings.Loading,
				IsDeterministic = false,
				MaskType = MaskType.Black
			};
			// Pressing return on the mobile field jumps into the customer fields at index 0 and
			// into the distributor ID entry otherwise.
			MobileNumberField.Completed += (s, e) => {
				
				if(RegPicker.SelectedIndex==0)
				{
					CustomerNameField.Focus();
				}
				else
				{
					DistributorIDEntry.Focus();
				}
				
			};
			// Return on each customer field moves focus on in form order, ending on the submit
			// button.
			CustomerNameField.Completed += (s, e) => {
				CustomerLastNameField.Focus();
			};
			CustomerLastNameField.Completed += (s, e) => {
				EmailField.Focus();
			};
			EmailField.Completed += (s, e) => {
				PasswordEntry.Focus();
			};
			PasswordEntry.Completed += (s, e) => {
				RetypePasswordEntry.Focus();
			};
			RetypePasswordEntry.Completed += (s, e) => {
				CompleteProfileBtn.Focus();
			};
			DistributorIDEntry.Completed += (s, e) => {
				DistributorNameEntry.Focus();
			};
			DistributorNameEntry.Completed += (s, e) => {
				NextBtn.Focus();
			};
		}

		/// <summary>
		/// Internal country name derived from the picker's display name; ValidateMobile and the
		/// built Customer and Distributor both use it.
		/// </summary>
		public string CountryName { get; set; }

		public string MobileNumber {
			get { return _mobileNumber; }

			// A changed number makes any shown verification message stale, so it is hidden. Both
			// buttons are re-checked because mobile validity gates each of them.
			set {
				_mobileNumber = value;
				VerificationText.IsVisible = false;
				EnableNextButton();
				EnableRequestService();
			}
		}

		public string Email {
			get { return _email; }

			set {
				_email = value;
				EnableRequestService();
			}
		}

		public string CustomerName {
			get { return _customerName; }

			set {
				_customerName = value;
				EnableRequestService();
			}
		}

		public string CustomerLastName {
			get { return _customerLastName; }

			set {
				_customerLastName = value;
				EnableRequestService();
			}
		}

		public string DistributorID {
			get { return _distributorID; }

			set {
				_distributorID = value;
				EnableNextButton();
			}
		}

		public string DistributorName {
			get { return _distributorName; }

			set {
				_distributorName = value;
				// Hides the empty-name hint as soon as the user types.
				DistributorNameHint.IsVisible = false;
				EnableNextButton();
			}
		}

		public string RetypePassword {
			get { return _retypePassword; }

			set {
				_retypePassword = value;
				RepeatPasswordHint.IsVisible = false;
				EnableRequestService();
			}
		}

		public string Password {
			get { return _password; }

			set {
				_password = value;
				PasswordHint.IsVisible = false;
				EnableRequestService();
			}
		}
		/// <summary>
		/// Each handler clears its error first and shows it again only if the field is still empty,
		/// so a corrected name loses its error on the next blur.
		/// </summary>
		private void AddCustomerNameListener() {
			CustomerNameField.Unfocused += (object sender, FocusEventArgs e) => {
				NameVerificationText.IsVisible = false;
				if (!e.IsFocused) {
					if (string.IsNullOrEmpty(CustomerName)) {
						NameVerificationText.IsVisible = true;
					}
				}
			};
			CustomerLastNameField.Unfocused += (object sender, FocusEventArgs e) => {
				LastNameVerificationText.IsVisible = false;
				if (!e.IsFocused) {
					if (string.IsNullOrEmpty(CustomerLastName)) {
						LastNameVerificationText.IsVisible = true;
					}
				}
			};
		}
		private void AddPasswordListener() {
			PasswordEntry.Unfocused += (object sender, FocusEventArgs e) => {
				if (!e.IsFocused) {
					// A null Password makes the lifted comparison false, so a never-typed field
					// shows no length hint.
					if (Password?.Length < Constants.PASSWORD_MIN) {
						PasswordHint.IsVisible = true;
					}
				}
			};
			RetypePasswordEntry.Unfocused += (object sender, FocusEventArgs e) => {
				if (!e.IsFocused) {
					// The mismatch hint needs both fields non-empty, so leaving the retype field
					// blank is not flagged.
					if (Password?.Length > 0) {
						if (RetypePassword?.Length > 0 && !RetypePassword.Equals(Password)) {
							RepeatPasswordHint.IsVisible = true;
						}
					}
				}
			};
		}

		private void AddDistriubutorNameListener() {
			DistributorNameEntry.Unfocused += (object sender, FocusEventArgs e) => {
				if (!e.IsFocused) {
					if (string.IsNullOrEmpty(DistributorName)) {
						DistributorNameHint.Text = AppStrings.Distributor_Name_Empty_Error;
						DistributorNameHint.IsVisible = true;
					}
				}
			};
		}

		private void EnableRequestService() {
			bool isEnable = RetypePassword?.Length >= Constants.PASSWORD_MIN && Password?.Length >= Constants.PASSWORD_MIN
				&& RetypePassword.Equals(Password) && CountryUtil.ValidateMobile(CountryName, MobileNumber)
				&& (Email == null ||Email.Equals("") ||CommonUtils.IsEmailAddress(Email.Trim()))
				&& CustomerName?.Length > 0
				&& CustomerLastName?.Length > 0;
			// The button is touched only when its state flips: a white border when enabled, the
			// editor background when disabled.
			if (CompleteProfileBtn.IsEnabled != isEnable) {
				var color = isEnable ? Color.White : XColor.EditorBackground;
				CompleteProfileBtn.BorderColor = color;
				CompleteProfileBtn.IsEnabled = isEnable;
			}
		}

		private void EnableNextButton() {
			// Partner mode needs a valid number for the chosen country plus non-empty distributor
			// ID and name.
			bool isEnabled = CountryUtil.ValidateMobile(CountryName, MobileNumber)
				&& DistributorID?.Length > 0
				&& DistributorName?.Length > 0;
			if (NextBtn.IsEnabled != isEnabled) {
				NextBtn.IsEnabled = isEnabled;
			}
		}

		private void AddMobileNumberListener() {
			MobileNumberField.Unfocused += async (object sender, FocusEventArgs e) => {
				// An empty number is reported at once without a remote call. Otherwise
				// VerifyMobileNumber decides the message.
				if (MobileNumber == null || MobileNumber.Equals("")) {
					VerificationText.IsVisible = true;
					VerificationText.TextColor = XColor.ErrorColor;
					VerificationText.Text = AppStrings.Mobile_empty;
				} else {
					if (!e.IsFocused) {
						await VerifyMobileNumber();
					}
				}
			};
			EmailField.Unfocused += async (object s, FocusEventArgs e) => {
				// An empty email only clears the message, since the field is optional.
				if (Email == null || Email.Equals("")) {
					EmailVerificationText.IsVisible = false;
				} else {
					if (!e.IsFocused) {
						await VerifyEmail();
					}
				}
			};
		}

		/// <summary>
		/// Shows "checking" first. A malformed address becomes InvalidContent without a network
		/// call; otherwise the remote availability result replaces the interim text.
		/// </summary>
		private async Task<VerificationStatus> VerifyEmail() {
			ShowHideEmailVerification(VerificationStatus.Checking);
			VerificationStatus status = VerificationStatus.Checking;
			if (!CommonUtils.IsEmailAddress(Email.Trim())) {
				status = VerificationStatus.InvalidContent;
			} else {
				status = await AvailabilityChecker.IsEmailAvailable(Email.Trim());
			}
			ShowHideEmailVerification(status);
			return status;
		}

		private async Task<VerificationStatus> VerifyMobileNumber() {
			VerificationText.IsVisible = false;
			// An invalid number gets different wording depending on whether any country is
			// selected.
			if (!CountryUtil.ValidateMobile(CountryName, MobileNumber)) {
				if (countryPicker.SelectedIndex == -1) {
					VerificationText.IsVisible = true;
					VerificationText.TextColor = XColor.ErrorColor;
					VerificationText.Text = "Please Select counrty";
					return VerificationStatus.Verified;
				} else {
					VerificationText.IsVisible = true;
					VerificationText.TextColor = XColor.ErrorColor;
					VerificationText.Text = AppStrings.Error_Mobile_number;
				}
				return VerificationStatus.NotVerified;

			}
			// Partner mode gets no remote lookup here and leaves the message unchanged.
			if(RegPicker.SelectedIndex != 0)
			{
				return VerificationStatus.NotVerified;
			}
			// The number is captured before the awaits so the result is cached and displayed
			// against the number that was actually checked.
			string userMobileNumber = MobileNumber;

			VerificationStatus status = VerificationStatus.NotVerified;
			if (ValidatedMobileNumbers.ContainsKey(userMobileNumber + RegPicker.SelectedIndex.ToString())) {
				status = ValidatedMobileNumbers[userMobileNumber + RegPicker.SelectedIndex.ToString()];
			} else {
				// Being offline or having no cookie both report ServerError, which is never
				// cached, so the next blur retries.
				if (!CrossConnectivity.Current.IsConnected) {
					status = VerificationStatus.ServerError;
				} else {
					await SharePointClient.InitializeCookie();
					if (string.IsNullOrEmpty(Settings.FedAuthCookie)) {
						status = VerificationStatus.ServerError;
							global::Utils.Logger.WriteLine("Internal error, code: 11");
					} else {
						status = await CustomerAPI.VerifyCustomer(userMobileNumber);
						if (status != VerificationStatus.ServerError) {
							if (!ValidatedMobileNumbers.ContainsKey(userMobileNumber+ RegPicker.SelectedIndex.ToString())) {
								ValidatedMobileNumbers.Add(userMobileNumber + RegPicker.SelectedIndex.ToString(), status);
							}
						}
					}
				}
			}
			// If the user edited the number during the awaits, the stale result is returned but
			// not shown.
			if (userMobileNumber.Equals(MobileNumber)) {
				showHideVerificationText(status);
			}
			return status;
		}

		private void showHideVerificationText(VerificationStatus status) {
			// Verified means the number is free; NotVerified shows the already-registered text.
			// Any other status hides the message.
			if (status == VerificationStatus.Verified) {
				VerificationText.IsVisible = true;
				VerificationText.TextColor = XColor.SuccessColor;
				VerificationText.Text = AppStrings.NumberVerified;
			} else if (status == VerificationStatus.NotVerified) {
				VerificationText.IsVisible = true;
				VerificationText.TextColor = XColor.ErrorColor;
				VerificationText.Text = AppStrings.NumberRegistered;
			} else if (status == VerificationStatus.ServerError) {
				VerificationText.IsVisible = true;
				VerificationText.TextColor = Color.White;
				VerificationText.Text = AppStrings.Server_Error;
			} else {
				VerificationText.IsVisible = false;
			}
		}

		private void ShowHideEmailVerification(VerificationStatus status) {
			// Covers the interim Checking state as well as the final results, so VerifyEmail can
			// call it before and after the lookup.
			switch (status) {
				case VerificationStatus.Verified: {
					EmailVerificationText.IsVisible = true;
					EmailVerificationText.TextColor = XColor.SuccessColor;
					EmailVerificationText.Text = AppStrings.EmailID_Available;
				}
				break;

				case VerificationStatus.NotVerified: {
					EmailVerificationText.IsVisible = true;
					EmailVerificationText.TextColor = XColor.ErrorColor;
					EmailVerificationText.Text = AppStrings.EmailID_NotAvailable;
				}
				break;

				case VerificationStatus.ServerError: {
					EmailVerificationText.IsVisible = true;
					EmailVerificationText.TextColor = Color.White;
					EmailVerificationText.Text = AppStrings.Server_Error;
				}
				break;

				case VerificationStatus.InvalidContent: {
					EmailVerificationText.IsVisible = true;
					EmailVerificationText.TextColor = XColor.ErrorColor;
					EmailVerificationText.Text = AppStrings.Error_email;
				}
				break;

				case VerificationStatus.Checking: {
					EmailVerificationText.IsVisible = true;
					EmailVerificationText.TextColor = Color.White;
					EmailVerificationText.Text = AppStrings.Checking_Email;
				}
				break;

				default: {
					EmailVerificationText.IsVisible = false;
				}
				break;
			}
		}

		private void InitializePicker() {
			// Index 0 is the customer form and index 1 the partner form. Other methods branch on
			// these positions.
			RegPicker.Items.Add(AppStrings.Customer);
			RegPicker.Items.Add(AppStrings.Partner);
			// The selection is set before the change handler is attached, so the handler does not
			// run for this initial choice.
			RegPicker.SelectedIndex = 0;

			// Hides and clears every mode-specific field and hint, then reveals only the chosen
			// mode's set. Leftover input from one mode therefore never carries into the other.
			RegPicker.SelectedIndexChanged += (object sender, EventArgs e) => {
				int selectedIndex = RegPicker.SelectedIndex;
				DistributorIDEntry.IsVisible = false;
				DistributorNameEntry.IsVisible = false;
				PasswordEntry.IsVisible = false;
				RetypePasswordEntry.IsVisible = false;
				DistributorIDEntry.Text = "";
				DistributorNameEntry.Text = "";
				PasswordEntry.Text = "";
				DistributorIDEntry.Text = "";
				MobileNumberField.Text = "";
				EmailField.Text = "";
				VerificationText.IsVisible = false;
				CompleteProfileBtn.IsVisible = false;
				NextBtn.IsVisible = false;
				PasswordHint.IsVisible = false;
				RepeatPasswordHint.IsVisible = false;
				EmailField.IsVisible = false;
				EmailVerificationText.IsVisible = false;
				CustomerNameField.IsVisible = false;
				NameVerificationText.IsVisible =false;
				CustomerLastNameField.IsVisible = false;
				LastNameVerificationText.IsVisible = false;
				switch (selectedIndex) {
					case 0:
						PasswordEntry.IsVisible = true;
						CustomerNameField.IsVisible = true;
						RetypePasswordEntry.IsVisible = true;
						CompleteProfileBtn.IsVisible = true;
						EmailField.IsVisible = true;
						CustomerLastNameField.IsVisible = true;
						break;

					case 1:
						DistributorIDEntry.IsVisible = true;
						DistributorIDEntry.Placeholder = AppStrings.Distributor_id;
						DistributorNameEntry.IsVisible = true;
						DistributorNameEntry.Placeholder = AppStrings.Distributor_Name;
						NextBtn.IsVisible = true;
						break;
				}
			};
			// The first country is preselected and CountryName is derived from it, so validation
			// has a country from the start.
			CountryUtil.FillPicker(countryPicker);
			countryPicker.SelectedIndex = 0;
			CountryName = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem?.ToString());
		}

		private async void OnClickService(object sender, EventArgs e) {
			// Without a country, only the country prompt is shown and nothing is submitted.
			if (countryPicker.SelectedIndex < 0) {
				countryLabel.IsVisible = true;
				return;
			}
			await RegisterCustomer(true);
		}

		private void OnChangeCountryPicker(object sender, EventArgs e) {
			// SelectedItem may be null when nothing is chosen, hence the null-conditional.
			CountryName = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem?.ToString());
			if (countryPicker.SelectedIndex >= 0) {
				VerificationText.IsVisible = false;
				VerificationText.Text = "";
				countryLabel.IsVisible = false;
			}
			// The number is cleared because its validity depends on the country just changed.
			MobileNumberField.Focus();
			MobileNumberField.Text = "";
		}

		private async void OnCompleteRegistration(object sender, EventArgs e) {
			if (countryPicker.SelectedIndex < 0) {
				countryLabel.IsVisible = true;
				return;
			}
			// Passing false builds the customer and hands it to the next page instead of posting
			// it.
			await RegisterCustomer(false);
		}

		private async Task RegisterCustomer(bool isServiceRequest) {
			// The progress dialog is disposed on each exit path, either directly or through
			// ShowErrorAlert.
			var dialog = UserDialogs.Instance.Progress(config);
			await SharePointClient.InitializeCookie();
			if (string.IsNullOrEmpty(Settings.FedAuthCookie)) {
				await ShowErrorAlert(AppStrings.Server_Error, dialog);
				return;
			}
			bool shouldContinue = false;
			// The mobile check always runs; the email check runs only when an email was entered.
			// Both must end Verified to continue.
			VerificationStatus mobileNumberStatus = await VerifyMobileNumber();
			if(Email == null || Email.Equals("")) {
				shouldContinue = mobileNumberStatus == VerificationStatus.Verified;
			} else {
				shouldContinue = await VerifyEmail() == VerificationStatus.Verified && mobileNumberStatus == VerificationStatus.Verified;
			}
			if (!shouldContinue) {
				// Shows the mobile status again, since VerifyMobileNumber may have skipped it when
				// the number changed mid-check.
				showHideVerificationText(mobileNumberStatus);
				dialog.Dispose();
				return;
			}
			Customer customer = new Customer();
			customer.CountryName = CountryName;
			customer.MobileNumber = MobileNumber;
			// The password is passed through PasswordUtils before it is put on the model.
			customer.Password = PasswordUtils.getEncryptedPassword(Password);
			customer.Email = Email == null ? "" : Email.Trim().ToLower();
			customer.First_Name = CustomerName;
			customer.LastName = CustomerLastName;
			customer.CountryName = CountryUtil.GetNameByDisplayName(countryPicker.SelectedItem.ToString());
			customer.Is_Active = true;
			// The service path posts the customer, stores the returned profile and replaces
			// MainPage. On failure it shows a server-error alert instead.
			if (isServiceRequest) {
				WebResponse response = await CustomerAPI.PostCustomer(customer);
				if (response.IsSuccess) {
					customer = response.Data as Customer;
					SessionManager.StoreProfile(customer);
					dialog.Dispose();
					Application.Current.MainPage = new LandingPage();
				} else {
					dialog.Dispose();
					await UIUtils.ShowAlert(AppStrings.Alert, AppStrings.Server_Error, null);
				}
			} else {
				dialog.Dispose();
				await Navigation.PushAsync(new CustomerRegistrationPage(customer));
			}
		}

		private async void OnClickNext(object sender, EventArgs args) {
			var dialog = UserDialogs.Instance.Progress(config);
			await SharePointClient.InitializeCookie();
			if (string.IsNullOrEmpty(Settings.FedAuthCookie)) {
				await ShowErrorAlert(AppStrings.Server_Error, dialog);
				return;
			}
			// First checks the mobile number and distributor ID remotely. Only Verified goes on to
			// the SAP check; ServerError and any other status end in an alert.
			VerificationStatus status = await DistributorAPI.VerifyDistributor(MobileNumber, DistributorID);
			switch (status) {
				case VerificationStatus.ServerError: {
					await ShowErrorAlert(AppStrings.Server_Error, dialog);
				}
			break;

				case VerificationStatus.Verified: {
					WebResponse response = await DistributorAPI.VerifyDistributorSAP(DistributorID, MobileNumber, CountryName);
					// On SAP success, the form supplies the ID, name, country and mobile, and SAP
					// supplies the rest. Missing roles default to "Distributor" and a missing ISSE
					// flag defaults to false.
					if (response.VerificationStatus == VerificationStatus.Verified) {
						dialog.Dispose();
						DistributorSAP distributor = response.Data as DistributorSAP;
						Distributor oDistributor = new Distributor {
							SAPID = DistributorID,
							DistributorName = DistributorName,
							PartnerRoles = distributor.PartnerRoles ?? "Distributor",
							RSEIDId = distributor.RSEIDId,
							ISSE = distributor.ISSE ?? false,
							Expertise = distributor.Expertise,
							CountryName = CountryName,
							MobileNumber = MobileNumber,
							ContactNumber = distributor.ContactNumber,
							ContactPersonFirstName = distributor.ContactPersonFirstName,
							ContactPersonLastName = distributor.ContactPersonLastName,
							AddressLine1 = distributor.AddressLine1,
							AddressLine2 = distributor.AddressLine2,
							City = distributor.City,
							State = distributor.State,
							Pincode = distributor.Pincode,
							Email = distributor.Email,
							ReportingToId = distributor.ReportingToId
						};
						await Navigation.PushAsync(new DistributorRegistrationPage(oDistributor));
					} else {
						string message = AppStrings.SAP_Warning;
						// Every non-success SAP status maps to the SAP warning except ServerError,
						// which gets the server-error text.
						switch (response.VerificationStatus) {
							case VerificationStatus.ServerError:
								message = AppStrings.Server_Error;
								break;

							case VerificationStatus.NotVerified:
								message = AppStrings.SAP_Warning;
								break;

							case VerificationStatus.ContactDorbelia:
								message = AppStrings.SAP_Warning;
								break;
						}
						await ShowErrorAlert(message, dialog);
					}
					break;

				}
				default: {
					// Statuses reaching this case show the distributor-ID-exists message.
					string message = status == VerificationStatus.ServerError ? AppStrings.Server_Error : AppStrings.DistributorIDExists;
					await ShowErrorAlert(message, dialog);
				}
					break;
			}
		}

		private async Task ShowErrorAlert(string message, IProgressDialog dialog) {
			// Closes the progress dialog before the alert, puts focus back on the distributor ID
			// entry, and shows the alert without awaiting it.
			dialog.Dispose();
			DistributorIDEntry.Focus();
			UserDialogs.Instance.Alert(new AlertConfig {
				Title = AppStrings.Alert,
				Message = message,
				OkText = AppStrings.OK
			});
		}
	}
}
