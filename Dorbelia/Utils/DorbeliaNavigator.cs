/*
 * Routes the user to a page described by a stored request. A PendingNavigation holds a complaint
 * id, a distributor id and an action string. It is kept in a static field and mirrored as JSON
 * through Settings. OpenPendingNavigation, or OpenLandingComplaint for the landing screen, pushes
 * the matching page onto a NavigationPage and then clears the request. FindAnchorPage supplies
 * that NavigationPage from the app's main page. The class also maps the signed-in user's Role to
 * the home page, its type and the menu title, and all three read SessionManager.CurrentUser.Role,
 * so they need an active session.
 */
using System;
using Dorbelia.Session;
using Xamarin.Forms;
using Newtonsoft.Json;
using Dorbelia.Api;
using Newtonsoft.Json.Linq;
using SharePointREST.Helpers;
using Dorbelia.Pages;
using ComplaintDetailsPage2 = Dorbelia.Pages.ComplaintDetailsPage2;

namespace Dorbelia.Utils
{
    using Dorbelia.Model;
    using ComplaintStatus = Api.ComplaintStatus;

    public sealed class DorbeliaNavigator
    {
        /// <summary>
        /// Settings key under which the pending navigation's JSON is kept.
        /// </summary>
        private static string NAVIGATION_TOKEN = "NAVIGATION_TOKEN";
        private static PendingNavigation _navigation = null;
        /// <summary>
        /// Setting a value writes both the field and its JSON copy in Settings. Setting null also
        /// erases the stored JSON, which is how every consumer below marks a request as handled.
        /// </summary>
        public static PendingNavigation PendingNavigation
        {
            set
            {
                _navigation = value;
                if(value != null)
                    NavigationSerialized = JsonConvert.SerializeObject(_navigation);
                else
                    NavigationSerialized = null;
            }
            get
            {
                // When the static field is null but Settings still holds JSON, the request is
                // rebuilt from that JSON and cached in the field.
                if(_navigation == null && ! String.IsNullOrEmpty(NavigationSerialized))
                {
                    _navigation = JObject.Parse(NavigationSerialized).ToObject<PendingNavigation>();
                }
                    
                return _navigation;
            }
        }
        private static string NavigationSerialized
        {
            set
            {
                Settings.Write(NAVIGATION_TOKEN, value);
            }
            get
            {
                return Settings.Read(NAVIGATION_TOKEN);
            }
        }

        public static bool IsComplaintDirty
        {
            get;
            set;
        }

        /// <summary>
        /// The order of checks matters. Without an anchor the request is dropped. Without a
        /// logged-in user it is kept and only a toast is shown, so a later call after login can
        /// still complete it. A request with no action is dropped. Every path past the action check
        /// clears the request at the end, even when no page was pushed.
        /// </summary>
        public static void OpenPendingNavigation(NavigationPage anchor = null)
        {
            if (PendingNavigation == null)
                return;

            if (anchor == null)
            {
                anchor = FindAnchorPage();
                if (anchor == null)
                {
                    PendingNavigation = null;
                    return;
                }
            }

            if(SessionManager.CurrentUser == null)
            {
                UIUtils.ShortToast("No active session found. Please Login");
                return;
            }

            if (PendingNavigation.Action == null)
            {
                PendingNavigation = null;
                return;
            }

            // Example: ComplaintId "12" with Action "Comment" opens the comments page. With
            // "PotentialEscalation" or any unlisted action it falls to the default and opens the
            // complaint details page.
            if (PendingNavigation.ComplaintId != null)
            {
                switch (PendingNavigation.Action)
                {
                    case NotificationActions.Comment:
                        OpenCommentsPage(anchor, PendingNavigation.ComplaintId);
                        break;

                    case NotificationActions.FOCUpdate:
                        OpenFOCPage(anchor, PendingNavigation.ComplaintId);
                        break;

                    default:
                        OpenComplaintDetailsPage(anchor, PendingNavigation.ComplaintId);
                        break;
                }
            }
            else if (NotificationActions.NewDistributor.Equals(PendingNavigation.Action))
            {
                // DistributorId is not passed to the distributor list page.
                anchor.PushAsync(new Pages.RSEPage.RSEDistributorsList()); 
            }
            
            PendingNavigation = null;
        }

        public static void OpenFOCPage(NavigationPage anchor, string complaintId)
        {
            anchor.PushAsync(new FOCDetailsPage(new Complaint() { ComplaintID = complaintId }));
        }

        private static void OpenCommentsPage(NavigationPage anchor, string complaintId)
        {
            var complaint = new Complaint() { ComplaintID = complaintId };
            anchor.PushAsync(new CommentsPage(complaint));
        }

        public static void OpenComplaintDetailsPage(NavigationPage anchor, string complaintId)
        {
            Complaint complaint = new Complaint() { ComplaintID = complaintId };
            anchor.PushAsync(new Pages.ComplaintDetailsPage2(complaint, true));
        }

        /// <summary>
        /// Returns MainPage when it is a NavigationPage, otherwise the Detail of a MasterDetailPage
        /// when that Detail is one. Any other layout gives null, which OpenPendingNavigation treats
        /// as having no place to navigate.
        /// </summary>
        public static NavigationPage FindAnchorPage()
        {
            NavigationPage anchorPage = null;
            if (Application.Current.MainPage is NavigationPage)
                anchorPage = Application.Current.MainPage as NavigationPage;
            else if (Application.Current.MainPage is MasterDetailPage)
            {
                Page detail = (Application.Current.MainPage as MasterDetailPage).Detail;
                if (detail is NavigationPage)
                    anchorPage = detail as NavigationPage;
            }

            return anchorPage;
        }

        /// <summary>
        /// Navigates in landing page if complaint id present in this.
        /// </summary>
        /// <param name="page">Landing page</param>
        /// <returns>True if navigation start else False</returns>
        public static bool OpenLandingComplaint(LandingPage page)
        {
            // Only the complaint id is used: the action is ignored and the details page is always
            // opened. page.Detail must be a NavigationPage, because the cast result is used
            // without a null check. The request is cleared only when a page was pushed.
            if (PendingNavigation != null && PendingNavigation.ComplaintId != null)
            {
                var nav = page.Detail as NavigationPage;
                Complaint complaint = new Complaint() { ComplaintID = PendingNavigation.ComplaintId };
                nav.PushAsync(new Pages.ComplaintDetailsPage2(complaint, true));

                PendingNavigation = null;

                return true;
            }
            return false;
        }

        public static void SelectMasterItem(string tag)
        {
            MasterPage master = null;
            // Does nothing when tag is null or when the main page is not a LandingPage whose
            // Master is a MasterPage.
            if (tag != null && Application.Current.MainPage is LandingPage)
                master = (Application.Current.MainPage as LandingPage).Master as MasterPage;

            if (master != null)
                master.SelectItem(tag);
        }

        public const string TAG_COMPLAINTS = "complaints";

        /// <summary>
        /// Keep this role list in step with GetHomePageType so that the page built and the type
        /// reported agree. Unlisted roles land on the complaints list.
        /// </summary>
        public static Page GetHomePage()
        {
            Page homePage = null;
            switch (SessionManager.CurrentUser.Role)
            {
                case Role.RSE:
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                case Role.MKT:
                case Role.FOC:
                case Role.HO:
                case Role.BO:
                    homePage = new Pages.Mgmt.SummaryPage();
                    break;
                default:
                    homePage = new Pages.ComplaintsListPage();
                    break;
            }
            return homePage;
        }

        public static Type GetHomePageType()
        {
            Type homePage = null;
            switch (SessionManager.CurrentUser.Role)
            {
                case Role.RSE:
                case Role.Regional_Service_Manager:
                case Role.Management:
                case Role.Team_Support:
                case Role.MKT:
                case Role.FOC:
                case Role.HO:
                case Role.BO:
                    homePage = typeof (Pages.Mgmt.SummaryPage);
                    break;
                default:
                    homePage = typeof (Pages.ComplaintsListPage);
                    break;
            }
            return homePage;
        }

        /// <summary>
        /// RSE, PE, PM and AE get the RSEHome title; every other role gets Requests.
        /// </summary>
        public static string GetHomeMenuTitle()
        {
            string title = null;
            switch (SessionManager.CurrentUser.Role)
            {
                case Role.RSE:
                    title = Translations.AppStrings.RSEHome;
                    break;
                case Role.PE:
                case Role.PM:
                case Role.AE:
                    title = Translations.AppStrings.RSEHome;
                    break;
                default:
                    title = Translations.AppStrings.Requests;
                    break;
            }
            return title;
        }

        /// <summary>
        /// A switch on these strings compares them by exact, case-sensitive value.
        /// </summary>
        private class NotificationActions
        {
            public const string Comment = "Comment";
            public const string FOCUpdate = "FOCUpdate";
            public const string PotentialEscalation = "PotentialEscalation";
            public const string NewDistributor = "NewDistributor";
        }
    }

    #region PendingNavigation
    public class PendingNavigation
    {
        public string ComplaintId
        {
            get;
            set;
        }

        public string DistributorId
        {
            get;
            set;
        }

        public string Action
        {
            get;
            set;
        }
    }
    #endregion
}
