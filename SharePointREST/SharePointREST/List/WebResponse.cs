/*
 * Carries the result of a call: Code 0 means success and 400 failure, Data holds the payload or
 * error body, and Message holds a readable summary.
 */
using Utils;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SharePointREST.Config;
using SharePointREST.Client;

namespace SharePointREST.List
{
    public class WebResponse
    {
        public const int CODE_SUCCESS = 0;
        public const int CODE_FAILURE = 400;

        public static WebResponse FAILURE_DEFAULT = new WebResponse
        {
            Code = CODE_FAILURE,
        };

        public object Data { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
        public VerificationStatus VerificationStatus { get; set; }

        public bool IsSuccess => Code == CODE_SUCCESS;
        /// <summary>
        /// These compare against two different values, so IsVerified and IsNotVerified can never
        /// both be true.
        /// </summary>
        public bool IsVerified => VerificationStatus == VerificationStatus.Verified;
        public bool IsNotVerified => VerificationStatus == VerificationStatus.NotVerified;


    }
}
