/*
 * Maps stored indices to fixed English labels for service nature, request type and machine type.
 * It also names the running platform and turns a 1-to-5 rating into localised text. EntryStatus
 * separately tracks an input field so that its Validation callback fires only after the user has
 * typed and then moved focus.
 */
using Dorbelia.Translations;
using Dorbelia.Utils.Extensions;
using Xamarin.Forms;

namespace Dorbelia.Utils
{

    public static class DataMap
    {
        static readonly string[] SERVICE_TYPE =
        {
            "Installation & Commissioning",
            "Warranty",
            "Out of Warranty",
            "Annual maintenance contract"
        };

        static readonly string[] MACHINE_TYPE =
        {
            "Domestic",
            "Commercial",
            "Industrial"
        };

        static readonly string[] PLATFORM_TYPE =
        {
            "Android",
            "IPhone",
            "Windows"
        };

        /// <summary>
        /// Filled from AppStrings once, at type initialisation.
        /// </summary>
        static readonly string[] RATING_DESC =
{
            AppStrings.Rating_desc_1,
            AppStrings.Rating_desc_2,
            AppStrings.Rating_desc_3,
            AppStrings.Rating_desc_4,
            AppStrings.Rating_desc_5
        };
        static readonly string[] REQUEST_TYPE =
        {
            "Abnormal Noise",
            "Motor Problem",
            "Seal Leakage",
            "Gasket Failure",
            "Electrical / Electronic Problem",
            "Low Discharge",
            "Low Pressure",
            "Transit Damage",
            "Wrong Supply",
            "Short Supply",
            "Not Known"
        };
        public static string GetSPServiceNature(int index)
        {
            return SERVICE_TYPE.ElementAtOrFirst(index);
        }
        public static string GetRequestType(int index)
        {
            return REQUEST_TYPE.ElementAtOrFirst(index);
        }
        public static string GetMachineType(int index)
        {
            return MACHINE_TYPE.ElementAtOrFirst(index);
        }


        /// <summary>
        /// Any platform other than Android and iOS, including UWP, reports as "Windows".
        /// </summary>
        public static string GetCurrentPlatform()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return PLATFORM_TYPE[0];
                case Device.iOS:
                    return PLATFORM_TYPE[1];
                default:
                    return PLATFORM_TYPE[2];
            }
        }

        /// <summary>
        /// Ratings are 1-based: 1 reads index 0 and 5 reads index 4, and anything outside 1 to 5
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static string GetRatingDescription(int rating)
        {
            return RATING_DESC[rating - 1];
        }
        
    }
    public class EntryStatus
    {
        bool Typed;
        bool FocusChanged;
        public void MarkTyped()
        {
            Typed = true;
            CheckAndInvoke();
        }

        public void MarkFocusChange()
        {
            // A focus change before any typing is ignored, so tabbing through an untouched field
            // never triggers validation.
            if (Typed)
            {
                FocusChanged = true;
            }
            CheckAndInvoke();
        }

        public void CheckAndInvoke()
        {
            // Once both flags are set, every later MarkTyped or MarkFocusChange fires Validation
            // again until Reset clears them.
            if (IsValid)
            {
                Validation?.Invoke();
            }
        }

        public void Reset()
        {
            FocusChanged = false;
            Typed = false;
        }

        public bool IsValid => Typed && FocusChanged;

        public System.Action Validation;
    }
}
