/*
 * Shows a complaint's attached documents as a row of tappable thumbnails and reports selection
 * changes to a host callback. Setting Complaint binds it, shows the loading indicator, fetches the
 * documents asynchronously, rebuilds the thumbnail cells, then hides the indicator. The scroll
 * panel stays visible only when the fetch returned documents. Each tap deselects the other cells
 * first, so at most one cell is selected. The selectedAttachmentCell field remembers that cell so
 * removeAttachmentThumbnail can take it out later.
 */
using System.Collections.Generic;
using System;
using DorbeLia.API;
using System.Net.Http;
using Dorbelia.Api;
using Xamarin.Forms;
using System.IO;
using Dorbelia.CustomView;

namespace Dorbelia.DetailPanel
{
    public partial class AdditionalDetailPanel : ContentView
    {
        /// <summary>
        /// Called with the tapped document and true when it becomes selected, or false when a
        /// second tap deselects it; while it is null, taps change nothing.
        /// </summary>
        public Action<DorbeLia.API.ComplaintDocument, bool> OnSelectAttachment { get; set; }
        AttachmentCell selectedAttachmentCell;
        public AdditionalDetailPanel()
        {
            InitializeComponent();
        }

        public Model.Complaint Complaint
        {
            // Each assignment starts a new asynchronous load, and the setter returns before the
            // documents arrive.
            set { IntializeAdditionalDetailPanel(value); }
        }

        public void ShowHideLoadingIndicator(bool show)
        {
            // Disabling ComplaintImages also blocks taps, because the tap handler checks
            // IsEnabled.
            ComplaintImages.IsEnabled = !show;
            LoadingIndicator.IsVisible = show;
            ImageScrollPanel.IsVisible = !show;
        }

        async void IntializeAdditionalDetailPanel(Model.Complaint complaint)
        {
            this.BindingContext = complaint;
            ShowHideLoadingIndicator(true);
            WebResponse complaintDocuments = await ComplaintAPI.GetComplaintDocuments(complaint.Id);
            bool hasDocument = false;
            if (complaintDocuments.IsSuccess)
            {
                var documentList = complaintDocuments.Data as List<ComplaintDocument>;
                // Counts every returned document, including ones skipped below for an empty
                // ImageUrl.
                hasDocument = documentList.Count > 0;
                // Clearing first stops repeated Complaint assignments from stacking duplicate
                // thumbnails.
                ComplaintImages.Children.Clear();
                foreach (ComplaintDocument document in documentList)
                {
                    if (!string.IsNullOrEmpty(document.ImageUrl))
                    {
                        string extension = Path.GetExtension(document.ImageUrl);
                        // The case-sensitive match means ".JPG" falls back to the generic document
                        // icon.
                        bool isImage = extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png");
                        var attachmentCell = new AttachmentCell()
                        {
                            AttachmentText = document.LinkFilename,
                            AttachmentImage = (isImage ? document.ImageUrl : "document_view.png")
                        };
                        ComplaintImages.Children.Add(attachmentCell);
                        TapGestureRecognizer tapThumbnail = new TapGestureRecognizer
                        {
                            NumberOfTapsRequired = 1,
                            Command = new Command(() =>
                            {
                                // Taps are ignored while the cell is still loading or while the
                                // panel is disabled during a fetch.
                                if(!attachmentCell.IsLoading() && ComplaintImages.IsEnabled)
                                {
                                    if (OnSelectAttachment != null)
                                    {
                                        if (!attachmentCell.IsSelected)
                                        {
                                            // If A is selected and B is tapped, A is cleared
                                            // silently and only (B, true) is reported.
                                            DeselectAttachments();
                                            attachmentCell.IsSelected = true;
                                            OnSelectAttachment(document, true);
                                            this.selectedAttachmentCell = attachmentCell;
                                        }
                                        else
                                        {
                                            attachmentCell.IsSelected = false;
                                            OnSelectAttachment(document, false);
                                            this.selectedAttachmentCell = null;
                                        }
                                    }
                                }
                            })
                        };
                        attachmentCell.GestureRecognizers.Add(tapThumbnail);
                    }
                }
            }
            ShowHideLoadingIndicator(false);
            // Replaces the visibility just set by ShowHideLoadingIndicator; a failed fetch leaves
            // hasDocument false, so the panel is hidden.
            ImageScrollPanel.IsVisible = hasDocument;
        }

        void DeselectAttachments()
        {
            selectedAttachmentCell = null;
            foreach (var item in ComplaintImages.Children)
            {
                AttachmentCell attachmentCell = (AttachmentCell)item;
                if(attachmentCell.IsSelected)
                {
                    attachmentCell.IsSelected = false;
                }
            }
        }

        public void removeAttachmentThumbnail() {
            // Removes the cell recorded by the last selecting tap, and hides the panel once no
            // thumbnails remain.
            ComplaintImages.Children.Remove(selectedAttachmentCell);
            if (ComplaintImages.Children.Count == 0) {
                ImageScrollPanel.IsVisible = false;
            }
        }
    }
}
