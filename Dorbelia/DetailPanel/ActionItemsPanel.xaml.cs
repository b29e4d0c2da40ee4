/*
 * Builds the action buttons on a complaint's detail panel, choosing them by the signed-in user's
 * role and by the complaint's status, FOC status and assignment. Assigning Complaint calls
 * RefreshLayout, which empties the three layouts and hands off to one role-specific setup method.
 * Those methods add ActionLayout or ToggleActionLayout views to the primary group; the
 * service-engineer set also fills a secondary group that sits behind a show/hide button. Each
 * button either pushes another page or calls a workflow or complaint API behind a progress dialog,
 * and on success raises StatusChanged, in some cases after updating the local Complaint and
 * rebuilding. The host sets CanResolveComplaint, isRSEAutoReassigned and OnComplaintForwarded
 * before those buttons are used.
 */
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.Model;
using Dorbelia.Pages;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Dorbelia.Utils.Extensions;
using DorbeLia.API;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static DorbeLia.API.ComplaintAPI;

namespace Dorbelia.DetailPanel
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ActionItemsPanel : ContentView
	{
		/// <summary>
		/// Passed on to the ForwardRequestPage that the service-engineer Forward button opens; it
		/// may still be null at that point.
		/// </summary>
		public Action OnComplaintForwarded;
		/// <summary>
		/// The distributor Forward button invokes this without a null check, so the host must
		/// assign it before that button can be tapped.
		/// </summary>
		public Func<bool> isRSEAutoReassigned;
		private Page Page;
		private Complaint _complaint;
		/// <summary>
		/// Created only by AppendMoreButton, so it is null until a secondary group first gets
		/// children; the Collapsed setter checks for null.
		/// </summary>
		private Button MoreButton;

		private bool _collapsed;

		/// <summary>
		/// Latched true by toggleHide after a self-assign toggle, and never reset here. From then
		/// on SetupToggleButton no longer builds the assign-to-me toggle for this panel.
		/// </summary>
		bool enablingToggle;

		/// <summary>
		/// ResolveComplaint returns silently when this is null or returns false, so every Resolve
		/// button depends on the host's rule.
		/// </summary>
		public Func<bool> CanResolveComplaint;

		/// <summary>
		/// Statuses for which tele-close is never offered. Entries are matched by their Name
		/// against the complaint's CurrentStatus string.
		/// </summary>
		private static readonly ComplaintStatus[] TeleCloseBlackList = new ComplaintStatus[]
		{
			ComplaintStatus.Closed,
			ComplaintStatus.Resolved,
			ComplaintStatus.OnHold,
			ComplaintStatus.QuoteRequested
		};

		public ActionItemsPanel(Page page)
		{
			InitializeComponent();
			Page = page;
			// Set after InitializeComponent so that the setter finds SecondaryActionGroup and
			// hides it. MoreButton is still null here, so only the group is touched.
			Collapsed = true;
		}

		public bool Collapsed
		{
			get
			{
				return _collapsed;
			}
			// Shows or hides the secondary group and relabels MoreButton to match. The value
			// survives RefreshLayout, so a panel that was expanded stays expanded after a rebuild.
			set
			{
				_collapsed = value;
				if (SecondaryActionGroup != null)
				{
					SecondaryActionGroup.IsVisible = !Collapsed;
				}
				if (MoreButton != null)
				{
					MoreButton.Text = Collapsed ? AppStrings.ToggleShowOptions : AppStrings.ToggleHideOptions;
				}
			}
		}

		/// <summary>
		/// Every assignment rebuilds the buttons. Assigning null leaves the old buttons in place,
		/// because RefreshLayout returns before clearing.
		/// </summary>
		public Complaint Complaint { get => _complaint; set { _complaint = value; RefreshLayout(); } }
		public event EventHandler StatusChanged;

		/// <summary>
		/// RSE users get two passes, SetupRSEActions and then SetupToggleButton. Distributor and
		/// ASP share one set, and every other role, including Management and
		/// Regional_Service_Manager, falls to SetupManagementActions.
		/// </summary>
		public void RefreshLayout()
		{
			Complaint c = Complaint;
			if (c == null)
				return;
			ClearAll();
			var User = SessionManager.CurrentUser;
			switch (User.Role)
			{
				case Role.Customer: SetupCustomerActions(); break;
				case Role.Distributor:
				case Role.ASP: SetupDistributorActions(); break;
				case Role.SE: SetupSEActions(); break;
				case Role.RSE: SetupRSEActions(); SetupToggleButton(); break;
				default: SetupManagementActions(); break;
			}
		}


		private void AddToSecondary(View v) => SecondaryActionGroup.Children.Add(v);

		private void AddToPrimary(View v) => PrimaryActionGroup.Children.Add(v);

		/// <summary>
		/// The MoreButton field still points at the removed button after this, so a later Collapsed
		/// change relabels a view that is no longer shown until AppendMoreButton replaces it.
		/// </summary>
		private void ClearAll()
		{
			PrimaryActionGroup.Children.Clear();
			SecondaryActionGroup.Children.Clear();
			MoreActionLayout.Children.Clear();
		}

		/// <summary>
		/// Adds nothing when the secondary group is empty. Otherwise it stacks a divider with a top
		/// margin of 16, the toggle button and a plain divider, in that order.
		/// </summary>
		private void AppendMoreButton()
		{
			if (SecondaryActionGroup.Children.Count == 0) return;
			MoreButton = new BorderedButton
			{
				Text = Collapsed ? AppStrings.ToggleShowOptions : AppStrings.ToggleHideOptions,
				TextColor = XColor.AssignButton,
				BackgroundColor = XColor.PanelBg,
				HeightRequest = 40,
				VerticalOptions = LayoutOptions.Center,
				FontSize = 16,
				Margin = new Thickness(0),
				Command = new Command(() => Collapsed = !Collapsed)
			};
			AddLine(16, 0);
			MoreActionLayout.Children.Add(MoreButton);
			AddLine(0, 0);
		}

		/// <summary>
		/// Dividers always go into MoreActionLayout, which ClearAll empties on each rebuild.
		/// </summary>
		private BoxView AddLine(int marginTop, int marginBottom)
		{
			BoxView Line = new BoxView
			{
				Color = XColor.LineColor,
				HeightRequest = 1,
				Margin = new Thickness(0, marginTop, 0, marginBottom)
			};

			MoreActionLayout.Children.Add(Line);
			return Line;
		}

		async Task DisplayInfo(string message)
		{
			await UIUtils.ShowInfo(message);
		}

		async Task DisplayError(string message)
		{
			await UIUtils.ShowError(message);
		}

		private void NotifyComplaintChange()
		{
			StatusChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Escalate appears when CanEscalate allows it. Rate appears only when the complaint is
		/// Resolved, matched by status Name, and the service engineer has not been rated yet.
		/// </summary>
		private void SetupCustomerActions()
		{
			ActionLayout escalateButton()
			{
				return new ActionLayout
				{
					ActionText = AppStrings.Escalate,
					Description = AppStrings.Escalate_desc,
					Command = EscalateComplaint
				}.Build();
			}


			if (Complaint.CanEscalate())
				AddToPrimary(escalateButton());

			if (!Complaint.ServiceEngineerRating.HasValue && ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus))
			{
				ActionLayout rateServiceButton = new ActionLayout
				{
					ActionText = AppStrings.Rate,
					Description = AppStrings.Rate_our_service,
					Command = async () =>
					{
						await Navigation.PushModalAsync(new RatingPage(Complaint));
					}
				}.Build();
				AddToPrimary(rateServiceButton);
			}
		}

		/// <summary>
		/// The dialog is disposed before the result is checked. On success the Escalated flag is
		/// set locally and the layout rebuilt, so CanEscalate is evaluated again for the new state.
		/// </summary>
		private async void EscalateComplaint()
		{
			var dialog = CommonUtils.GetDialog(AppStrings.Escalating);
			WebResponse response = await WorkFlowAPI.EscalateComplaint(Complaint.Id, Complaint.CurrentStatus);
			dialog.Dispose();
			if (response.IsSuccess)
			{
				Complaint.Escalated = true;
				RefreshLayout();
				NotifyComplaintChange();
				UIUtils.ShortToast(AppStrings.EscalatedSuccessfully);
			}
			else
			{
				await DisplayError(AppStrings.FailedEscalate);
			}
		}

		/// <summary>
		/// All candidate buttons are built first and then a subset is added. Resolved shows only
		/// Rate, and only while the customer is unrated. An open status shows only Unhold if on
		/// hold, or only the FOC buttons if FOC is pending; otherwise it shows the full set.
		/// Example: InProgress, assigned to this user as "Service Engineer", idle FOC and an
		/// engineer set adds Assign, Forward, the FOC buttons, Resolve, Mark my visit, Hold and
		/// Edit.
		/// </summary>
		private void SetupDistributorActions()
		{
			// The label and description switch to the reassign wording once ServiceEngineerIdId is
			// set.
			ActionLayout assignSEButton = new ActionLayout
			{
				ActionText = Complaint.ServiceEngineerIdId != null ? AppStrings.Reassign : AppStrings.Assign,
				Description = Complaint.ServiceEngineerIdId != null ? AppStrings.Reassign_to_SE_desc : AppStrings.Assign_to_SE_desc,
				Command = async () => await AssignToEngineer()
			}.Build();

			ActionLayout forwardComplaintButton = new ActionLayout
			{
				ActionText = AppStrings.Forward,
				Description = AppStrings.Wrong_assign_desc,
				Command = async () =>
				{
					bool isAutoReassignedByCustomerCare = isRSEAutoReassigned.Invoke();
					await Navigation.PushModalAsync(new ForwardRequestPage(Complaint, isAutoReassignedByCustomerCare));
				}
			}.Build();

			ActionLayout editButton = new ActionLayout
			{
				ActionText = AppStrings.Edit,
				Description = AppStrings.Send_Service_Quote,
				Command = async () => { await Navigation.PushAsync(new QuotePage(Complaint)); }
			}.Build();

			ActionLayout holdComplaintButton = new ActionLayout
			{
				ActionText = AppStrings.Hold,
				Description = AppStrings.Waiting_For_Spares,
				Command = async () =>
				{
					await Navigation.PushModalAsync(new OnHoldPage(Complaint));

				}
			}.Build();

			ActionLayout UnHoldComplaintButton = new ActionLayout
			{
				ActionText = AppStrings.UnHold,
				Description = AppStrings.UnHold_desc,
				Command = async () => await UnHoldComplaint()
			}.Build();

			ActionLayout resolveButton = new ActionLayout
			{
				ActionText = AppStrings.Resolve,
				Description = AppStrings.Mark_Complated_desc,
				Command = async () => await ResolveComplaint()
			}.Build();
			if (ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus))
			{
				if (Complaint.CustomerRating == null)
				{
					ActionLayout rateButton = new ActionLayout
					{
						ActionText = AppStrings.Rate,
						Description = AppStrings.Rate_our_customer,
						Command = async () => await Navigation.PushModalAsync(new RatingPage(Complaint))
					}.Build();

					AddToPrimary(rateButton);
				}
			}
			else if (!ComplaintStatus.QuoteRequested.Name.Equals(Complaint.CurrentStatus)
				&& !ComplaintStatus.Closed.Equals(Complaint.CurrentStatus)
				)
			{
				if (ComplaintStatus.OnHold.Name.Equals(Complaint.CurrentStatus))
				{
					AddToPrimary(UnHoldComplaintButton);
					return;

				}
				if (FOCStatus.PENDING.SharePointName().Equals(Complaint.FOCStatus))
				{
					AddFOCButtons();
					return;
				}
				User user = SessionManager.CurrentUser;
				Complaint c = Complaint;
				// ISSE is compared with true, so a null flag counts as false.
				if (user.ISSE == true && c.AssignedToRole == "Service Engineer")
				{
					// A null ServiceEngineerIdId yields null here, so Equals is false and no Start
					// button is built.
					if (user.SEID != null && user.SEID.Equals(c.ServiceEngineerIdId?.ToString()))
					{
						ActionLayout startButton = new ActionLayout
						{
							ActionText = AppStrings.Start,
							Description = AppStrings.StartProcess,
							Command = async () => { await StartProgress(); }
						}.Build();
						if (ComplaintStatus.Assigned.Name.Equals(c.CurrentStatus))
						{
							AddToPrimary(startButton);
						}
					}
				}
				AddToPrimary(assignSEButton);
				if (HasIdleFOC)
				{
					AddToPrimary(forwardComplaintButton);
				}
				if (c.ServiceEngineerIdId != null)
				{
					AddFOCButtons();
				}
				if (ComplaintStatus.InProgess.Name.Equals(c.CurrentStatus))
				{
					AddToPrimary(resolveButton);
					if (c.AssignedToRole == "Service Engineer" && user.SEID != null && user.SEID.Equals(c.ServiceEngineerIdId?.ToString()))
					{
						ActionLayout markVisitButton = new ActionLayout
						{
							ActionText = AppStrings.MarkMyVisit,
							Description = AppStrings.MarkMyVisit,
							Command = async () =>
							{
								await SendSELocation(c);
							}
						}.Build();
						AddToPrimary(markVisitButton);
					}
				}
				if (!ComplaintStatus.OnHold.Name.Equals(c.CurrentStatus))
				{
					AddToPrimary(holdComplaintButton);
				}
				if (HasIdleFOC)
				{
					if (ComplaintStatus.Assigned.Name.Equals(c.CurrentStatus)
					|| ComplaintStatus.InProgess.Name.Equals(c.CurrentStatus)
					)
					{
						if ("Service Engineer".Equals(c.AssignedToRole))
						{
							AddToPrimary(editButton);
						}
					}
				}
			}
		}

		/// <summary>
		/// Re-evaluated on every access, so each check sees the complaint's current FOC state.
		/// </summary>
		private bool HasIdleFOC => Complaint.HasIdleFOC();

		private async Task AssignToEngineer()
		{
			await Navigation.PushAsync(new AssignComplaintPage(Complaint));
		}

		/// <summary>
		/// Every role except Distributor and SE is treated as a reader. A non-reader with no FOC
		/// status gets a Request button. Otherwise an Accepted, Rejected or Pending FOC adds
		/// Resolve, unless the complaint is resolved or closed, and then a button that opens the
		/// FOC details. Rejected reads Revise for non-readers and Show for readers. When none of
		/// these matches, the method only logs and adds nothing.
		/// </summary>
		private void AddFOCButtons()
		{
			bool isFOCReader = SessionManager.CurrentUser.Role != Role.Distributor && SessionManager.CurrentUser.Role != Role.SE;
			ActionLayout FOCButton = null;

			if (!isFOCReader && Complaint.FOCStatus == null)
			{
				FOCButton = new ActionLayout
				{
					ActionText = AppStrings.Request,
					Description = AppStrings.Desription_FOC,
					Command = async () =>
					{
						// A FOC request needs a product on the complaint; without one the page is
						// not opened.
						if (!Complaint.ProductIdId.HasValue)
						{
							await UIUtils.ShowError(AppStrings.NoPumps);
							return;
						}
						await Navigation.PushAsync(new FoCRequestPage
						{
							complaint = Complaint,
							mode = FoCRequestPage.FOC_CREATE_MODE
						});
					}
				}.Build();
			}
			else
			{
				string action = null;
				string Description = null;
				ActionLayout resolveButton = new ActionLayout
				{
					ActionText = AppStrings.Resolve,
					Description = AppStrings.Mark_Complated_desc,
					Command = async () => await ResolveComplaint()
				}.Build();
				if (FOCStatus.ACCEPTED.EqualsTo(Complaint.FOCStatus))
				{
					Description = AppStrings.Action_desc_FOC_Approved;
					action = AppStrings.Show;
					if (!ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus) && !ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
					{
						AddToPrimary(resolveButton);
					}
				}
				else if (FOCStatus.REJECTED.EqualsTo(Complaint.FOCStatus))
				{
					Description = AppStrings.Action_desc_FOC_Rejected;
					action = isFOCReader ? AppStrings.Show : AppStrings.Revise;
					if (!ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus) && !ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
					{
						AddToPrimary(resolveButton);
					}
				}
				else if (FOCStatus.PENDING.EqualsTo(Complaint.FOCStatus))
				{
					Description = AppStrings.Action_desc_FOC_Pending;
					action = AppStrings.Show;
					if (!ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus) && !ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
					{
						AddToPrimary(resolveButton);
					}
				}
				else
				{
					global::Utils.Logger.WriteLine("Complaint " + Complaint.ComplaintID + " is generated in Older system.");
					return;
				}
				FOCButton = new ActionLayout
				{
					ActionText = action,
					Description = Description,
					Command = async () => await Navigation.PushAsync(new FOCDetailsPage(Complaint))
				}.Build();
			}
			if (FOCButton != null)
			{
				AddToPrimary(FOCButton);
			}
		}

		/// <summary>
		/// On success the local status is set to Assigned before the rebuild, so the buttons
		/// reflect the unheld state without a reload. A toast appears on both outcomes.
		/// </summary>
		private async Task UnHoldComplaint()
		{
			var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
			WebResponse response = await WorkFlowAPI.UnHoldComplaint(Complaint);
			string message = response.IsSuccess ? AppStrings.UpdateSuccess : AppStrings.Failed;
			if (response.IsSuccess)
			{
				Complaint.CurrentStatus = ComplaintStatus.Assigned.Name;
				RefreshLayout();
				NotifyComplaintChange();
			}
			dialog.Dispose();
			UIUtils.ShortToast(message);
		}

		/// <summary>
		/// Both local builders return null when their conditions fail, and the `is` patterns below
		/// skip null. The priority toggle is offered only while the complaint is not high priority
		/// and not closed or resolved, so its Enabled value is always false when it is shown.
		/// </summary>
		private void SetupManagementActions()
		{
			View requestPriorityToggle()
			{
				var status = Complaint.CurrentStatus;
				if (Complaint.HighPriority != true &&
					!ComplaintStatus.Closed.Equals(status) && !ComplaintStatus.Resolved.Equals(status))
				{
					return new ToggleActionLayout
					{
						Description = AppStrings.MarkAsImportantRequest,
						StatusImage = "priority.png",
						Enabled = Complaint.HighPriority == true,
						OnToggled = async (bool enable) => { if (enable) await MarkAsHighPriority(); }
					}.Build();
				}
				return null;
			}

			ActionLayout telecloseButton()
			{
				if (HasIdleFOC && !TeleCloseBlackList.Any(s => s.Name.Equals(Complaint.CurrentStatus)))
				{
					return new ActionLayout
					{
						ActionText = AppStrings.Close,
						Description = AppStrings.TeleClosureOfIssue,
						Command = async () =>
						{
							await Navigation.PushModalAsync(new ClosecomplaintPage(Complaint, true));
						}
					}.Build();
				}
				return null;
			}
			if (requestPriorityToggle() is View priorityToggleButton) AddToPrimary(priorityToggleButton);
			if (telecloseButton() is ActionLayout telecloseActionButton) AddToPrimary(telecloseActionButton);

			// The role name decides the tail: Regional Service Managers get close and
			// visibility-gated FOC buttons, and other roles get FOC buttons directly.
			if (UserRoles.MyRole().Equals("Regional Service Manager"))
			{
				SetupRSMActions();
			}
			else
			{
				AddFOCButtons();
			}
		}

		/// <summary>
		/// Close needs an open complaint that already has a service-engineer rating, and it opens
		/// the close page in non-tele mode. FOC buttons need CanSeeComplaint.
		/// </summary>
		void SetupRSMActions()
		{
			if (!ComplaintStatus.Closed.Name.Equals(Complaint.CurrentStatus))
			{
				if (Complaint.ServiceEngineerRating != null)
				{
					ActionLayout closeButton = new ActionLayout
					{
						ActionText = AppStrings.Close,
						Description = AppStrings.Close_desc,
						Command = NavigateToCloseComplaintPage
					}.Build();
					AddToPrimary(closeButton);
				}
			}
			if (CanSeeComplaint()) AddFOCButtons();
		}

		/// <summary>
		/// Ownership is checked by comparing the complaint's id fields as strings with User.ID. A
		/// manager sees every complaint, and a regional manager sees those whose region is in their
		/// list; a null list gives false. Other roles get false.
		/// </summary>
		private bool CanSeeComplaint()
		{
			User User = SessionManager.CurrentUser;
			switch (User.Role)
			{
				case Role.SE: return Complaint.ServiceEngineerIdId.ToString() == User.ID;
				case Role.Management: return true;
				case Role.RSE: return Complaint.RSEIDId.ToString() == User.ID;
				case Role.Regional_Service_Manager: return User.Regions?.Any(r => r == Complaint.RegionIDId) == true;
				default: return false;
			}
		}

		/// <summary>
		/// Offers an assign-to-me toggle to an RSE only when the complaint is Assigned, escalated
		/// and not already assigned to the RSE role, and only while enablingToggle is false.
		/// </summary>
		void SetupToggleButton()
		{
			View autoAssignedButton()
			{
				string status = Complaint.CurrentStatus;
				if (ComplaintStatus.Assigned.Equals(status) && !"Regional Service Engineer".Equals(Complaint.AssignedToRole))
				{
					if (Complaint.Escalated == true)
					{
						ToggleActionLayout RSEButton = new ToggleActionLayout
						{
							Description = AppStrings.Assign_to_me,
							StatusImage = "priority.png",
							Enabled = false,
							OnToggled = async (bool enable) => { if (enable) { await MarkAsRSEAssingedSelf(); toggleHide(true); } }

						};

						if (!enablingToggle)
							return RSEButton.Build();
						else
							return null;
					}
				}
				return null;
			}

			if (autoAssignedButton() is View autoAssignedButtons) AddToPrimary(autoAssignedButtons);
		}

		/// <summary>
		/// Empties all three layouts and latches enablingToggle, so later rebuilds leave the toggle
		/// out. The enable argument is not read.
		/// </summary>
		void toggleHide(bool enable)
		{
			ClearAll();
			enablingToggle = true;
		}

		/// <summary>
		/// Unlike StartProgress, this leaves the local complaint and the layout unchanged; only
		/// StatusChanged tells the host to reload.
		/// </summary>
		private async Task MarkAsRSEAssingedSelf()
		{
			var dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);
			WebResponse response = await WorkFlowAPI.RSEAssingedRequestToSelf(Complaint);
			dialog.Dispose();
			if (response.IsSuccess)
			{
				UIUtils.ShortToast(AppStrings.UpdateSuccess);
				NotifyComplaintChange();
			}
			else
				UIUtils.ShortToast(AppStrings.Failed);
		}

		/// <summary>
		/// On success the host is notified but the toggle stays on screen until the next
		/// RefreshLayout.
		/// </summary>
		private async Task MarkAsHighPriority()
		{
			var dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);
			WebResponse response = await WorkFlowAPI.MarkAsPriority(Complaint);
			dialog.Dispose();
			if (response.IsSuccess)
			{
				UIUtils.ShortToast(AppStrings.UpdateSuccess);
				NotifyComplaintChange();
			}
			else
				UIUtils.ShortToast(AppStrings.Failed);
		}

		/// <summary>
		/// The false argument opens the close page in its non-tele mode; the tele-close buttons
		/// pass true.
		/// </summary>
		private void NavigateToCloseComplaintPage()
		{
			Navigation.PushModalAsync(new ClosecomplaintPage(Complaint, false));
		}

		/// <summary>
		/// A pending FOC on a complaint the RSE can see shows only the FOC buttons. Otherwise FOC
		/// buttons come first when the RSE owns the complaint. Reassign follows when the complaint
		/// is RSE-assigned or escalatable, still open, with an idle FOC and owned by this user.
		/// Resolve is added when in progress, and tele-close when the status is not blacklisted and
		/// the FOC is idle.
		/// </summary>
		private void SetupRSEActions()
		{
			if (CanSeeComplaint() && FOCStatus.PENDING.SharePointName().Equals(Complaint.FOCStatus))
			{
				AddFOCButtons();
				return;
			}

			ActionLayout reassignButton = new ActionLayout
			{
				ActionText = AppStrings.Reassign,
				Description = AppStrings.Reassign_desc,
				Command = () => Navigation.PushAsync(new AssignComplaintPage(Complaint))
			}.Build();

			if (Complaint.RSEIDId?.ToString() == SessionManager.CurrentUser.ID)
				AddFOCButtons();

			ActionLayout telecloseButton = new ActionLayout
			{
				ActionText = AppStrings.Close,
				Description = AppStrings.TeleClosureOfIssue,
				Command = async () =>
				{
					await Navigation.PushModalAsync(new ClosecomplaintPage(Complaint, true));
				}
			}.Build();
			ActionLayout markResolvedButton = new ActionLayout
			{
				ActionText = AppStrings.Resolve,
				Description = AppStrings.Mark_Complated_desc,
				Command = async () => await ResolveComplaint()
			}.Build();

			User user = SessionManager.CurrentUser;

			if ("Regional Service Engineer".Equals(Complaint.AssignedToRole) || Complaint.CanEscalate())
			{
				if (!ComplaintStatus.Closed.Name.Equals(Complaint.CurrentStatus)
					&& !ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus)
					&& HasIdleFOC
					&& Complaint.RSEIDId.HasValue
					&& Complaint.RSEIDId.ToString() == user.ID)
				{
					AddToPrimary(reassignButton);
				}
			}
			if (ComplaintStatus.InProgess.Name.Equals(Complaint.CurrentStatus))
			{
				AddToPrimary(markResolvedButton);
			}
			if (!TeleCloseBlackList.Any(s => s.Name == Complaint.CurrentStatus) && HasIdleFOC)
			{
				AddToPrimary(telecloseButton);
			}
		}

		/// <summary>
		/// Resolved shows only Rate, and only while the customer is unrated. An open status shows
		/// only Unhold when on hold, or only the FOC buttons when a visible FOC is pending.
		/// Otherwise the primary group gets visit and resolve, or Start, plus the FOC buttons; the
		/// secondary group gets Edit, Forward and Hold, then the More button. Example: Assigned to
		/// "Service Engineer" with an idle FOC gives primary Start and FOC, and secondary Edit,
		/// Forward and Hold, hidden at first.
		/// </summary>
		private void SetupSEActions()
		{
			ActionLayout startButton = new ActionLayout
			{
				ActionText = AppStrings.Start,
				Description = AppStrings.StartProcess,
				Command = async () => { await StartProgress(); }
			}.Build();
			ActionLayout resolveButton = new ActionLayout
			{
				ActionText = AppStrings.Resolve,
				Description = AppStrings.Mark_Complated_desc,
				Command = async () => await ResolveComplaint()
			}.Build();
			ActionLayout forwardButton = new ActionLayout
			{
				ActionText = AppStrings.Forward,
				Description = AppStrings.Reassign_desc,
				Command = async () =>
				{
					var forwardRequestPage = new ForwardRequestPage(Complaint, false) { OnComplaintForwarded = OnComplaintForwarded };
					await Navigation.PushModalAsync(forwardRequestPage);
				}
			}.Build();
			ActionLayout editButton = new ActionLayout
			{
				ActionText = AppStrings.Edit,
				Description = AppStrings.Send_Service_Quote,
				Command = async () => { await Navigation.PushAsync(new QuotePage(Complaint)); }
			}.Build();
			ActionLayout markyVisitButton = new ActionLayout
			{
				ActionText = AppStrings.MarkMyVisit,
				Description = AppStrings.MarkMyVisit,
				Command = async () =>
				{
					await SendSELocation(Complaint);
				}
			}.Build();


			if (ComplaintStatus.Resolved.Name.Equals(Complaint.CurrentStatus))
			{
				if (!Complaint.CustomerRating.HasValue)
				{
					ActionLayout rateButton = new ActionLayout
					{
						ActionText = AppStrings.Rate,
						Description = AppStrings.Rate_our_customer,
						Command = async () => await Navigation.PushModalAsync(new RatingPage(Complaint))
					}.Build();
					AddToPrimary(rateButton);
				}
			}
			else if (!ComplaintStatus.QuoteRequested.Name.Equals(Complaint.CurrentStatus)
				&& !ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
			{
				if (ComplaintStatus.OnHold.Equals(Complaint.CurrentStatus))
				{
					ActionLayout UnHoldButton = new ActionLayout
					{
						ActionText = AppStrings.UnHold,
						Description = AppStrings.UnHold_desc,
						Command = async () => await UnHoldComplaint()
					}.Build();

					AddToPrimary(UnHoldButton);
					return;
				}
				else
				{
					if (CanSeeComplaint() && FOCStatus.PENDING.SharePointName().Equals(Complaint.FOCStatus))
					{
						AddFOCButtons();
						return;
					}
					if (ComplaintStatus.InProgess.Name.Equals(Complaint.CurrentStatus))
					{
						AddToPrimary(markyVisitButton);
						AddToPrimary(resolveButton);
					}
					else if (ComplaintStatus.Assigned.Name.Equals(Complaint.CurrentStatus)
					&& "Service Engineer".Equals(Complaint.AssignedToRole))
					{
						AddToPrimary(startButton);
					}
					// The outer branch already rules out QuoteRequested, so here only HasIdleFOC
					// decides.
					if (HasIdleFOC && !ComplaintStatus.QuoteRequested.Name.Equals(Complaint.CurrentStatus))
					{
						AddToSecondary(editButton);
					}

					AddFOCButtons();
					if (HasIdleFOC)
					{
						AddToSecondary(forwardButton);
					}

					ActionLayout holdButton = new ActionLayout
					{
						ActionText = AppStrings.Hold,
						Description = AppStrings.Waiting_For_Spares,
						Command = async () =>
						{
							await Navigation.PushModalAsync(new OnHoldPage(Complaint));

						}
					}.Build();
					AddToSecondary(holdButton);

					// Must run after the secondary buttons are added, since it returns early when
					// that group is empty.
					AppendMoreButton();
				}
			}
		}

		/// <summary>
		/// Asks the server to move the complaint to InProgess, passing its OldStatus. On success
		/// the local status changes first, so the rebuild shows the in-progress buttons such as
		/// Resolve and Mark my visit.
		/// </summary>
		private async Task StartProgress()
		{
			var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
			WebResponse response = await WorkFlowAPI.ChangeComplaintStatus(
				Complaint.Id,
				ComplaintStatus.InProgess.Name,
				Complaint.OldStatus, true);
			string message = response.IsSuccess ? AppStrings.Request_Progress : AppStrings.Failed;
			if (response.IsSuccess)
			{
				Complaint.CurrentStatus = ComplaintStatus.InProgess.Name;
				RefreshLayout();
				NotifyComplaintChange();
			}
			dialog.Dispose();
			UIUtils.ShortToast(message);
		}

		/// <summary>
		/// Resolving needs the host's approval and then either a recorded visit or a FOC, both
		/// checked on the server one after the other by complaint id. An on-hold complaint is
		/// resolved directly with two null arguments; any other status opens ResolvePage instead.
		/// </summary>
		private async Task ResolveComplaint()
		{
			if (CanResolveComplaint == null || !CanResolveComplaint()) return;
			bool isVisited = await IsVisited(Complaint.ComplaintID);
			bool isFoc = await IsFoc(Complaint.ComplaintID);
			if (!isFoc && !isVisited)
			{
				UIUtils.ShortToast(AppStrings.Resolve_Before_MarkMyVisit);
				return;
			}
			if (ComplaintStatus.OnHold.Equals(Complaint.CurrentStatus))
			{
				var dialog = UIUtils.ShowProgressDialog(AppStrings.UpdateChanges);
				WebResponse response = await WorkFlowAPI.ResolveComplaint(Complaint, null, null);
				string message = response.IsSuccess ? AppStrings.Resolved_Success : AppStrings.Failed;
				dialog.Dispose();
				UIUtils.ShortToast(message);
				if (response.IsSuccess) NotifyComplaintChange();
			}
			else
			{
				await Navigation.PushModalAsync(new ResolvePage(Complaint));
			}
		}

		/// <summary>
		/// The progress dialog is disposed on every exit path. Location permission and GPS must
		/// both be available, with a platform-specific message if not. An empty position or an
		/// empty locality stops the visit with the same error.
		/// </summary>
		private async Task SendSELocation(Complaint complaint)
		{
			var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);

			bool locationPermission = await LocationUtil.RequestLocationPermission();
			if (!LocationUtil.IsGPSEnabled() || !locationPermission)
			{
				dialog.Dispose();
				if (Device.RuntimePlatform == "Android")
				{
					await UIUtils.ShowError(AppStrings.AlertLocationServicesAndroid); }
				else if (Device.RuntimePlatform == "iOS")
				{
					await UIUtils.ShowError(AppStrings.AlertLocationServicesiOS); }
				else if (Device.RuntimePlatform == "UWP")
				{
					await UIUtils.ShowError(AppStrings.AlertLocationServicesUWP); }
				return;
			}

			Xamarin.Forms.Maps.Position position = await LocationUtil.GetCurrentUserLocation();
			if (position.Equals(LocationUtil.EMPTY_POSITION))
			{
				dialog.Dispose();
				await UIUtils.ShowError(AppStrings.CameraLocation);
				return;
			}
			string area = await MapsApi.getLocality(position);
			if (string.IsNullOrEmpty(area))
			{
				dialog.Dispose();
				await UIUtils.ShowError(AppStrings.CameraLocation);
				return;
			}

			// The coordinates and area are written into the complaint before the update call, so
			// they remain on the local object even if the server rejects it.
			complaint.MyVisitLatitude = position.Latitude.ToString();
			complaint.MyVisitLongitude = position.Longitude.ToString();
			complaint.MyVisitArea = area;
			var response = await ComplaintAPI.UpdateComplaint(complaint);

			string message = response.IsSuccess ? AppStrings.Successfull_MarkMyVisit : AppStrings.Failed;
			if (response.IsSuccess)
			{
				// Only a successful update logs the visit on the timeline, rebuilds the panel and
				// notifies the host.
				TimeLineAPI.LogSEVisit(complaint.Id, complaint.MyVisitArea);
				RefreshLayout();
				NotifyComplaintChange();
			}
			dialog.Dispose();
			UIUtils.ShortToast(message);
		}
	}
}
