/*
 * Takes a photo through the Media plugin, writes the given coordinates into the saved JPEG's GPS
 * EXIF tags, and returns the image with its file path. The coordinates pass from the call to the
 * tagging step through static fields.
 */
using Android.Media;
using Android.Runtime;
using Android.Util;
using Dorbelia.IoC;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using AMath = Java.Lang.Math;

namespace Dorbelia.Droid.IoC
{
    public class CameraProvider : ICameraProvider
    {
        private static double Latitude;
        private static double Longitude;
        private static TaskCompletionSource<CameraResult> tcs;

        public async Task<CameraResult> TakePictureAsync(double? latitude = null, double? longitude = null)
        {
            // A null coordinate becomes 0, which is tagged as 0/1,0/1,0/1000, with ref S or W
            // because the hemisphere tests are strictly greater than 0.
            Latitude = latitude.GetValueOrDefault();
            Longitude = longitude.GetValueOrDefault();
            var result = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions()
            {
                Directory = "Sample",
                Name = "test.jpg",
                PhotoSize = PhotoSize.Medium
            });

            // A null result from the plugin means no photo, so callers also get null.
            if (result == null)
            {
                return null;
            }

            var exif = new ExifInterface(result.Path);
            try
            {
                exif.SetAttribute(ExifInterface.TagGpsLatitude, ConvertToMinutes(Latitude));
                exif.SetAttribute(ExifInterface.TagGpsLatitudeRef, Latitude > 0 ? "N" : "S");
                exif.SetAttribute(ExifInterface.TagGpsLongitude, ConvertToMinutes(Longitude));
                exif.SetAttribute(ExifInterface.TagGpsLongitudeRef, Longitude > 0 ? "E" : "W");
                exif.SaveAttributes();
            }
            catch (Exception e)
            {
                // EXIF errors are only logged, and the photo is still returned.
                Log.Info(nameof(CameraProvider), e.Message);
            }

            return new CameraResult
            {
                Image = ImageSource.FromFile(result.Path),
                FileUri = result.Path
            };
        }

        /// <summary>
        /// Builds the EXIF rational degrees/minutes/seconds string from the absolute value, with
        /// seconds truncated to thousandths; for example, 10.5 gives "10/1,30/1,0/1000,". The sign
        /// is carried only by the ref tags.
        /// </summary>
        private static string ConvertToMinutes(double latitude)
        {
            latitude = AMath.Abs(latitude);
            int degree = (int)latitude;
            latitude *= 60;
            latitude -= (degree * 60.0);
            int minute = (int)latitude;
            latitude *= 60;
            latitude -= (minute * 60.0);
            int seconds = (int)(latitude * 1000);
            return degree + "/1," + minute + "/1," + seconds + "/1000,";
        }
    }
}
