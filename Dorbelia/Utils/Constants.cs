/*
 * Shared limits for password length, mobile length and one-time codes, plus the product
 * identification choices.
 */
using Dorbelia.Translations;

namespace Dorbelia.Utils
{

    public static class Constants
    {
        public const int PASSWORD_MIN = 6;
        public const int MOBILE_NO_MIN = 10;
        public const int OTP_LENGTH = 4;
        public static readonly string[] IDENTIFICATION_TYPE = {"Serial No", "Warranty Card No", "Part No"};
    }
}
