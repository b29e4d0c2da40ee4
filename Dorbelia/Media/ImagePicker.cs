/*
 * Wraps the Media and Permissions plugins so a page can get one photo, either from the gallery or
 * from a new camera shot. Both methods follow the same order: check the runtime permission,
 * request it if it is not granted, alert and stop if it is still refused, initialize CrossMedia,
 * confirm the device supports the action, then run it. Every failure path shows a message through
 * UIUtils and returns null instead of throwing, so callers need a null check.
 */
using Dorbelia.Translations;
using Dorbelia.Utils;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dorbelia.Media
{
    public class ImagePicker
    {
        Page Page;

        public ImagePicker(Page page)
        {
            Page = page;
        }

        public async Task<MediaFile> PickFromGallery()
        {
            var perms = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
            if (perms != PermissionStatus.Granted)
            {
                // RequestPermissionsAsync returns a dictionary keyed by permission, so the Storage
                // result is read back out of it.
                var settingsResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                perms = settingsResults[Permission.Storage];
            }

            if (perms != PermissionStatus.Granted)
            {
                await UIUtils.ShowAlert(AppStrings.NoPermission, AppStrings.NoStoragePermission);
                return null;
            }

            // Initialize must finish before the support flags below are read.
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await UIUtils.ShowAlert(AppStrings.NoGallary, AppStrings.PhotoPickerNotSupported);
                return null;
            }

            MediaFile photo;
            // Any exception from the picker is caught after a generic error is shown, and the
            // method returns null, as it does when permission is refused.
            try
            {
               photo =  await CrossMedia.Current.PickPhotoAsync();
            }
            catch 
            {
               await UIUtils.ShowError(AppStrings.UnknownExceptionPickingImage);
               photo = null;
            }

            return photo;
        }
        
        public async Task<MediaFile> PickFromCamera()
        {
            //Get permission for camera if not granted, if denied show error
            var perms = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            if (perms != PermissionStatus.Granted)
            {
                var settingsResults = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);
                perms = settingsResults[Permission.Camera];
            }

            if (perms != PermissionStatus.Granted)
            {
                await UIUtils.ShowAlert(AppStrings.NoPermission, AppStrings.NoCameraPermssion);
                return null;
            }

            //Initialize photo plugin
            await CrossMedia.Current.Initialize();

            // If either flag is false, the method stops here with an alert and returns null.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await UIUtils.ShowAlert(AppStrings.NoCameraAvail, AppStrings.NoCamera);
                return null;
            }

            MediaFile photo;
            try
            {
                // Saves the photo under directory Sample with the fixed name test.jpg at medium
                // size.
                photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "Sample",
                    Name = "test.jpg",
                    PhotoSize = PhotoSize.Medium
                });
            }
            catch
            {
                await UIUtils.ShowError(AppStrings.UnknownException);
                photo = null;
            }

            return photo;
        }
    }
}
