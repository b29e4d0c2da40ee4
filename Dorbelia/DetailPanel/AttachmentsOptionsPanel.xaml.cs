/*
 * Shows a row of four attachment actions: download, view, share and delete. Each button layout
 * gets a single-tap recognizer whose command passes one of the OPTION_ strings to
 * OnTapAttachmentAction. The IsDownloaded and CanDelete setters only restyle labels and icons
 * between blue and gray. Taps are wired once in the constructor and fire whatever those flags
 * hold.
 */
using System;

using Xamarin.Forms;
using Dorbelia.Res;

namespace Dorbelia.DetailPanel
{
    public partial class AttachmentsOptionsPanel : ContentView
    {
        #region Constants
        /// <summary>
        /// Each constant is the argument sent by its matching button, so handlers can compare
        /// against these instead of literals.
        /// </summary>
        public const string OPTION_DOWNLOAD = "Download";
        public const string OPTION_VIEW = "View";
        public const string OPTION_SHARE = "Share";
        public const string OPTION_DELETE = "Delete";
        #endregion

        #region Members
        bool _isDownloaded;
        bool _canDelete;
        #endregion

        #region Properties

        /// <summary>
        /// Receives one OPTION_ value per tap; while it is null, taps do nothing because of the
        /// null-conditional invoke.
        /// </summary>
        public Action<string> OnTapAttachmentAction { get; set; }

        public bool IsDownloaded
        {
            get
            {
                return _isDownloaded;
            }
            set
            {
                // Only the view and share controls follow this flag; download keeps its look. For
                // example, false gives gray labels and the view_disable.png and share_disable.png
                // icons.
                if (value)
                {
                    ViewLabel.TextColor = XColor.DorbeliaBlueColor;
                    ShareLabel.TextColor = XColor.DorbeliaBlueColor;
                    ViewIcon.Source = "view.png";
                    ShareIcon.Source = "share.png";
                }
                else
                {
                    ViewLabel.TextColor = Color.Gray;
                    ShareLabel.TextColor = Color.Gray;
                    ViewIcon.Source = "view_disable.png";
                    ShareIcon.Source = "share_disable.png";
                }
                // Until a setter runs, the fields are false but the controls keep their XAML
                // appearance.
                _isDownloaded = value;
            }
        }

        public bool CanDelete
        {
            get
            {
                return _canDelete;
            }
            set
            {
                if (value)
                {
                    DeleteIcon.Source = "delete.png";
                    DeleteLabel.TextColor = XColor.DorbeliaBlueColor;
                }
                else
                {
                    DeleteIcon.Source = "delete_disable.png";
                    DeleteLabel.TextColor = Color.Gray;
                }
                _canDelete = value;
            }
        }
        #endregion

        public AttachmentsOptionsPanel()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates the named layouts used here.
            LoadViewsAndListeners();
        }

        void LoadViewsAndListeners()
        {
            TapGestureRecognizer tapDownload = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    OnTapAttachmentAction?.Invoke(OPTION_DOWNLOAD);
                })
            };
            TapGestureRecognizer tapView = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    OnTapAttachmentAction?.Invoke(OPTION_VIEW);

                })
            };
            TapGestureRecognizer tapShare = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    OnTapAttachmentAction?.Invoke(OPTION_SHARE);

                })
            };
            TapGestureRecognizer tapDelete = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    OnTapAttachmentAction?.Invoke(OPTION_DELETE);

                })
            };
            // The recognizers carry no enabled state, so a handler that must respect IsDownloaded
            // or CanDelete checks them itself.
            DownloadButtonLayout.GestureRecognizers.Add(tapDownload);
            ViewButtonLayout.GestureRecognizers.Add(tapView);
            ShareButtonLayout.GestureRecognizers.Add(tapShare);
            DeleteButtonLayout.GestureRecognizers.Add(tapDelete);
        }
    }
}
