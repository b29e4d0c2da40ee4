/*
 * Lets the user pick one attachment for a complaint and upload it. An action sheet offers gallery,
 * camera or a generic file picker; each path ends in ShowThumbnail or ShowFileInfo, which store
 * the pick in MediaFile or FileData and set SelectedType. OnClickSubmit reads the stored pick that
 * matches SelectedType, uploads it through the complaint API, and on success clears the pick,
 * broadcasts the complaint ID through MessagingCenter, pops the page and raises
 * FileUploadedCallback. Picking only changes page state and UI; nothing is sent until submit.
 */
using Acr.UserDialogs;
using FFImageLoading.Forms;
using Dorbelia.Api;
using Dorbelia.IoC;
using Dorbelia.Model;
using Dorbelia.Res;
using Dorbelia.Translations;
using Dorbelia.Utils;
using System;
using System.IO;
using System.Linq;
using Plugin.Permissions;

using Plugin.Permissions.Abstractions;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace Dorbelia.Pages
{
    public partial class FileUploadPage : ContentPage
    {
        /// <summary>
        /// Latest picked image and latest generic file. Picking one kind does not clear the other,
        /// so SelectedType decides which one submit reads.
        /// </summary>
        MediaFile MediaFile;
        FileData FileData;

        /// <summary>
        /// Raised only after a successful upload, once the success message has closed and the page
        /// has been popped.
        /// </summary>
        public event EventHandler FileUploadedCallback;

        /// <summary>
        /// Sent with the upload as the attachment description; the page is its own BindingContext,
        /// so the XAML can bind to it.
        /// </summary>
        public string Description { get; set; }

        SelectedAttachmentType SelectedType { get; set; }

        readonly Complaint complaint;

        public FileUploadPage(Complaint complaint)
        {
            InitializeComponent();
            this.complaint = complaint;
            BindingContext = this;
            // NONE makes submit refuse with a toast until a pick succeeds.
            SelectedType = SelectedAttachmentType.NONE;

            if (UIUtils.IsWindows)
            {
                loader_image.WidthRequest = 100;
                loader_image.HeightRequest = 100;
            }

            // Tablets get a fixed content width centred in both directions.
            if (UIUtils.IsTablet)
            {
                RootLayout.WidthRequest = Dimen.TabletContentWidth;
                RootLayout.HorizontalOptions = LayoutOptions.Center;
                RootLayout.VerticalOptions = LayoutOptions.Center;
            }

        }

        private void OnClickCancel(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        async void OnClickSubmit(object sender, EventArgs e)
        {
            // Guards against submitting before anything was picked.
            if (SelectedType == SelectedAttachmentType.NONE)
            {
                UIUtils.ShortToast(AppStrings.FileSelect);
                return;
            }
            LoadingIndicator.IsVisible = true;

            Stream stream = null;
            string filename = null;

            // An image is streamed from the media file and named by its path. A generic file is
            // wrapped in a MemoryStream over its bytes. If the field for the selected type is
            // null, stream stays null and the check below ends the submit.
            if (SelectedType == SelectedAttachmentType.IMAGE && MediaFile != null)
            {
                stream = MediaFile.GetStream();
                filename = MediaFile.Path;
            }
            else if (SelectedType == SelectedAttachmentType.OTHER && FileData != null && FileData.DataArray != null)
            {
                stream = new MemoryStream(FileData.DataArray);
                filename = FileData.FileName;
            }

            if (stream == null || filename == null)
            {
                LoadingIndicator.IsVisible = false;

                UIUtils.ShortToast(AppStrings.FileSelect);
                return;

            }
            IProgressDialog progressDialog = null;
            // 50 MB 
            if (stream.Length > 50000000)
            {
                // Files over 50,000,000 bytes also get an indeterminate progress dialog with a
                // size message. It is posted to the main thread from a separate task, and the
                // upload below starts without waiting for it.
                new Task(() =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        progressDialog = ShowProgressDialog(AppStrings.MessageLongFileSize);
                    });
                }).Start();
            }

            var response = await DorbeLia.API.ComplaintAPI.UploadComplaintFile(complaint, Description, stream, filename);

            // The dialog handle is set only on the large-file path, hence the null-conditional
            // dispose.
            progressDialog?.Dispose();
            LoadingIndicator.IsVisible = false;

            if (response.IsSuccess)
            {
                // The pick is released only on success. After a failure MediaFile and FileData are
                // kept, so the user can press submit again.
                if (MediaFile != null)
                {
                    MediaFile.Dispose();
                }
                MediaFile = null;
                FileData = null;
                // Listeners receive the complaint ID.
                MessagingCenter.Send(this, "FileAddedInComplaint", complaint.ComplaintID);

                await UIUtils.ShowInfo(AppStrings.FileUploadSuccess);
                await Navigation.PopAsync();

                FileUploadedCallback?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                UIUtils.ShortToast(AppStrings.FileUploadFail);
            }
        }

        /// <summary>
        /// Indeterminate, unmasked dialog titled with the message. The caller disposes the returned
        /// handle to close it.
        /// </summary>
        public static IProgressDialog ShowProgressDialog(string message)
        {
            var progressConfig = new ProgressDialogConfig
            {
                Title = message,
                IsDeterministic = false,
                MaskType = MaskType.None
            };

            return UserDialogs.Instance.Progress(progressConfig);
        }

        void ShowUploadDialog(object sender, EventArgs e)
        {
            // Gallery and camera run as async void handlers. The file picker is wrapped in an
            // async lambda. Cancel is a no-op.
            var actionSheet = new ActionSheetConfig()
                              .SetTitle(AppStrings.FileUpload)
                              .Add(AppStrings.Photos, PickFromGallery, null)
                              .Add(AppStrings.Camera, PickFromCamera, null)
                              .Add(AppStrings.Other, async () => await PickFile(), null)
                              .Add(AppStrings.Cancel, () => { }, null);
            UserDialogs.Instance.ActionSheet(actionSheet);
        }

        async Task PickFile()
        {
            if (!await CommonUtils.RequestFilePermission())
            {
                UIUtils.ShortToast(AppStrings.NoFilePerm);
                return;
            }

            try
            {
                FileData file;
                if (!UIUtils.IsWindows)
                {
                    var filePicker = DependencyService.Get<IDataFilePicker>();
                    file = await filePicker.PickDataFile();
                }
                else
                {
                    file = await CrossFilePicker.Current.PickFile();
                }

                // The check uses the exact runtime type, so a plain FilePickerData result is
                // rejected with a format message while any other FileData type continues.
                if (file != null && file.GetType() == typeof(FilePickerData))
                {
                    UIUtils.ShortToast(AppStrings.FilePickerFormatsFailed);
                    return;
                }

                // A null result, a missing name or zero bytes all end with the empty-file toast,
                // and the earlier pick is kept.
                if (file == null || string.IsNullOrEmpty(file.FileName) || file.DataArray == null || !file.DataArray.Any())
                {
                    UIUtils.ShortToast(AppStrings.Empty_file);
                    return;
                }

                ShowFileInfo(file);

            }
            catch
            {
                // Any exception while picking or reading is reported as a picker failure and
                // leaves the earlier pick as it was.
                UIUtils.ShortToast(AppStrings.FilePickerFaild);
            }
        }

        void ShowFileInfo(FileData filedata)
        {
            // MediaFile is not cleared here; setting SelectedType to OTHER is what makes submit
            // use this file.
            FileData = filedata;
            SelectedType = SelectedAttachmentType.OTHER;
            AttachmentImage.IsVisible = false;
            AttachmentFileName.IsVisible = true;
            AttachmentFileName.Text = AppStrings.FileNamePrefix + filedata.FileName;
        }

        async void PickFromGallery()
        {
            if (!await CommonUtils.RequestFilePermission())
            {
                UIUtils.ShortToast(AppStrings.NogalleryPerm);
                return;
            }
            // The plugin is initialized before its support flags are read.
            await CrossMedia.Current.Initialize();
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                UIUtils.ShortToast(AppStrings.NoGallaryAvail);
                return;
            }
            try
            {
                MediaFile file = await CrossMedia.Current.PickPhotoAsync();

                if (file == null)
                {
                    return;
                }
                ShowThumbnail(file);
            }
            catch
            {
                UIUtils.ShortToast(AppStrings.CantloadImages);
            }
        }

        async void PickFromCamera()
        {
            if (!await CommonUtils.RequestCameraPermission())
            {
                UIUtils.ShortToast(AppStrings.NoCameraPerm);
                return;
            }
            await CrossMedia.Current.Initialize();
            // Both a camera and photo-taking support are required.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                UIUtils.ShortToast(AppStrings.NoCameraAvail);
                return;
            }
            try
            {
                // Medium photo size keeps the captured image smaller than full resolution.
                var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    Directory = "Sample",
                    Name = "test.jpg",
                    PhotoSize = PhotoSize.Medium,
                });

                if (file == null)
                {
                    return;
                }
                ShowThumbnail(file);
            }
            catch (Exception)
            {
                UIUtils.ShortToast(AppStrings.CantloadImages);
            }
        }

        void ShowThumbnail(MediaFile file)
        {
            SelectedType = SelectedAttachmentType.IMAGE;
            AttachmentImageHolder.IsVisible = true;
            AttachmentImage.IsVisible = true;
            AttachmentFileName.IsVisible = false;
            // FromStream is given the GetStream method itself, so the image source opens its own
            // stream from the file when it loads.
            AttachmentImage.Source = ImageSource.FromStream(file.GetStream);
            // The previous image is disposed before the new one replaces it.
            if (MediaFile != null)
            {
                MediaFile.Dispose();
            }
            MediaFile = file;
        }

        /// <summary>
        /// Records which kind of pick submit should read. NONE holds only until the first
        /// successful pick.
        /// </summary>
        enum SelectedAttachmentType
        {
            NONE,
            IMAGE,
            OTHER,
        }
    }
}
