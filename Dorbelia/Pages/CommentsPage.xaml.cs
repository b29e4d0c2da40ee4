/*
 * Shows the comment thread of one complaint and, when allowed, lets the user post new comments.
 * The constructor builds a footer with an expanding editor and a send button, binds the list view
 * to one observable collection, and wires the refresh and editor callbacks. OnAppearing and
 * pull-to-refresh both run LoadComments, which first fetches the full complaint when its Id is
 * below 1 and then refills the collection from the server. Sending appends the returned comment to
 * the same collection, and ShowEmptyView switches between the list and the empty view based on its
 * count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dorbelia.Api;
using Dorbelia.CustomView;
using Dorbelia.Res;
using Dorbelia.Session;
using Dorbelia.Translations;
using Dorbelia.Utils;
using DorbeLia.API;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorbelia.Pages
{
    public partial class CommentsPage : ContentPage
    {
        readonly int IDLE_HEIGHT = Dimen.CommentIdleHeight;
        readonly int FULL_HEIGHT = Dimen.CommentFooterHeight;
        readonly int EDITOR_HEIGHT = Dimen.CommentBoxHeight;
        /// <summary>
        /// The list's items source; loading and sending both change this one instance, so the list
        /// updates without being bound again.
        /// </summary>
        readonly ObservableCollection<Comments.Comment> Comments = new ObservableCollection<Comments.Comment>();

        ExpandingEditor MessageEditor;
        Grid Footer;

        Model.Complaint Complaint;
        /// <summary>
        /// Stops a refresh and an OnAppearing load from running LoadComments at the same time.
        /// </summary>
        bool IsBusy;

        public CommentsPage(Model.Complaint _complaint)
        {
            InitializeComponent();
            Complaint = _complaint;
            InitViews();
        }

        private void InitViews()
        {
            // UI Components
            var placeholder = AppStrings.Your_comments;
            MessageEditor = new ExpandingEditor
            {
                PlaceHolder = placeholder,
                EditorHeight = EDITOR_HEIGHT,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HolderTextColor = XColor.PlaceHolderColor,
                FontSize = 17,

            };

            var sendBtn = new BorderedButton
            {
                Text = AppStrings.Send,
                BackgroundColor = XColor.ButtonBg,
                TextColor = Color.White,
                WidthRequest = 80,
                Margin = new Thickness(5),
                VerticalOptions = LayoutOptions.Start
            };
            sendBtn.Clicked += Button_Clicked;

            Footer = new Grid
            {
                VerticalOptions = LayoutOptions.Fill,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(90, GridUnitType.Absolute) }
                },
                HeightRequest = IDLE_HEIGHT,
                Padding = 10,
                BackgroundColor = Color.FromHex("#F5F5F5"),
            };

            // The editor and button need both an open complaint and comment rights, while the
            // footer itself is added below for any open complaint, so a user without rights sees
            // an empty grey strip.
            if (!ComplaintStatus.Closed.Equals(Complaint.CurrentStatus) && Config.AccessControl.CanComment)
            {
                // Submitting comment
                Footer.Children.Add(MessageEditor, 0, 0);
                Footer.Children.Add(sendBtn, 1, 0);
            }

            // List of comments
            CommentsListView.ItemsSource = Comments;
            // A pull while a load is running returns at the IsBusy check, and the running load
            // clears IsRefreshing when it ends.
            CommentsListView.RefreshCommand = new Command(LoadComments);
            CommentsListView.ItemTemplate = new Cell.CommentTemplateSelector
            {
                IncomingMessageTemplate = new DataTemplate(typeof(Cell.CommentInCell)),
                OutgoingMessageTemplate = new DataTemplate(typeof(Cell.CommentOutCell))
            };

            // At last: Add all fields
            if (!ComplaintStatus.Closed.Equals(Complaint.CurrentStatus))
            {
                RootLayout.Children.Add(Footer);
            }

            MessageEditor.EditModeCallback += MessageEditor_EditModeCallback;
            // On iOS, focusing the editor hides both the list and the empty view; losing focus
            // lets ShowEmptyView restore whichever one matches the current count.
            MessageEditor.ContentEditorFocusChangeCallback = visible =>
            {
                // Hide list items for IOS platform only
                if (Device.RuntimePlatform == Device.iOS)
                {
                    CommentsListView.IsVisible = !visible;
                    if (visible)
                    {
                        EmptyView.IsVisible = false;
                    }
                    else
                    {
                        ShowEmptyView();
                    }
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadComments();
        }

        private async void LoadComments()
        {
            if (IsBusy) { return; }
            IsBusy = true;
            CommentsListView.IsRefreshing = true;

            // Cleared before the awaits, so the list is empty while the requests run.
            Comments.Clear();

            // load full version of this complaint
            // The complaint received from navigation lacks of required information
            // like: CHM, address... Its required to load again.
            if (Complaint.Id < 1)    // no id. this complaint is not a full version
            {
                // If this request fails, the partial complaint is kept and its Id below 1 is used
                // for the comments request.
                var result = await ComplaintAPI.GetComplaint(Complaint.ComplaintID);
                if (result.IsSuccess && result.Data != null)
                {
                    Complaint = result.Data as Model.Complaint;
                }
            }

            // load comments
            var webResult = await CommentAPI.GetComments(Complaint.Id);
            // On failure or null data the collection stays empty and the empty view is shown.
            if (webResult.IsSuccess && webResult.Data != null)
            {
                List<Comments.Comment> comments = webResult.Data as List<Comments.Comment>;
                foreach (var comment in comments)
                {
                    Comments.Add(comment);
                }
            }
            // Reset before ShowEmptyView so a later refresh or OnAppearing can load again.
            CommentsListView.IsRefreshing = false;
            IsBusy = false;

            ShowEmptyView();
        }

        private void ShowEmptyView()
        {
            // For example, zero comments shows EmptyView and hides the list; one or more does the
            // reverse.
            bool isEmpty = Comments.Count < 1;
            EmptyView.IsVisible = isEmpty;
            CommentsListView.IsVisible = !isEmpty;
        }

        private void MessageEditor_EditModeCallback(object sender, bool editMode)
        {
            if (Footer != null)
            {
                // Entering edit mode grows the footer to FULL_HEIGHT, and leaving it returns the
                // footer to IDLE_HEIGHT.
                Footer.HeightRequest = editMode ? FULL_HEIGHT : IDLE_HEIGHT;
            }
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            // Should not add empty message
            if (string.IsNullOrWhiteSpace(MessageEditor.Text))
            {
                // Whitespace-only input is wiped and no request is sent.
                MessageEditor.Clear();
                return;
            }

            var dialog = UIUtils.ShowProgressDialog(AppStrings.Loading);

            // Only the trimmed text is posted, but the emptiness check above ran on the untrimmed
            // text.
            var result = await CommentAPI.AddComment(Complaint.Id, MessageEditor.Text.Trim());
            // On failure the typed text stays in the editor, so the user can press Send again.
            if (result.IsSuccess)
            {
                UIUtils.ShortToast(AppStrings.ToastCommentAdded);
                Comments.Comment added = result.Data as Comments.Comment;
                // The server's copy of the comment is appended rather than reloading the whole
                // thread.
                Comments.Add(added);
                MessageEditor.Clear();
                ShowEmptyView();
            }

            // Reached on success and on failure, so the progress dialog is always closed after the
            // request returns.
            dialog.Dispose();
        }
    }
}
