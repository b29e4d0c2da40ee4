/*
 * Shows the people tied to a complaint as a stack of cards. Setting Complaint clears the four held
 * people and starts a load that fetches the customer, distributor, service engineer and RSE one
 * after another, each only when the complaint carries that id. Each successful response becomes a
 * Person that is also added to PersonCache. After all four loads finish, the layout is cleared,
 * dialling codes are prefixed, cards are added in a fixed order, and the callback receives the
 * person matching the complaint's assigned role.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using DorbeLia.Api;

using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.ViewModel;
using Dorbelia.Utils;
using Dorbelia.Translations;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorbelia.Utils.Extensions;

namespace Dorbelia.DetailPanel
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PeoplesPanel : ContentView
	{
		Complaint _complaint;

		/// <summary>
		/// Each is set by its Load method and stays null when the complaint lacks that id or the
		/// request does not succeed.
		/// </summary>
		Person Customer;
		Person Distributor;
		Person SE;
		Person RSE;

		/// <summary>
		/// Invoked once per load with the person whose role matches Complaint.AssignedToRole. It is
		/// not invoked when no role matches or that person was not loaded.
		/// </summary>
		public EventHandler<Person> LoadCompletedCallback;

		public Complaint Complaint
		{
			get
			{
				return _complaint;
			}
			set
			{
				_complaint = value;
				// Reset runs before the load so a person from the previous complaint is not
				// carried over when the new complaint lacks that id.
				Reset();
				// The returned Task is not awaited, so the setter returns before the cards appear.
				LoadPeoplesList(); 
			}
		}


		void Reset() {
			Customer = null;
			Distributor = null;
			SE = null;
			RSE = null;

		}

		public PeoplesPanel()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Prefixes each loaded number with its dialling code, e.g. code 44 and "7700 900123" give
		/// "(+44) 7700 900123". The Contains check keeps a number that already holds that prefix
		/// from getting it twice. A null MobileNumber is left as it is.
		/// </summary>
		void CountryCodeAdding()
		{
			string countryCode;
			if (Customer != null)
			{
				countryCode = "(+" + CountryUtil.GetCountryCode(Customer.CountryName) + ") ";
				if (Customer.MobileNumber != null && !Customer.MobileNumber.Contains(countryCode))
					Customer.MobileNumber = countryCode + Customer.MobileNumber;
			}
			if (SE != null)
			{
				countryCode = "(+" + CountryUtil.GetCountryCode(SE.CountryName) + ") ";
				if (SE.MobileNumber != null && !SE.MobileNumber.Contains(countryCode))
					SE.MobileNumber = countryCode + SE.MobileNumber;
			}
			if (RSE != null)
			{
				countryCode = "(+" + CountryUtil.GetCountryCode(RSE.CountryName) + ") ";
				if (RSE.MobileNumber != null && !RSE.MobileNumber.Contains(countryCode))
					RSE.MobileNumber = countryCode + RSE.MobileNumber;
			}
			if (Distributor != null)
			{
				countryCode = "(+" + CountryUtil.GetCountryCode(Distributor.CountryName) + ") ";
				if (Distributor.MobileNumber != null && !Distributor.MobileNumber.Contains(countryCode))
					Distributor.MobileNumber = countryCode + Distributor.MobileNumber;
			}
		}

		async Task LoadPeoplesList()
		{
			var CurrentUser = SessionManager.CurrentUser;

			await FetchUsers();
		}

		private async Task FetchUsers()
		{
			await LoadCustomer();
			await LoadDistributor();
			await LoadSE();
			await LoadRSE();
			// Clearing happens only after every fetch has finished, so the old cards stay visible
			// while the requests are in progress.
			ClearAll();
			
			// Must run before AddCard so the cards show the prefixed numbers.
			CountryCodeAdding();

			AddCard(Customer);
			AddCard(Distributor);
			AddCard(SE);


			// A customer sees the RSE card only when the complaint can be escalated, or when it is
			// already escalated and in Assigned or WronglyAssigned status. Any other role sees the
			// card whenever an RSE was loaded.
			if (SessionManager.CurrentUser.Role.Equals(Role.Customer))
			{
				if (Complaint.CanEscalate())
					AddCard(RSE);
				else if (Complaint.Escalated == true && (ComplaintStatus.Assigned.Equals(Complaint.CurrentStatus) || ComplaintStatus.WronglyAssigned.Equals(Complaint.CurrentStatus)))
					AddCard(RSE);
			}
			else
				AddCard(RSE);


			NotifyPeopleLoaded();
		}

		void NotifyPeopleLoaded()
		{
			Person person = null;
			// Roles are matched against fixed English strings, while the card labels come from
			// AppStrings.
			if (Complaint.AssignedToRole == "Customer")
				person = Customer;
			else if (Complaint.AssignedToRole == "Service Engineer")
				person = SE;
			else if (Complaint.AssignedToRole == "Regional Service Engineer")
				person = RSE;
			else if (Complaint.AssignedToRole == "Distributor")
				person = Distributor;

			if (person != null)
				LoadCompletedCallback?.Invoke(this, person);
		}

		private async Task LoadCustomer()
		{
			// With no customer id the method returns at once, leaving Customer null, so no card or
			// callback person results.
			if (Complaint.CustomerIdId == null)
				return;

			var response = await DorbeLia.Api.CustomerAPI.GetCustomerByID(Complaint.CustomerIdId.Value);
			if (response.IsSuccess && response.Data != null)
			{
				var c = response.Data as DorbeLia.Api.Customer;
				Customer = new Person()
				{
					ID = c.Id.ToString(),
					Name = c.First_Name,
					MobileNumber = c.MobileNumber,
					ImageUrl = c.ProfilePicture ?? "avatar_customer.png",
					Role = Translations.AppStrings.Customer,
					CountryName = c.CountryName
				};
				// PersonCache is filled only on success, so a failed request adds nothing.
				PersonCache.Add(Customer);

			}
		}

		private async Task LoadDistributor()
		{
			if (Complaint.DistributorIDId == null)
				return;

			var response = await DorbeLia.Api.DistributorAPI.GetDistributorByID(Complaint.DistributorIDId.Value);
			if (response.IsSuccess && response.Data != null)
			{
				var distributor = response.Data as Dorbelia.Model.Distributor;
				Distributor = new Person()
				{
					ID = distributor.Id.ToString(),
					Name = distributor.DisplayName,
					MobileNumber = distributor.ContactNumber,
					ImageUrl = distributor.ProfilePicture ?? "avatar_asp.png",
					Role = Translations.AppStrings.ServicePartner,
					CountryName = distributor.CountryName
				};
				PersonCache.Add(Distributor);
			}
		}

		private async Task LoadSE()
		{
			if (Complaint.ServiceEngineerIdId == null)
				return;

			var response = await DorbeLia.Api.EngineerAPI.GetByID(Complaint.ServiceEngineerIdId.Value);
			if (response.IsSuccess && response.Data != null)
			{
				var se = response.Data as DorbeLia.Api.ServiceEngineer;
				SE = new Person()
				{
					ID = se.Id.ToString(),
					Name = se.First_Name + " " + se.LastName,
					MobileNumber = se.MobileNumber,
					ImageUrl = se.ProfilePicture ?? "avatar_se.png",
					Role = Translations.AppStrings.ServiceEngineer,
					CountryName = se.CountryName

				};
				PersonCache.Add(SE);
			}
		}

		private async Task LoadRSE()
		{
			if (Complaint.RSEIDId == null)
				return;

			var response = await Dorbelia.Api.RSEAPI.GetByID(Complaint.RSEIDId.Value);
			if (response.IsSuccess && response.Data != null)
			{
				var rse = response.Data as Dorbelia.Model.RSE;
				RSE = new Person()
				{
					ID = rse.Id.ToString(),
					Name = rse.RSEName,
					MobileNumber = rse.MobileNumber,
					ImageUrl = rse.ProfilePicture ?? "avatar_asp.png",
					Role = Translations.AppStrings.Role_Dorbelia_Engineer,
					CountryName = rse.CountryName
				};
				PersonCache.Add(RSE);
			}
		}

		void AddCard(Person person)
		{
			// A null person means that role was not loaded, so it simply gets no card.
			if (person == null)
				return;
			PersonCard card = new PersonCard();
			card.Person = person;
			// Cards stack in the order AddCard is called: customer, distributor, SE, then RSE.
			RootLayout.Children.Add(card);
		}

		void ClearAll()
		{
			RootLayout.Children.Clear();
		}
	}
}
