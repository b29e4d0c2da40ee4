/*
 * Page for raising a service request, or for viewing an existing one read-only. Loading runs as a
 * chain of async void steps: the constructor starts PopulateMachineTypes, which in its usual
 * branches fills the machine picker, sets the cached region code and then starts the country
 * loader and the request-type loader. Picker indexes are mapped back to _machineTypes,
 * _requestTypes and DataCache.regionalCountries by position, so the order in which items are
 * filled matters. Address_Click checks the typed address and caches it in the shared
 * DataCache.Instance. OnClickSubmit validates the form before SubmitComplaint builds the Visit,
 * creates it and returns to the request list.
 */
using System;
using Xamarin.Forms;
using Acr.UserDialogs;
using Dorbelia.Services;
using System.Collections.Generic;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using Plugin.Geolocator;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;
using Dorbelia.Resources;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using Plugin.FilePicker;
using FFImageLoading.Forms;
using Dorbelia.DataModel;
using System.Threading;
using System.Security.Cryptography;
using PCLStorage;
using Plugin.Media;
using Plugin.Messaging;
using System.Net.Http;
using Plugin.Media.Abstractions;
using System.Linq;
using Plugin.Connectivity;
using System.Diagnostics;
using ExifLib;
using Dorbelia.CustomView;
using Dorbelia.DetailPanel;
using Dorbelia.Translations;
namespace Dorbelia.Pages
{
    public partial class CreateComplaintScreen : ContentPage
    {
        int isIndex = 0;
        /// <summary>
        /// Copied from DataCache.machineTypes. The machine picker shows their descriptions in this
        /// order, so a machine picker index is also an index into this sequence.
        /// </summary>
        IEnumerable<type_plant> _machineTypes;
        /// <summary>
        /// Copied from DataCache.requestTypes. RequestServicePicker.Items are added in this same
        /// order, so RequestServicePicker.SelectedIndex indexes this list in both the selection
        /// handler and SubmitComplaint.
        /// </summary>
        List<visitReasonEntityWrapper> _requestTypes;
        /// <summary>
        /// Preselected from the partner response when a complaint is shown; for a new request it
        /// stays null until SubmitComplaint reads it from the picker.
        /// </summary>
        private type_plant _selectedMachineType = null;
        region_complaintsPartnerRootobject partnerRespone;
        /// <summary>
        /// Retry budgets for the machine-type, request-type and country loaders. Each failed
        /// attempt spends one, and nothing resets them, so one page instance retries each loader at
        /// most five times.
        /// </summary>
        int machineTypeRetry = 5;
        int requestTypeRetry = 5;
        int countryRetry = 5;
        ALLANDFOO ccdMasterResponse;
        /// <summary>
        /// Its LanIDcode decides which picker positions the ZMF4 and ZMF5 service types map to in
        /// edit mode.
        /// </summary>
        LangID language = new LangID();
        /// <summary>
        /// Read once when the page is created; SelectRequestType maps this value to the default
        /// request-type index.
        /// </summary>
        string lang = (string)Acr.Settings.Settings.Local.GetProperty("langID");

   



        /// <summary>
        /// The loading dialog is shown before the mode-specific setup. In read-only mode it is
        /// hidden at the end of that setup; otherwise it stays up until a later loading step or an
        /// error alert hides it.
        /// </summary>
        public CreateComplaintScreen()
        {
            InitializeComponent();
            ASPMapImageButton.IsVisible = false;
            UserDialogs.Instance.ShowLoading(Constants.PleaseWait);
            infoBox.IsVisible = false;
            // New-request mode: the read-only pump panel is hidden, and the binding context
            // carries only the cached outlet name as VisDistributorName.
            if (IsReadOnlyMode == false)
            {

                NonEditablePumpDetailPanel.IsVisible = false;

                BindingContext = new ASPAccountAssignments

                {

                    VisDistributorName = DataCache.Instance.outletName

                };
            }
            else
            {
                // Read-only mode: the pickers and the address panel are hidden, submit is greyed
                // and disabled, and the description shows the complaint's task text without
                // allowing edits.
                Title = Constants.ComplaintDetailsTitle;
                DistributorNameLabel.IsVisible = false;
                MachineTypePicker.IsVisible = false;
                CountryPicker.IsVisible = false;
                ServiceNaturePicker.IsVisible = false;
                RequestServicePicker.IsVisible = false;
                ServiceRequestHint.Text = "Hi";
                AddressPanel.IsVisible = false;
                SubmitButton.Text = Constants.ComplaintClosedButtonText;
                SubmitButton.IsEnabled = false;
                SubmitButton.BackgroundColor = Color.Gray;
                DescriptionEntry.IsEnabled = false;
                DescriptionEntry.BackgroundColor = Color.Gray;
                List<task> tasks = DataCache.Instance.currentSelectedComplaint.tasks;
                // First throws InvalidOperationException when the selected complaint has no task
                // with taskType 6002, and the constructor then fails with it.
                task currentTask = (from p in tasks
                                    where p.taskType == 6002

                                    select p).First();
                DescriptionEntry.Text = currentTask.description;
                if (DataCache.Instance.currentSelectedComplaint.serviceNature == "0")
                {
                    ASPMapImageButton.IsVisible = false;
                }
                DescriptionEntry.IsEnabled = false;
                ServiceRequestHint.Text = "Bye";
                UserDialogs.Instance.HideLoading();
            }
            // Runs in both modes. As an async void call, it returns to the constructor at its
            // first await, so the page is built before any picker is filled.
            this.PopulateMachineTypes();
        }

        private void CloseInfoBox(object sender, EventArgs e)
        {
            infoBox.IsVisible = false;
        }

           /// <summary>
           /// Shows the info box when the selected request type's description equals the cached
           /// requestTypeMapping. The picker is filled through Items in the order of _requestTypes,
           /// so the selected index also indexes that list.
           /// </summary>
           private void RequestServicePicker_SelectedIndexChanged(object sender, EventArgs e)
            {
            // A SelectedIndex of -1, which means nothing is selected, makes this indexer throw
            // ArgumentOutOfRangeException.
            var locSelected = (String)RequestServicePicker.Items[RequestServicePicker.SelectedIndex];

            foreach (visitReasonEntityWrapper requestTypes in _requestTypes)
            {
                var visResTrans = _requestTypes[RequestServicePicker.SelectedIndex];
                if (visResTrans.visRes.description== DataCache.Instance.requestTypeMapping)
                {
                    infoBox.IsVisible = true;
                }
            }

        }
        /// <summary>
        /// Loads the product types and then chains into loading country and request type. Reaching
        /// the else branch means partnerRespone is null, so the cached regionCode is kept there.
        /// </summary>
        private async void PopulateMachineTypes()
        {
            try
            {
                // The body runs on a worker thread. UI updates in both branches are posted to the
                // main thread.
                await Task.Run(async () =>
                {
                    // Read-only mode: builds a request holding one visitServiceEntity, carrying
                    // the selected complaint's id and header identifiers, and fetches that visit's
                    // partner services.
                    if (IsReadOnlyMode == true)
                    {
                        region_complaintsPartnerRootobject complaint = new region_complaintsPartnerRootobject();

                        visitServiceEntity visit = new visitServiceEntity();
                        visit.id = DataCache.Instance.currentSelectedComplaint.id;
                        visit.headerInfo = new headerInfo();
                        visit.headerInfo.externalSource = DataCache.Instance.currentSelectedComplaint.headerInfo.externalSource;
                        visit.headerInfo.transactionID = DataCache.Instance.currentSelectedComplaint.headerInfo.transactionID;

                        List<visitServiceEntity> lvisitServiceEntity = new List<visitServiceEntity>();
                        lvisitServiceEntity.Add(visit);
                        complaint.visitServiceEntities = lvisitServiceEntity;
                        partnerRespone =
                                  await ServiceManager.GetPartnerServicesAsync(complaint);
                    }
                    if (partnerRespone != null)
                    {
                        _machineTypes = DataCache.Instance.machineTypes;

                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                // With a selected complaint, the preselected machine type is the
                                // one whose id equals number1 of the first returned entity. If
                                // none matches, _selectedMachineType is null, reading its
                                // description throws, and the catch below reports the error.
                                if (DataCache.Instance.currentSelectedComplaint != null)
                                {
                                    visitServiceEntity selVisit = partnerRespone.visitServiceEntities.First();
                                    var plant = (from p in _machineTypes
                                                 where p.id == selVisit.number1
                                                 select p)
                                                 .FirstOrDefault();
                                    _selectedMachineType = plant;
                                    MachineTypePicker.ItemsSource = _machineTypes.Select(
                                        tt =>
                                            tt.description).ToList();

                                    MachineTypePicker.SelectedItem = _selectedMachineType.description;
                                    // Must come before PopulateAndSelectCountry, which passes
                                    // regionCode to GetAspCountryDetails.
                                    DataCache.Instance.regionCode = partnerRespone.visitServiceEntities.First().usage;
                                    this.PopulateAndSelectCountry();
                                    this.PopulateRequestTypes();


                                }
                                else
                                {
                                    // A response with no selected complaint leaves the pickers
                                    // unfilled. Instead, the description becomes editable and
                                    // chkdistType sends the partner-function request for the
                                    // outlet.
                                    DescriptionEntry.IsEnabled = true;
                                    DescriptionEntry.BackgroundColor = Color.FromRgb(246, 246, 246);
                                    chkdistType();
                                }
                            }


                            catch (Exception ex)
                            {
                                // BeginInvokeOnMainThread only queues this delegate, so errors
                                // raised inside it never reach the outer catch or its retry. They
                                // are reported here, with message and stack trace, instead.
                                UserDialogs.Instance.HideLoading();
                                UserDialogs.Instance.Alert(Constants.UnableToMakeRequest + ex.Message + "inner " + ex.StackTrace);

                            }
                        });



                    }
                    else
                    {
                        _machineTypes = DataCache.Instance.machineTypes;
                        // The list is built here, so a missing cache still throws into the retry
                        // below.
                        var machineTypeNames = _machineTypes.Select(
                            tt =>
                                tt.description).ToList();

                        // Picker updates and the two follow-up loaders run on the main thread.
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                        MachineTypePicker.ItemsSource = machineTypeNames;
                        if (_selectedMachineType != null)
                            MachineTypePicker.SelectedItem = _selectedMachineType.description;

                        DataCache.Instance.regionCode = partnerRespone?.visitServiceEntities.First().usage ?? DataCache.Instance.regionCode;
                        this.PopulateAndSelectCountry();
                        this.PopulateRequestTypes();
                        });
                    }
                });
            }
            catch (Exception e)
            {
                // Retries up to five times, 500 ms apart, with the counter shared across calls.
                // When the retries run out, the loading dialog is hidden and the failure shown.
                if (machineTypeRetry > 0)
                {
                    await Task.Delay(500);
                    machineTypeRetry--;
                    // The retry is not awaited, so this call ends while the next attempt runs.
                    PopulateMachineTypes();
                }
                else
                {
                    UserDialogs.Instance.HideLoading();
                    UserDialogs.Instance.Alert(Constants.UnableToMakeRequest);
                }
            }
        }

        /// <summary>
        /// Builds the country picker. The outlet's own country comes first when it is not empty,
        /// followed by the ASP countries fetched for the cached region code. Copies of those
        /// countries are cached in DataCache.regionalCountries in picker order, so SubmitComplaint
        /// can map a picker index back to its item.
        /// </summary>
        private async void PopulateAndSelectCountry()
        {
            if(DataCache.Instance.outletCountry!= "")
            {
                CountryPicker.Items.Add(DataCache.Instance.outletCountry);
            }
            List<ALLANDFOO> regionalCountries = new List<ALLANDFOO>();
            var getAspCountryResponse = await ServiceManager.GetAspCountryDetails(DataCache.Instance.regionCode);
            if (getAspCountryResponse != null)
            {
                foreach (var item in getAspCountryResponse.ASPUserCountryList.value)
                {
                    CountryPicker.Items.Add(item.DomainValueText);
                    // Each fetched item is copied field by field into a new ALLANDFOO, so the
                    // cache holds its own objects rather than the response's.
                    ALLANDFOO aLLANDFOO = new ALLANDFOO();
                    aLLANDFOO.DomainValue = item.DomainValue;
                    aLLANDFOO.DomainValueText = item.DomainValueText;
                    aLLANDFOO.parentId = item.parentId;
					aLLANDFOO.Language = item.Language;
					regionalCountries.Add(aLLANDFOO);

				}

            }
            else
            {
                UserDialogs.Instance.Alert(Constants.UnableToMakeRequest);
            }
            // Runs even after a failed fetch, so the cache is then replaced by an empty list. The
            // default selection still follows.
            DataCache.Instance.regionalCountries = regionalCountries;
            SelectDefaultCountry();
        }
        /// <summary>
        /// Preselects the first picker item whose text contains the saved DefaultCountryName, and
        /// only when a countryId setting exists. The match is by substring, so with "India" saved,
        /// an earlier item that merely contains "India" would win over an exact one.
        /// </summary>
        private async void SelectDefaultCountry()
        {
            try
            {
                await Task.Run(async () =>
                {
                    
                        String country = Acr.Settings.Settings.Local.GetProperty("countryId", "");
                    String countryName = Acr.Settings.Settings.Local.GetProperty("DefaultCountryName", "");
                    if (country != "")
                    {
                        for (int i = 0; i < CountryPicker.Items.Count; i++)
                        {
                            if (CountryPicker.Items[i].Contains(countryName))
                            {
                                CountryPicker.SelectedIndex = i;
                                break;
                            }


                        }
                    }
                   
            });
            }
            catch (Exception e)
            {
                // When the retries run out, the error is dropped and no country is preselected.
                if (countryRetry > 0)
                {
                    await Task.Delay(500);
                    countryRetry--;
                    SelectDefaultCountry();
                }
            }
        }
        /// <summary>
        /// Fills the request-type picker from DataCache.requestTypes on the main thread and lets
        /// SelectRequestType choose a default. In edit mode it then hides the loading dialog and
        /// replaces that default based on the complaint's serviceType.
        /// </summary>
        private async void PopulateRequestTypes()
        {
            try
            {
                await Task.Run(async () =>
                {
                    // A cache that isn't filled yet gets a single 200 ms wait before it is read.
                    if (DataCache.Instance.requestTypes == null)
                        await Task.Delay(200);
                    this._requestTypes = DataCache.Instance.requestTypes;

                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach(var request in _requestTypes)
                        {
                            RequestServicePicker.Items.Add(request.visRes.description);
                        }
                         SelectRequestType();

            });

                    // The edit-mode delegate is queued after the one that fills the picker, so its
                    // index replaces the default chosen by SelectRequestType.
                    if (IsEditMode)
                    {
                        UserDialogs.Instance.HideLoading();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Fixed positions per service type. ZMF3 gives 0. ZMF4 gives 2 when
                            // LanIDcode is 1, otherwise 1. ZMF5 gives the opposite pair: 1 when
                            // LanIDcode is 1, otherwise 2. Any other code gives 3.
                            var serviceType = DataCache.Instance.currentSelectedComplaint.serviceType;
                            if(serviceType== "ZMF3")
                            {
                                RequestServicePicker.SelectedIndex = 0;
                            }
                            else if(serviceType== "ZMF4")
                            {
                                if (language.LanIDcode == 1)
                                {
                                    RequestServicePicker.SelectedIndex = 2;
                                }
                                else
                                {
                                    RequestServicePicker.SelectedIndex =1;
                                }

                            }
                            else if(serviceType =="ZMF5")
                            {
                                if (language.LanIDcode == 1)
                                {
                                    RequestServicePicker.SelectedIndex = 1;
                                }
                                else
                                {
                                    RequestServicePicker.SelectedIndex = 2;
                                }

                            }
                            else
                            {
                                RequestServicePicker.SelectedIndex = 3;
                            }
                            ServiceRequestHint.IsVisible = false;
                            ServiceRequestHint.Text = "";
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                if (requestTypeRetry > 0)
                {
                    await Task.Delay(500);
                    requestTypeRetry--;
                    PopulateRequestTypes();
                }
            }
        }
        private async void SelectRequestType()
        {
            // Default position by the lang setting: "1" gives 2, "2" gives 3, "3" gives 4, and any
            // other value, null included, gives 1.
            if (lang == "1")
            {
                RequestServicePicker.SelectedIndex = 2;
            }
            else if(lang =="2")
            {
                RequestServicePicker.SelectedIndex = 3;
            }
            else if (lang =="3")
            {
                RequestServicePicker.SelectedIndex = 4;
            }
            else
            {
                RequestServicePicker.SelectedIndex = 1;
            }
            ServiceRequestHint.IsVisible = false;
            ServiceRequestHint.Text = "";
            // The machine picker holds the descriptions of _machineTypes in order, so the selected
            // index finds the type. A new request has none chosen yet.
            if (_selectedMachineType != null)
            {
                MachineTypePicker.SelectedItem = _selectedMachineType.description;
                _selectedMachineType = _machineTypes.ElementAt(MachineTypePicker.SelectedIndex);
            }

        }
        /// <summary>
        /// Sends a partner-function calculation request for the saved outlet through SoapHandler,
        /// as a SOAP body built from a string template. When called from PopulateMachineTypes, it
        /// runs on the main thread.
        /// </summary>
        private void chkdistType()
        {
            // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with XML entities,
            // so the outlet id can be spliced into the three transactionId elements without
            // breaking the markup.
            string outletId = System.Security.SecurityElement.Escape(Acr.Settings.Settings.Local.GetProperty("outletId"));
            string xmlBody =
              "<CalculatePartnerFunctionsInputType " + Constants.DefaultNameSpaceString + @"xmlns:ns1='urn:com.sap.crm/document/zcrm_asp_custom'>                                                                                        
                                                                                 <VisitService>
                                                                                            <item>
                                                                                        <externalTransactionID></externalTransactionID> 
                                                                                        <number7>ParentCompositeKey</number7>
                                                                                        <name1></name1>
                                                                            <headerInfo>
                                                                                    <error>0</error>
                                                                                    <transactionId> " + outletId + @"</transactionId> 
                                                                                </headerInfo> 
                                                                                            </item>
                                                                                        </VisitService>
                                                                                       <PartnerFunctions>
                                                                                          <item>
                                                                                                <businessPartnerID /> 
                                                                                         <externalSource /> 
                                                                                         <functionText /> 
                                                                                         <inUseCompanyID /> 
                                                                                          <inUseIndividualID/> 
                                                                                          <orgUnitKey/> 
                                                                                          <partnerFunctionType/> 
                                                                                          <primary/> 
                                                                                           <transactionReferenceID /> 
                                                                            <headerInfo>
                                                                                    <error>0</error>
                                                                                    <transactionId> " + outletId + @"</transactionId> 
                                                                                </headerInfo> 
                                                                                       </item>
                                                                            </PartnerFunctions>
                                                                                      <Partners>
                                                                                          <item>
                                                                                            <businessPartnerID  /> 
                                                                                         <externalSource /> 
                                                                           
                                                                                          <inUseIndividualID/> 
                                                                              <receiver/> 
                                                                           
                                                                                           <transactionReferenceID /> 
                                                                            <headerInfo>
                                                                                    <error>0</error>
                                                                                    <transactionId> " + outletId + @"</transactionId> 
                                                                                </headerInfo> 
                                                                                 </item>
                                                                            </Partners>
                                                                              </CalculatePartnerFunctionsInputType>
                                ";

            string responseString=  SoapHandler.Instance.sendOCRequest("aspOrganisationalunitCheckForRegionsV1/CalculatePartnerFunctionsForOU", xmlBody);
            
        }



        /// <summary>
        /// Checks the typed address against the ASP locations for the selected country and the
        /// current language. It does nothing but alert until a request type is chosen.
        /// </summary>
        private async void Address_Click(object sender, EventArgs e)
        {
            if (this.RequestServicePicker.SelectedIndex < 0)
            {
                UserDialogs.Instance.Alert(Constants.SpecifyRequestType);
            }
            else
            {

                UserDialogs.Instance.ShowLoading(Constants.Loading);
                 var getaspLocation = await ServiceManager.GetAspLocation(CountryPicker.Items[CountryPicker.SelectedIndex], LangID.LanguageID);

                List<string> addArray = new List<string>();
                Thread.Sleep(500);
                UserDialogs.Instance.HideLoading();
                // Matching runs only for the first country item and a non-empty first address
                // line. In every other case the typed address is cached as it stands.
                if (getaspLocation.ASPLocationList.value != null && this.CountryPicker.SelectedIndex == 0 && !(string.IsNullOrEmpty(AddressEntry1.Text)))
                {
             
                    // Keeps each location whose text contains the typed state, by case-sensitive
                    // substring. Example: a state of "Kar" keeps "Karnataka" and any other
                    // location containing "Kar".
                    for (int i = 0; i < getaspLocation.ASPLocationList.value.Count; i++)
                        { 
                           Debug.WriteLine(getaspLocation.ASPLocationList.value[i].DomainValueText);
                        if (getaspLocation.ASPLocationList.value[i].DomainValueText != null)
                        {
                            if (getaspLocation.ASPLocationList.value[i].DomainValueText.Contains(StateEntry.Text))
                            {
                                addArray.Add(getaspLocation.ASPLocationList.value[i].DomainValueText);
                            }
                        }
                    }
                        // With no candidate, the lookup query is logged for the user's employee
                        // id. The user is then told the address was not found, and the entries are
                        // cleared.
                        if (getaspLocation.ASPLocationList.value.Count == 0 || addArray.Count == 0)
                        {
                            string newURL = "https://nominatim.openstreetmap.org/search?format=json&q='" + AddressEntry1?.Text + "," + AddressEntry2.Text + "," + CityEntry.Text + "," + StateEntry.Text + "," + CountryPicker.Items[CountryPicker.SelectedIndex]+ PinCodeEntry.Text + "'";
                            // Any logging failure, including an employee id setting that
                            // long.Parse rejects, is swallowed, so the alert below still shows.
                            try
                            {
                                var httpClient = long.Parse(Acr.Settings.Settings.Local.GetProperty("UserEmployeeId"));
                                var response = await ServiceManager.PostEcomplainLog(httpClient, PinCodeEntry.Text,newURL);
                                if (response.isSuccess == true)
                                {
                                    UserDialogs.Instance.Toast("Success");
                                }
                            }
                            catch (Exception)
                            {

                            }




                        UserDialogs.Instance.Alert(Constants.SorrySpecifiedAddress);
                            AddressEntry1.Text = "";
                            AddressEntry2.Text = "";
                            CityEntry.Text = "";
                            StateEntry.Text = "";
                        }
                        else
                        {
                            string addStringArray = "";
                                // Each candidate is appended after a blank line and wrapped in
                                // quotes. Example: matches A and B give "\n\n'A'\n\n'B'" in the
                                // question.
                                foreach (var address in addArray)
                                {
                                    if (addStringArray != null)
                                    {
                                       addStringArray =  addStringArray + "\n\n" +"'"+address+ "'" ;
                                    }     
                                else
                                    {
                                    addStringArray =  "\n\n" +"'" + address + "'" ;
                                }
                                }

                                // Only Yes caches the address and clears the entries; No leaves
                                // the text in place for editing.
                                bool isAlertConfirmed = await UserDialogs.Instance.ConfirmAsync(Constants.DidYouMean + addStringArray + "?", "", Constants.Yes, Constants.No);
                                if (isAlertConfirmed == true)
                                {
                                    // Each cached part ends with a space, and SubmitComplaint
                                    // joins outletStreet and outletCity directly. Example: "12
                                    // Main", "Road", "Pune" and "MH" give "12 Main Road " and
                                    // "Pune MH ", which join to "12 Main Road Pune MH ".
                                    DataCache.Instance.outletStreet = AddressEntry1?.Text + " " + AddressEntry2.Text + " ";
                                    DataCache.Instance.outletCity = CityEntry.Text + " " + StateEntry.Text + " ";
                                    AddressEntry1.Text = "";
                                    AddressEntry2.Text = "";
                                    CityEntry.Text = "";
                                    StateEntry.Text = "";
                                }
                        }
                    }
                    else
                    {
                        // Same caching as a confirmed suggestion, without the location check.
                        DataCache.Instance.outletStreet = AddressEntry1?.Text + " " + AddressEntry2.Text + " ";
                        DataCache.Instance.outletCity = CityEntry.Text + " " + StateEntry.Text + " ";
                        AddressEntry1.Text = "";
                        AddressEntry2.Text = "";
                        CityEntry.Text = "";
                        StateEntry.Text = "";
                    }

				UserDialogs.Instance.HideLoading();
                
            }

        }




        private async void OnClickEdit(object sender, System.EventArgs e)
        {
            ToggleEdit();
        }

        private void ToggleEdit()
        {
        }
        /// <summary>
        /// Runs the checks in a fixed order and alerts only the first that fails: machine type,
        /// text length, request type, country, contact name, then mobile number. Every failure
        /// re-enables the button. After a successful submit, SubmitComplaint re-enables it on the
        /// main thread.
        /// </summary>
        private async void OnClickSubmit(object sender, System.EventArgs e)
        {
            SubmitButton.IsEnabled = false;
            DescriptionEntry.Behaviors.Add(new EditorLengthValidatorBehavior { MaxLength = 2000 });
            if (this.MachineTypePicker.SelectedIndex < 0)
            {
                UserDialogs.Instance.Alert(Constants.SpecifyMachineType);
                SubmitButton.IsEnabled = true;
            }
            else if (this.TextLengthWatchers())
            {
                UserDialogs.Instance.Alert(Constants.LongText);
                SubmitButton.IsEnabled = true;
            }
            else if (this.RequestServicePicker.SelectedIndex < 0)
            {
                UserDialogs.Instance.Alert(Constants.SpecifyRequestType);
                SubmitButton.IsEnabled = true;
            }
            else if (this.CountryPicker.SelectedIndex < 0)
            {
                UserDialogs.Instance.Alert(Constants.SpecifyServiceType);
                SubmitButton.IsEnabled = true;
            }


            else if (String.IsNullOrWhiteSpace(ContactPersonNameEntry.Text))
            {
                UserDialogs.Instance.Alert(Constants.EnterContactPersonName);
                SubmitButton.IsEnabled = true;
            }
            else if (String.IsNullOrWhiteSpace(ContactPersonMobileEntry.Text))
            {
                UserDialogs.Instance.Alert(Constants.EnterMobileNumber);
                SubmitButton.IsEnabled = true;
            }
            else if(!string.IsNullOrEmpty(ContactPersonMobileEntry.Text))
            {
                // The length counts every character, spaces and symbols included. Example: "+91
                // 123" is 7 characters and passes, while "12345" fails.
                int mobNumCheck = ContactPersonMobileEntry.Text.Length;
                if (mobNumCheck <7)
                {
                    UserDialogs.Instance.Alert(Constants.LowDigitNumber);
                    SubmitButton.IsEnabled = true;
                }
                else
                {
                    await SubmitComplaint();
                }
            }
            else
            {
                await SubmitComplaint();
            }
          
        }

        /// <summary>
        /// True when either text reaches 2000 characters; null text counts as length 0.
        /// </summary>
        private bool TextLengthWatchers()
        {
            return (DescriptionEntry.Text?.Length ?? 0) > 1999 || (UsageCheckEntry.Text?.Length ?? 0) > 1999;
        }
        /// <summary>
        /// Builds a Visit from the form and the DataCache, then looks up the ASP account assignment
        /// for the chosen country. It creates the visit with a code picked by request type,
        /// forwards it to IntelliCare for internal distributors, and returns to the request list.
        /// It depends on the picker orders set up by the loaders.
        /// </summary>
        private async Task SubmitComplaint()
        {
            UserDialogs.Instance.ShowLoading(Constants.Submitting);
            Visit visit = new Visit();
            // The pickers are filled through Items. The outlet's own country, when known, is item 0
            // and stands for an empty DomainValue; the regional countries follow in the order of
            // the cached list.
            int outletOffset = DataCache.Instance.outletCountry != "" ? 1 : 0;
            // Example: with the outlet country known, index 0 gives a placeholder with an empty
            // DomainValue and index 3 gives regionalCountries element 2. Without it, index 3 gives
            // element 3.
            var countryItem = CountryPicker.SelectedIndex < outletOffset ? new ALLANDFOO { DomainValue = "" } : DataCache.Instance.regionalCountries.ElementAt(CountryPicker.SelectedIndex - outletOffset);
            bool isEditMode = this.IsEditMode;
            // Read back from the picker here, because a new request leaves _selectedMachineType
            // null until now.
            _selectedMachineType = _machineTypes.ElementAt(MachineTypePicker.SelectedIndex);
            // Edit mode keeps the complaint's id and visit state, with a null state defaulting to
            // "0". It leaves visit.country unset.
            if (isEditMode)
            {
                if(DataCache.Instance.currentSelectedComplaint.visState==null)
                {
                    visit.visitState = "0";
                }
                else
                {
                    visit.visitState = DataCache.Instance.currentSelectedComplaint.visState;
                }
                
                visit.id = DataCache.Instance.currentSelectedComplaint.id;
            }
            else
            {
                // An empty DomainValue means the outlet's own country is used; any other case uses
                // the selected item's DomainValue.
                if (DataCache.Instance.outletCountry != null && countryItem.DomainValue =="")
                {
                    visit.country = DataCache.Instance.outletCountry;
                }
                 else  if (DataCache.Instance.outletCountry == "" && countryItem.DomainValue == "")
                {
                    visit.country = DataCache.Instance.outletCountry;
                }
                else
                {
                    visit.country = countryItem.DomainValue;
                }
                visit.visitState = "0";
              
            }

            visit.machineType = _selectedMachineType.id;
            // The visit's serviceType is the partnerFunctionType of the request type at the
            // picker's position.
            var visResTrans = _requestTypes[RequestServicePicker.SelectedIndex];
            var visitReasonEntity = visResTrans.visRes;
            visit.serviceType = visitReasonEntity.partnerFunctionType;
            // The value "Y" sets serviceNature "1" and later enables the IntelliCare forward. Any
            // other value, null included, gives "00004".
            if (DataCache.Instance.isDistTypeInternal == "Y")
            {
                visit.serviceNature = "1";
            }
            else
            {
                visit.serviceNature = "00004";
            }

            visit.outletName = DataCache.Instance.outletName;
            visit.usage = DataCache.Instance.regionCode;
            visit.requestTitle = _selectedMachineType.description;

            Task<int> chkserv;
            ASPAccountAssignments getaspResponse;
            // Edit mode and the outlet-country placeholder look assignments up by outletCountry;
            // otherwise the chosen country's DomainValue is used. Only the first returned
            // assignment's DomainValue is passed on below.
            if (isEditMode == true)
            {
                getaspResponse = await ServiceManager.CheckForAspAccountAssignmentsave(DataCache.Instance.outletCountry);
            }
            else
            {
                if (countryItem.DomainValue == "")
                {
                    getaspResponse = await ServiceManager.CheckForAspAccountAssignmentsave(DataCache.Instance.outletCountry);
                }
                else
                {
                    getaspResponse = await ServiceManager.CheckForAspAccountAssignmentsave(countryItem.DomainValue);
                }
            }
            visResTrans = _requestTypes[RequestServicePicker.SelectedIndex];
            // A request type other than requestTypeMapping gets an extra code argument, whose
            // value depends on whether requestTypeMapping is "Service Requests". The matching type
            // is created without that argument.
            if (visResTrans.visRes.description != DataCache.Instance.requestTypeMapping)
            {
                if (DataCache.Instance.requestTypeMapping == "Service Requests")
                {
                    chkserv = complaintService.CreateVisitAsyncRC(visit, capture, contactName.Text, contactMobileNumber.Text, contactEmail?.Text, DataCache.Instance.outletStreet + DataCache.Instance.outletCity, getaspResponse.ASPAccountAssignmentList.value[0].DomainValue, complaintNatureText.NoPartner.Text, usageCheckEntry.Text, description.Text, "15000035");
                }
                else
                {
                    chkserv = complaintService.CreateVisitAsyncRC(visit, capture, contactName.Text, contactMobileNumber.Text, contactEmail?.Text, DataCache.Instance.outletStreet + DataCache.Instance.outletCity, getaspResponse.ASPAccountAssignmentList.value[0].DomainValue, complaintNatureText.NoPartner.Text, usageCheckEntry.Text, description.Text, "15000036");
                }

            }
            else
            {
                chkserv = complaintService.CreateVisitAsyncRC(visit, capture, contactName.Text, contactMobileNumber.Text, contactEmail?.Text, DataCache.Instance.outletStreet + DataCache.Instance.outletCity, getaspResponse.ASPAccountAssignmentList.value[0].DomainValue, complaintNatureText.NoPartner.Text, usageCheckEntry.Text, description.Text);
            }
            // Both outcomes show the same RequestCreated toast. Only a result of 0 with an
            // internal distributor is forwarded to IntelliCare first.
            var serviceResult = await chkserv;
            if(serviceResult==0)
            {
                if (DataCache.Instance.isDistTypeInternal == "Y")
                {
                   await SendToIntelliCare(visit);
                }
                    UserDialogs.Instance.Toast(Constants.RequestCreated);

            }
            else
            {
                    UserDialogs.Instance.Toast(Constants.RequestCreated);
            }
            UserDialogs.Instance.HideLoading();
            // Pops this page and replaces the detail page with a fresh request list. The cast
            // requires MainPage to be a MasterDetailPage.
            Device.BeginInvokeOnMainThread(() =>
            {
                SubmitButton.IsEnabled = true;
                this.Navigation.PopAsync();
                ((MasterDetailPage)Application.Current.MainPage).Detail =
                    new NavigationPage(new ServiceRequestsListPage());
            });
        }
     

        /// <summary>
        /// Stamps the visit with the SAP customer id of the saved outlet, falling back to
        /// Constants.DefaultOutletId when no outlet is set. It then sends the visit through the
        /// Denmark variant when the lower-cased company country code equals Constants.Denmark, and
        /// through the general one otherwise.
        /// </summary>
        private async Task SendToIntelliCare(Visit visit)
        {
            var sapOutlet = await ServiceManager.GetOutletSAPId(Convert.ToInt64(Acr.Settings.Settings.Local.GetProperty("outletId", Constants.DefaultOutletId)));
            // This exception is caught neither here nor in SubmitComplaint, so the toast and
            // navigation that follow there don't run.
            if (sapOutlet == null)
                throw new Exception(Constants.CustomerIdNotFound);

            var customerId = sapOutlet.SAPId;
            visit.customerId = customerId;
            if (LoginPage.CompanyCountryCode.ToLowerInvariant().Equals(Constants.Denmark))
            {
                await this.complaintService.SendDenmarkIntelliCareVisitAsync(visit);
            }
            else
            {
                await this.complaintService.SendIntelliCareVisitAsync(visit);
            }
        }
    }
}
