/*
 * Carries the outcome of an API call: a Code, optional Data, a message, a next value and a
 * verification status.
 */
namespace Dorbelia.Api
{
    public class WebResponse
    {
        public object Data { get; set; }

        public const int CODE_SUCCESS = 0;
        public const int CODE_FAILURE = 400;
        public const int CODE_RETRY = 401;

        public int Code { get; set; }
        public string Message { get; set; }

        public static WebResponse FAILURE_DEFAULT = new WebResponse { Code = WebResponse.CODE_FAILURE };

        public VerificationStatus VerificationStatus { get; set; }

        /// <summary>
        /// Compares against the literal 0, the value of CODE_SUCCESS; 400 and 401 both count as not
        /// successful.
        /// </summary>
        public bool IsSuccess { get { return this.Code == 0; } }
        public bool IsRetry { get { return this.Code == CODE_RETRY; } }

        public string Next { get; set; }

        public bool IsVerified { get { return VerificationStatus == VerificationStatus.Verified; } }
        public bool IsNotVerified { get { return VerificationStatus == VerificationStatus.NotVerified; } }
        public WebResponse()
        { }

    }
}
