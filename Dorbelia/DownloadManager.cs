/*
 * Downloads, opens, views and shares files identified by a download link, using platform helpers
 * from DependencyService: IFileDownloadProvider everywhere except UWP, and
 * IAsyncFileDownloadProvider on UWP, where each entry point branches first. The helper maps the
 * link to a local location or file name. StartDownloadFile calls FileApi.DownloadFile only when no
 * local copy exists, saves the bytes, then opens the file unless CancelFileOpenAction is set. View
 * and share never download. A missing helper, a failed download or an absent file is reported with
 * a short toast instead of an exception.
 */
using Dorbelia;
using Plugin.FilePicker.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dorbelia
{
    public class DownloadManager
    {
        /// <summary>
        /// When true, both download methods still fetch and save the file but skip opening it;
        /// nothing in this class resets it.
        /// </summary>
        public bool CancelFileOpenAction { get; set; }

        /// <summary>
        /// Holds the path from the last view or share call.
        /// </summary>
        private string DownloadLocation;

        /// <summary>
        /// Makes sure a local copy exists, then opens it. The first call for a link downloads and
        /// saves the file; a later call finds it through IsDownloaded and goes straight to
        /// OpenFile.
        /// </summary>
        public async Task StartDownloadFile(string downloadLink)
        {
            // UWP uses the async provider, so the whole flow is handed off and this method returns
            // before asking for IFileDownloadProvider.
            if (Device.RuntimePlatform == Device.UWP)
            {
                await StartDownloadFileUWP(downloadLink);
                return;
            }

            var DownloadHelper = DependencyService.Get<IFileDownloadProvider>();

            // A null helper means no platform implementation is registered; the user gets a toast
            // and nothing is downloaded.
            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return;
            }

            // This one location is used for the existence check, the save and the open, so all
            // three refer to the same file.
            var downloadLocation = DownloadHelper.GetFileLocation(downloadLink);

            if (!IsDownloaded(downloadLocation))
            {
                var attachmentFile = await FileApi.DownloadFile(downloadLink);
                // The call must succeed and return non-null data, which is then treated as a byte
                // array.
                if (attachmentFile.IsSuccess && attachmentFile.Data != null)
                {
                    DownloadHelper.SaveFile(downloadLocation, (byte[])attachmentFile.Data);
                }
                else
                {
                    // Returning here means nothing is saved and nothing is opened after a failed
                    // download.
                    Utils.UIUtils.ShortToast(Translations.AppStrings.Server_Error);
                    return;
                }
            }
            if (!CancelFileOpenAction)
            {
                DownloadHelper.OpenFile(downloadLocation);
            }
        }

        /// <summary>
        /// Follows the same steps as StartDownloadFile, but every storage call is awaited and keyed
        /// by a file name instead of a full location.
        /// </summary>
        public async Task StartDownloadFileUWP(string downloadLink)
        {
            var DownloadHelper = DependencyService.Get<IAsyncFileDownloadProvider>();
            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return;
            }
            string fileName = DownloadHelper.GetFileName(downloadLink);
            var isFileExist = await DownloadHelper.IsFileExist(fileName);

            if (!isFileExist)
            {
                var attachmentFile = await FileApi.DownloadFile(downloadLink);
                if (attachmentFile.IsSuccess && attachmentFile.Data != null)
                {
                    await DownloadHelper.SaveFile(fileName, (byte[])attachmentFile.Data);
                }
                else
                {
                    Utils.UIUtils.ShortToast(Translations.AppStrings.Server_Error);
                    return;
                }
            }
            if (!CancelFileOpenAction)
            {
                await DownloadHelper.OpenFile(fileName);
            }
        }


        /// <summary>
        /// Opens only a file that is already downloaded and never fetches one. It stores the
        /// resolved path in DownloadLocation and shows AttachmentViewAlert when there is no local
        /// copy.
        /// </summary>
        public async Task ViewFile(string downloadLink)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                // ViewFileInUWP returns void, so it is not awaited here; ViewFile's task completes
                // as soon as that method reaches its first await.
                ViewFileInUWP(downloadLink);
                return;
            }

            var DownloadHelper = DependencyService.Get<IFileDownloadProvider>();

            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return;
            }

            DownloadLocation = DownloadHelper.GetFileLocation(downloadLink);
            if (IsDownloaded(DownloadLocation))
            {
                DownloadHelper.OpenFile(DownloadLocation);
            }
            else
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.AttachmentViewAlert);
            }
        }

        /// <summary>
        /// UWP counterpart of ViewFile: it checks the file name asynchronously, then opens the file
        /// or shows the toast.
        /// </summary>
        private async void ViewFileInUWP(string downloadLink)
        {
            var DownloadHelper = DependencyService.Get<IAsyncFileDownloadProvider>();

            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return;
            }

            var _fileName = DownloadHelper.GetFileName(downloadLink);
            var isFileExist = await DownloadHelper.IsFileExist(_fileName);

            if (isFileExist)
                await DownloadHelper.OpenFile(_fileName);
            else
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.AttachmentViewAlert);
            }
        }


        /// <summary>
        /// Mirrors ViewFile, but calls ShareFile and shows AttachmentShareAlert when the file has
        /// not been downloaded.
        /// </summary>
        public async Task ShareDownloadedFile(string downloadLink)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                await ShareDownloadedFileUWP(downloadLink);
                return;
            }

            var DownloadHelper = DependencyService.Get<IFileDownloadProvider>();

            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return;
            }

            DownloadLocation = DownloadHelper.GetFileLocation(downloadLink);
            if (IsDownloaded(DownloadLocation))
            {
                DownloadHelper.ShareFile(DownloadLocation);
            }
            else
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.AttachmentShareAlert);
            }
        }

        public async Task ShareDownloadedFileUWP(string downloadLink)
        {
            var DownloadHelper = DependencyService.Get<IAsyncFileDownloadProvider>();

            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return;
            }

            var _fileName = DownloadHelper.GetFileName(downloadLink);
            var isFileExist = await DownloadHelper.IsFileExist(_fileName);

            if (isFileExist)
                DownloadHelper.ShareFile(_fileName);
            else
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.AttachmentShareAlert);
            }
        }

        /// <summary>
        /// Blocks on PCLStorage's CheckExistsAsync through .Result and compares the result's string
        /// form with "NotFound", so any other value counts as present. Any exception, including one
        /// wrapped by .Result, gives false.
        /// </summary>
        public bool IsDownloaded(string location)
        {
            try
            {
                var isExist = PCLStorage.FileSystem.Current.LocalStorage.CheckExistsAsync(location).Result;
                return !isExist.ToString().Equals("NotFound");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A static check that needs no instance. It resolves the link the same way the download
        /// methods do, so it agrees with where they save files.
        /// </summary>
        public static async Task<bool> IsAttachmentDownloadedByLink(string downloadLink)
        {
            if (Device.RuntimePlatform == Device.UWP)
            {
                return await IsAttachmentDownloadedInUWPByLink(downloadLink);
            }

            var DownloadHelper = DependencyService.Get<IFileDownloadProvider>();

            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                // Returning false after the toast means callers cannot tell a missing helper apart
                // from a missing file.
                return false;
            }

            var downloadLocation = DownloadHelper.GetFileLocation(downloadLink);
            // Repeats IsDownloaded's check inline, because that method is an instance member and
            // cannot be called from this static one.
            try
            {
                var isExist = PCLStorage.FileSystem.Current.LocalStorage.CheckExistsAsync(downloadLocation).Result;
                return !isExist.ToString().Equals("NotFound");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the provider's answer directly, with no try/catch, so an exception from
        /// IsFileExist propagates to the caller.
        /// </summary>
        private static async Task<bool> IsAttachmentDownloadedInUWPByLink(string downloadLink)
        {
            var DownloadHelper = DependencyService.Get<IAsyncFileDownloadProvider>();

            if (DownloadHelper == null)
            {
                Utils.UIUtils.ShortToast(Translations.AppStrings.FunctionalityNotImplemented);
                return false;
            }

            string _fileName = DownloadHelper.GetFileName(downloadLink);
            return await DownloadHelper.IsFileExist(_fileName);
        }
    }
}
