/*
 * Shows one complaint as a stack of panels and keeps them in sync with the server. The constructor
 * builds the panels once through AttachPanels, and their order of insertion into RootLayout sets
 * their order on screen. Each time the page appears, RefreshDetails reloads the complaint, checks
 * that the user may see it, and hands the fresh object to every panel. Panel callbacks such as
 * status changes, quote results and file uploads feed back into RefreshDetails and then raise
 * ChangeListener. Attachment selection, download, share, view and delete go through OptionsPanel
 * and DownloadManager, using the attachment held in selectedAttachment.
 */
using Acr.UserDialogs;
using Dorbelia.Api;
using Dorbelia.Config;
using Dorbelia.CustomView;
using Dorbelia.DetailPanel;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using Dorbelia.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using FFImageLoading;
using DorbeLia.API;

namespace Dorbelia.Pages
{
	public partial class ComplaintDetailsPage2 : ContentPage
	{
		/// <summary>
		/// Raised after a refresh caused by a status change, a quote result or a file upload, so
		/// the owner of this page can update its own data.
		/// </summary>
		public event EventHandler ChangeListener;

		private Complaint Complaint;
		private AdditionalDetailPanel AdditionalPanel;
		private AttachmentsOptionsPanel OptionsPanel;
		private ServiceRequestDetailsPanel MainPanel;
		private PeoplesPanel PeoplePanel;
		private AssignPanel AssignPanel;
		private ContactInfoPanel ContactInfoPanel;
		private CommentPanel CommentPanel;
		private PODStatusPanel PODPanel;
		private DownloadManager DownloadManager;
		private ProductInfoPanel productInfoPanel;
		private ActionItemsPanel ActionItemsPanel;
		private QuotePanel QuotePanel;
        private ConfirmationStatusPanel ConfirmationPanel;
		private RatingPanel RatingPanel;
		private TimelinePanel TimelinePanel;
		private ToolbarItem AttachIcon;
		public string OldStatus;
		/// <summary>
		/// Set by OnSelectAttachment and read by OnTapAttachmentAction; it is null while no
		/// attachment is selected.
		/// </summary>
		private ComplaintDocument selectedAttachment;
		public Action ComplaintForwardedToDistributor;

		public ComplaintDetailsPage2(Complaint complaint, bool reload = false)
		{
			// Must run first, because AddDetailImageListener and AttachPanels use controls
			// declared in the XAML.
			InitializeComponent();

			AddDetailImageListener();

			Complaint = complaint;

			// Marks the complaint as dirty, so the first RefreshDetails reloads it even without
			// forceLoad.
			DorbeliaNavigator.IsComplaintDirty = true;

			Title = Complaint.ComplaintID;

			// Complaint has to be assigned before this call, since AttachPanels reads
			// SparesRequired and OCNumber to decide which panels to add.
			AttachPanels();

			var user = SessionManager.CurrentUser;

			// Built once and added to or removed from ToolbarItems in RefreshDetails, depending on
			// the complaint status and on AccessControl.CanAttachFiles.
			AttachIcon = new ToolbarItem
            {
                Icon = "attachment_pin.png",
                Text = AppStrings.Attach_Files,

                Command = new Command(() => 
                {
                    var attachPage = new FileUploadPage(complaint);
                    // Once the upload finishes, Page_FileUploadedCallback reloads the complaint so
                    // the new attachment appears.
                    attachPage.FileUploadedCallback += Page_FileUploadedCallback;
					Navigation.PushAsync(attachPage);
				})
			};

			// A single tap anywhere on the enlarged image view hides it again.
			var tap = new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1,
				Command = new Command (()=> 
				{
					this.DetailImageView.IsVisible = false;
				})
			};
			this.DetailImageView.GestureRecognizers.Add(tap);
		}

		/// <summary>
		/// Given to ActionItemsPanel as a delegate, so the timeline is asked only at the moment the
		/// panel needs the answer.
		/// </summary>
		private bool IsComplaintRSEAutoReassingned()
		{
			return TimelinePanel.IsAutoReAssigned();
		}

        private void OnComplaintForwarded()
        {
			// Broadcast through MessagingCenter with this page as sender, so subscribers must
			// register for this page type and this exact message name.
			MessagingCenter.Send(this, "RequestForwardedToDistributor", string.Empty);
        }

        private async void OnQuoteStatusChange(bool requestSuccess)
        {
			if (requestSuccess)
			{
                
                // Finds QuotePanel by reference among the layout children; -1 means it has already
                // been removed, and then nothing is removed.
                var indexOfPanel = RootLayout.Children.ToList().FindIndex((obj) => obj.Equals(QuotePanel));
                if (indexOfPanel != -1)
				{
					RootLayout.Children.RemoveAt(indexOfPanel);
				}

				// Refresh page
				await RefreshDetails(true);

				ChangeListener?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				await UIUtils.ShowError(AppStrings.Server_Error);
			}

        }

		/// <summary>
		/// Children are added in display order, and AddSeparator draws a 4-unit band between
		/// sections. The AssignPanel and PeoplePanel wiring depends on the role of the user at
		/// construction time.
		/// </summary>
		private void AttachPanels()
		{
            AdditionalPanel = new AdditionalDetailPanel();
			OptionsPanel = new AttachmentsOptionsPanel();
			ContactInfoPanel = new ContactInfoPanel
			{
				IsVisible = false,
				BindingContext = new ContactInfo
				{
					Complaint = Complaint
				}
			};
            MainPanel = new ServiceRequestDetailsPanel
            {
                OnEditTapped = OnEditTapped
            };

			ActionItemsPanel = new ActionItemsPanel(this)
			{
				OnComplaintForwarded = OnComplaintForwarded,
				isRSEAutoReassigned = IsComplaintRSEAutoReassingned
			};
			
            PeoplePanel = new PeoplesPanel();
			AssignPanel = new AssignPanel();
			CommentPanel = new CommentPanel();
            QuotePanel = new QuotePanel();
            ConfirmationPanel = new ConfirmationStatusPanel();
            PODPanel = new PODStatusPanel(this);
			RatingPanel = new RatingPanel();
			TimelinePanel = new TimelinePanel();
			DownloadManager = new DownloadManager();

			// Added hidden at the top of the layout; RefreshDetails makes it visible only when
			// CanAddQuotePanel is true.
			QuotePanel.IsVisible = false;
			RootLayout.Children.Add(QuotePanel);
			QuotePanel.OnQuoteStatusChange = OnQuoteStatusChange;

			var user = SessionManager.CurrentUser;
			RootLayout.Children.Add(MainPanel);

            // AssignPanel is only added for ASP and Distributor users, the same roles for which
            // RefreshDetails sets its Complaint and PeoplePanel feeds it.
            if (user.Role == Role.ASP || user.Role == Role.Distributor)
			{
				RootLayout.Children.Add(AssignPanel);
			}

            if (Complaint.SparesRequired==true) 
			{
			    RootLayout.Children.Add(ConfirmationPanel);
            }

			// The order panel is built here from the complaint as passed in, and RefreshDetails
			// does not update it later.
			if(Complaint.OCNumber != null && AccessControl.CanSeeFOC)
            {
				var orderPanel = new OrderPanel();
				RootLayout.Children.Add(orderPanel);
				orderPanel.SetComplaint(Complaint);
				AddSeparator();
			}

			//Action Items
            RootLayout.Children.Add(ActionItemsPanel);

			RootLayout.Children.Add(AdditionalPanel);
			RootLayout.Children.Add(OptionsPanel);
			OptionsPanel.IsVisible = false;

			AddSeparator();

			RootLayout.Children.Add(RatingPanel);

			AddSeparator();

            RootLayout.Children.Add(ContactInfoPanel);

			AddSeparator();
			productInfoPanel = new ProductInfoPanel();
			productInfoPanel.Complaint = Complaint;
			RootLayout.Children.Add(productInfoPanel);
			productInfoPanel.OnTapAttachment = OnTapAttachment;
			
			AddSeparator();

			RootLayout.Children.Add(PeoplePanel);
			if (user.Role == Role.ASP || user.Role == Role.Distributor)
			{
				// Lets AssignPanel react once the people list has loaded; the hookup is made only
				// when AssignPanel is in the layout.
				PeoplePanel.LoadCompletedCallback += AssignPanel.OnPeopleLoaded;
			}

			AddSeparator();

			RootLayout.Children.Add(PODPanel);
            AddSeparator();
			
            RootLayout.Children.Add(CommentPanel);

			AddSeparator();

			// Complaints on hold pass without checks. Otherwise the pump details are checked first
			// and the contact details second, and the view scrolls to the first panel that fails.
			// The scroll is started without awaiting it, so the check returns its bool at once.
			ActionItemsPanel.CanResolveComplaint = () =>
			{
                if (ComplaintStatus.OnHold.Equals(Complaint.CurrentStatus))
                {
                    return true;
                }

				if (!productInfoPanel.VerifyPumpDetails())
				{
					RootScrollview.ScrollToAsync(productInfoPanel, ScrollToPosition.Center, true);
					return false;
				}
				if (!ContactInfoPanel.VerifyContactDetails(Complaint))
				{
					RootScrollview.ScrollToAsync(ContactInfoPanel, ScrollToPosition.Center, true);
					return false;
				}
				
				return true;
			};

			RootLayout.Children.Add(TimelinePanel);
			// The edit button depends on reassignment data from the timeline, so its visibility is
			// recomputed each time the timeline finishes loading.
			TimelinePanel.LoadCompletedCallback += UpdateEditComplaintOptionVisibility;
			AdditionalPanel.OnSelectAttachment = OnSelectAttachment;
			OptionsPanel.OnTapAttachmentAction = OnTapAttachmentAction;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// Always forces a reload, so data edited on pages pushed from here shows up when the
			// user comes back.
			await RefreshDetails(true);

			if(OptionsPanel.IsVisible)
				OptionsPanel.IsVisible = false;

			// Turned back on here after OnDisappearing set it to true while the page was hidden.
			DownloadManager.CancelFileOpenAction = false;
		}


        /// <summary>
        /// True only for ASP or Distributor users when the status name matches QuoteRequested.
        /// </summary>
        private bool CanAddQuotePanel()
        {
            return (SessionManager.CurrentUser.Role == Role.ASP || SessionManager.CurrentUser.Role == Role.Distributor) && Complaint.CurrentStatus.Equals(ComplaintStatus.QuoteRequested.Name);
        }

		public async Task RefreshDetails(bool forceLoad = false)
		{
			var user = SessionManager.CurrentUser;

			// LoadComplaint sets Complaint to null when the ID is missing, the fetch fails or the
			// access check fails, and in each of these cases the page is popped.
			if (forceLoad || DorbeliaNavigator.IsComplaintDirty)
			{
				await LoadComplaint();

                if (Complaint == null)
                {
                    await Navigation.PopAsync();
                    return;
                }
                else
                {
					// Resolved and Closed complaints lose the attach toolbar item. Other statuses
					// gain it when it is missing and the user is allowed to attach files; the
					// Contains checks keep it from being added twice.
					if (ComplaintStatus.Resolved.Equals(Complaint.CurrentStatus) || ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
					{
						if (ToolbarItems.Contains(AttachIcon))
						{
							ToolbarItems.Remove(AttachIcon);
						}
					}
					else
					{
                        if (!ToolbarItems.Contains(AttachIcon) && AccessControl.CanAttachFiles)
                        {
                            ToolbarItems.Add(AttachIcon);
                        }
					}
                }

				DorbeliaNavigator.IsComplaintDirty = false;

				// A new ContactInfo is assigned so the panel binds to the freshly loaded complaint
				// and not to the earlier object.
				ContactInfoPanel.BindingContext = new ContactInfo
				{
					Complaint = Complaint
				};

				AdditionalPanel.Complaint = Complaint;
				MainPanel.Complaint = Complaint;
				productInfoPanel.Complaint = Complaint;

				ContactInfoPanel.InitializePanel();
				await productInfoPanel.InitializePumpDetailPanel();

				ActionItemsPanel.Complaint = Complaint;
				// Removing the handler before adding it keeps exactly one subscription, since this
				// block runs on every refresh. PODPanel below follows the same pattern with the
				// same handler.
				ActionItemsPanel.StatusChanged -= ActionItemsPanel_StatusChanged;
				ActionItemsPanel.StatusChanged += ActionItemsPanel_StatusChanged;

				if (user.Role == Role.ASP || user.Role == Role.Distributor)
				{
					AssignPanel.Complaint = Complaint;
				}
				
				RatingPanel.Complaint = Complaint;
				PeoplePanel.Complaint = Complaint;

                if (CanAddQuotePanel())
                {
                    QuotePanel.Complaint = Complaint;
                    QuotePanel.IsVisible = true;
                    await QuotePanel.InitializeQuotePanel();
                }

                if (Complaint.SparesRequired==true)
                {
                    ConfirmationPanel.Complaint = Complaint;
                    await ConfirmationPanel.LoadPurchaseRequestStatus();
                }

				CommentPanel.Complaint = Complaint;

				// The POD panel is shown only for the user's own ground-work complaints that are
				// neither Resolved nor Closed.
				if (Complaint.IsMyGroundWork() 
				    && !ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus)
					&& !ComplaintStatus.Closed.Name.Equals(Complaint.CurrentStatus))
				{
					PODPanel.IsVisible = true;
					PODPanel.Complaint = Complaint;
					PODPanel.StatusChanged -= ActionItemsPanel_StatusChanged;
					PODPanel.StatusChanged += ActionItemsPanel_StatusChanged;
				}
				else
				{
					PODPanel.IsVisible = false;
				}
                TimelinePanel.Complaint = Complaint;
			}
		}

		private async Task LoadComplaint()
		{
			// A missing ID clears Complaint and shows an info alert without calling the server.
			if (string.IsNullOrEmpty(Complaint.ComplaintID) || Complaint.ComplaintID == null)
			{
				Complaint = null;
				await UIUtils.ShowInfo(AppStrings.AlertComplaintLoading);
				return;
			}

			LoadingIndicator.IsVisible = true;
			var response = await ComplaintAPI.GetComplaint(Complaint.ComplaintID);
			LoadingIndicator.IsVisible = false;

			if (response.IsSuccess)
			{
				Complaint = response.Data as Complaint;
				// Keeps a copy of the loaded status on the complaint itself before
				// ValidateAuthenticity runs.
				Complaint.OldStatus = Complaint.CurrentStatus;

                await ValidateAuthenticity();
            }
			else
			{
				Complaint = null;
				await UIUtils.ShowError(AppStrings.AlertComplaintFetchFailed);
			}
		}

		/// <summary>
		/// Picks the owner ID field that matches the user's role; roles not listed keep 0. For
		/// example, a Distributor with DistributorIDId 42 passes when user.ID is "42", while a null
		/// DistributorIDId becomes "0". Without SystemAccess a mismatch clears Complaint, which
		/// makes RefreshDetails pop the page. Contact details are shown only after this check
		/// passes.
		/// </summary>
		private async Task ValidateAuthenticity()
		{
			int? complaint_owner_id = 0;
			var user = SessionManager.CurrentUser;

			switch (user.Role)
			{
				case Role.Customer:
					complaint_owner_id = Complaint.CustomerIdId.GetValueOrDefault();
					break;
				case Role.Distributor:
					complaint_owner_id = Complaint.DistributorIDId.GetValueOrDefault();
					break;
				case Role.SE:
					complaint_owner_id = Complaint.ServiceEngineerIdId.GetValueOrDefault();
					break;
				case Role.RSE:
					complaint_owner_id = Complaint.RSEIDId.GetValueOrDefault();
					break;
				case Role.Regional_Service_Manager:
					complaint_owner_id = Complaint.RegionIDId.GetValueOrDefault();
					break;
			}

			if(!AccessControl.SystemAccess)
            {
				if (!complaint_owner_id.ToString().Equals(user.ID))
				{
					Complaint = null;
					await UIUtils.ShowError(AppStrings.Error_Access);
				}
				else
				{
					ContactInfoPanel.IsVisible = true;
				}
			}
            else
            {
				ContactInfoPanel.IsVisible = true;
			}
		}

		/// <summary>
		/// Also handles PODPanel.StatusChanged. It reloads the complaint before telling
		/// ChangeListener, so listeners see the new state.
		/// </summary>
		private async void ActionItemsPanel_StatusChanged(object sender, EventArgs e)
		{
			await RefreshDetails(true);

            ChangeListener?.Invoke(this, EventArgs.Empty);
		}

		private async void Page_FileUploadedCallback(object sender, EventArgs e)
		{
			await RefreshDetails(true);

			ChangeListener?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Adds the separator to RootLayout at once, so where it is called decides its position.
		/// </summary>
		private BoxView AddSeparator()
		{
			var line = new BoxView
			{
				Color = XColor.DetailBg,
				HeightRequest = 4
			};
			RootLayout.Children.Add(line);
			return line;
		}
		/// <summary>
		/// A 1-unit variant drawn in LineColor, also added to RootLayout at once.
		/// </summary>
		private BoxView AddLine()
		{
			var line = new BoxView
			{
				Color = XColor.LineColor,
				HeightRequest = 1
			};
			RootLayout.Children.Add(line);
			return line;
		}

		protected override void OnDisappearing()
		{
			// Raised while the page is hidden and lowered again in OnAppearing.
			DownloadManager.CancelFileOpenAction = true;
			base.OnDisappearing();
		}

		private async void OnTapAttachment(string attachmentLink, bool isImage)
		{
			await DownloadManager.StartDownloadFile(attachmentLink);
		}

		private async void OnEditTapped()
		{
			// The timeline's reassignment result is passed to the edit page, which receives it as
			// its second argument.
			bool is_anymore_reassignment_allowed = TimelinePanel.IsExpertiseReAssignedMoreThanOnce();
			var EditPage = new ComplaintEditPage(Complaint, is_anymore_reassignment_allowed);
			await Navigation.PushAsync(EditPage);
		}

		private async void OnForwardTapped()
		{
			bool isRSEReAssigned = TimelinePanel.IsAutoReAssigned();
			await Navigation.PushModalAsync(new ForwardRequestPage(Complaint, isRSEReAssigned));
		}

		private async void OnSelectAttachment(ComplaintDocument complaintDocument, bool isSelected)
		{
			// Showing or hiding the options panel follows the selection state. The downloaded flag
			// and the delete right are then recomputed from the tapped document, where delete
			// needs the uploader's ID to match the current user's ID.
			OptionsPanel.IsVisible = isSelected;
			selectedAttachment = isSelected ? complaintDocument: null;

			OptionsPanel.IsDownloaded = await DownloadManager.IsAttachmentDownloadedByLink(complaintDocument.ImageUrl);
			OptionsPanel.CanDelete = SessionManager.CurrentUser.ID.Equals(complaintDocument.UpdatedPersonID.ToString());
		}


		/// <summary>
		/// Every case except Delete uses selectedAttachment.ImageUrl, so an attachment must already
		/// be selected through OnSelectAttachment.
		/// </summary>
		private async void OnTapAttachmentAction(string Action) 
		{
		   switch(Action)
            {
				case "Download":
					AdditionalPanel.ShowHideLoadingIndicator(true);
					// The flag is raised for the length of this download and lowered afterwards,
					// while the loading indicator covers the same span.
					DownloadManager.CancelFileOpenAction = true;
					await DownloadManager.StartDownloadFile(selectedAttachment.ImageUrl);
					DownloadManager.CancelFileOpenAction = false;
					AdditionalPanel.ShowHideLoadingIndicator(false);

					// The download state is checked again after the download, and the options
					// panel is only marked as downloaded when the file is found.
					bool isFileDownloaded = await DownloadManager.IsAttachmentDownloadedByLink(selectedAttachment.ImageUrl);
					if (isFileDownloaded)
					{
						UIUtils.ShortToast(AppStrings.FileDeleteAlert);
						OptionsPanel.IsDownloaded = isFileDownloaded;
					}
					break;
				case "Share":
					await DownloadManager.ShareDownloadedFile(selectedAttachment.ImageUrl);
					break;
				case "View":
					await DownloadManager.ViewFile(selectedAttachment.ImageUrl);
					break;
				case "Delete":
					deleteDocument(selectedAttachment);
					break;
            }
		}

		private async void deleteDocument(ComplaintDocument documet) 
		{
			// Repeats the uploader check made in OnSelectAttachment before asking the user to
			// confirm.
			if (!OptionsPanel.CanDelete)
			{
				UIUtils.ShortToast(AppStrings.AttachmentCantDeleteAlert);
				return;
			}
			Acr.UserDialogs.ConfirmConfig config = new Acr.UserDialogs.ConfirmConfig
			{
				Title = AppStrings.AtmtDelConfirmDialogTitle,
				Message = AppStrings.AtmtDelConfirmDialogMessage,
				OkText = AppStrings.yes,
				CancelText = AppStrings.no
			};
			var result = await UserDialogs.Instance.ConfirmAsync(config);
			if (!result)
				return;

			AdditionalPanel.ShowHideLoadingIndicator(true);
			// After the API call, the thumbnail is removed and the options panel hidden without
			// reloading the complaint.
			await ComplaintAPI.DeleteComplaintFile(documet.Id);
            AdditionalPanel.removeAttachmentThumbnail();
			OptionsPanel.IsVisible = false;
			AdditionalPanel.ShowHideLoadingIndicator(false);
		}

		private void AddDetailImageListener()
        {
			// Both a successful and a failed image load hide the loading indicator.
			// Device.BeginInvokeOnMainThread posts the change to the UI thread.
			ProductImage.Success += (sender, e) => 
			{
				Device.BeginInvokeOnMainThread(() => 
				{
					LoadingIndicator.IsVisible = false;
				});
			};

			ProductImage.Error += (sender, e) => 
			{
				Device.BeginInvokeOnMainThread(() => 
				{
					LoadingIndicator.IsVisible = false;
				});
			};
        }


		/// <summary>
		/// The edit button shows only when the complaint has an idle FOC, the user is not a
		/// Customer and the status is neither Closed nor Resolved. On top of that, either a listed
		/// role meets an Assigned or reassigned complaint, or the complaint is Assigned with no
		/// FOCStatus. For example, a Regional Service Engineer with an Assigned complaint and an
		/// idle FOC sees the button, while a Customer never does.
		/// </summary>
		internal void UpdateEditComplaintOptionVisibility(object sender, EventArgs e)
		{
            var CheckForClosedResolvedStatus = !(UserRoles.MyRole().Equals("Customer")) &&
                                              !( Complaint.CurrentStatus.Equals(Dorbelia.Api.ComplaintStatus.Closed.Name) ||
                                                 Complaint.CurrentStatus.Equals(Dorbelia.Api.ComplaintStatus.Resolved.Name) );

            bool CheckForAdminRoleAndTimelinePanel = (UserRoles.MyRole().Equals("Regional Service Manager") ||
                                               UserRoles.MyRole().Equals("Regional Service Engineer") ||
                                               UserRoles.MyRole().Equals("Management") ||
                                               UserRoles.MyRole().Equals("Team Support")) 
                                               && (Complaint.CurrentStatus.Equals(Dorbelia.Api.ComplaintStatus.Assigned.Name) || TimelinePanel.IsExpertiseReAssignedMoreThanOnce());

            var NoSkuCodeAvailableButAssigned = Complaint.CurrentStatus.Equals(Dorbelia.Api.ComplaintStatus.Assigned.Name) && Complaint.FOCStatus == null;

			MainPanel.SetEditButtonVisibility(Complaint.HasIdleFOC()
											   && CheckForClosedResolvedStatus
											   && (CheckForAdminRoleAndTimelinePanel
											   || NoSkuCodeAvailableButAssigned));
        }
	}
}
