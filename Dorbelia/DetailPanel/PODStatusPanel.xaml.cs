/*
 * Shows a picker of POD statuses for one complaint and saves the chosen status through
 * ComplaintAPI. Setting Complaint fills the picker once and selects the complaint's current
 * status. Picker changes enable Save only when the choice differs from the stored status. A
 * successful save raises StatusChanged so the host page can react.
 */
using System;
using System.Linq;
using Acr.UserDialogs;
using DorbeLia.API;
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.DetailPanel;
using Dorbelia.Model;
using Dorbelia.Translations;
using Dorbelia.Utils;
using Newtonsoft.Json;
using PCLStorage;
using SharePointREST;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    public partial class PODStatusPanel : Xamarin.Forms.ContentView
    {
        private Page Page;
        private Complaint _complaint;
        private string[] AllPODStatus;
        public event EventHandler StatusChanged;
        public PODStatusPanel(Page page)
        {
            InitializeComponent();
            Page = page;
            PODPicker.SelectedIndexChanged += PODPicker_SelectedIndexChanged;
        }

        /// <summary>
        /// Picker items are the names from PODStatus.All(), while the complaint holds the form that
        /// ResolveSPName returns, so the selection is converted before it is compared.
        /// </summary>
        private void PODPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (AllPODStatus != null && PODPicker.SelectedIndex >= 0 && PODPicker.SelectedIndex < AllPODStatus.Length)
            {
                var podStatus = PODStatus.ResolveSPName(AllPODStatus[PODPicker.SelectedIndex]);
                SaveButton.IsEnabled = podStatus != null && !podStatus.Equals(Complaint.PODStatus);
            }
        }
        /// <summary>
        /// Must be set to a non-null complaint, since ResetPicker reads its PODStatus.
        /// </summary>
        public Complaint Complaint{
            get{return _complaint;}
            set{_complaint = value; ResetPicker();}
        }
        private void ResetPicker()
        {
            // Items are added only on the first call, so setting another complaint reuses the list
            // instead of appending duplicates.
            if(AllPODStatus == null)
            {
                AllPODStatus = DorbeLia.API.PODStatus.All();
                foreach (var status in AllPODStatus)
                {
                    PODPicker.Items.Add(status);
                }
            }
            if (Complaint.PODStatus != null)
            {
                var pod = PODStatus.ResolveDisplayName(Complaint.PODStatus);
                if (pod != null)
                {
                    var index = Array.IndexOf(AllPODStatus, pod);
                    // Changing SelectedIndex fires the change handler, which may enable Save.
                    // Disabling Save afterwards keeps it off while the status is unchanged.
                    PODPicker.SelectedIndex = index;
                    SaveButton.IsEnabled = false;
                }
            }
        }

        async void OnClickSave(object sender, EventArgs e)
        {
            if (AllPODStatus != null && PODPicker.SelectedIndex < AllPODStatus.Length)
            {
                IProgressDialog dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);
                dialog.Show();
                var podStatus = PODStatus.ResolveSPName(AllPODStatus[PODPicker.SelectedIndex]);
                WebResponse response = await ComplaintAPI.UpdatePODStatus(Complaint.Id, podStatus);
                dialog.Dispose();
                // StatusChanged is raised only on success. A failed update shows a toast and
                // leaves the picker on the chosen status.
                if (response.IsSuccess)
                {
                    UIUtils.ShortToast(AppStrings.AlertSegmentUpdated);
                    StatusChanged?.Invoke(this, EventArgs.Empty);                    
                }
                else
                {
                    UIUtils.ShortToast(AppStrings.AlertSegmentNotUpdated);
                }
            }
        }
    }
}
