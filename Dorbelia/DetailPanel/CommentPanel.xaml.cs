/*
 * Shows the newest comment on a complaint and opens the full comment list on request. Setting
 * Complaint shows a loading label and starts LoadComment without awaiting it. LoadComment fetches
 * the last comment through CommentAPI, then shows either CommentCell or LastCommentLabel and sets
 * whether ViewAllButton is visible and what it reads. On a closed complaint the button is hidden
 * when there is nothing more to open.
 */
using Dorbelia.Api;
using Dorbelia.Comments;
using Dorbelia.Model;
using Dorbelia.Pages;
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.DetailPanel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommentPanel : ContentView
    {
        private Complaint _complaint;
        private Comment Comment;
        public Complaint Complaint
        {
            get
            {
                return _complaint;
            }
            set
            {
                _complaint = value;
                LastCommentLabel.Text = Translations.AppStrings.Loading;
                // Not awaited, so the setter returns at once and the label reads Loading until
                // LoadComment replaces it.
                LoadComment();
            }
        }

        public async System.Threading.Tasks.Task LoadComment()
        {
            List<Comment> comments = new List<Comment>();
            Comment = null;
            WebResponse response = await CommentAPI.GetLastComment(Complaint.Id);
            if (response.IsSuccess && response.Data != null)
            {
                comments = response.Data as List<Comment>;
                // On a closed complaint, exactly one returned comment means the cell already shows
                // everything, so the button is hidden.
                if(comments.Count == 1 && Dorbelia.Api.ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
                {
                    ViewAllButton.IsVisible = false;
                }
                if (comments.Any())
                {
                    // Comment is cleared at the start of each load, so a failed or empty fetch
                    // leaves no comment from an earlier load in place.
                    Comment = comments[0];
                }                
            }             

            // Reached on a failed response, null data or an empty list.
            if(Comment == null)
            {
                CommentCell.IsVisible = false;
                LastCommentLabel.IsVisible = true;
                if (Dorbelia.Api.ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
                {
                    ViewAllButton.IsVisible = false;
                    LastCommentLabel.Text = Translations.AppStrings.No_comments;
                }
                else
                {
                    // Open complaints keep the button visible but labelled Comment; OnClickView
                    // still opens CommentsPage.
                    LastCommentLabel.Text = Translations.AppStrings.Comment_empty;
                    ViewAllButton.IsVisible = true;
                    ViewAllButton.Text = Dorbelia.Translations.AppStrings.Comment;
                }
                    
            }
            else
            {
                LastCommentLabel.IsVisible = false;
                // Rechecks the closed-and-single case, because this branch would otherwise make
                // the button visible again.
                if (Dorbelia.Api.ComplaintStatus.Closed.Equals(Complaint.CurrentStatus) && comments.Count() == 1)
                {
                    ViewAllButton.IsVisible = false;                                                               
                }
                else
                {
                    ViewAllButton.IsVisible = true;    
                }
                ViewAllButton.Text = Translations.AppStrings.View_All;

                CommentCell.IsVisible = true;
                // The cell's XAML bindings read from this comment.
                CommentCell.BindingContext = Comment;               
            }
        }

        public CommentPanel()
        {
            InitializeComponent();
        }

        async void OnClickView(object sender, EventArgs e)
        {
            // Passes the current Complaint so the page lists that complaint's comments.
            await Navigation.PushAsync(new CommentsPage(Complaint));
        }
    }
}
