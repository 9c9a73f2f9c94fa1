/*
 * Turns the outcome of a CGI call into one CGIResult. Each constructor handles one kind of
 * outcome: a JSON reply, a thrown exception, an HTTP error response or a cancellation. It fills
 * ErrorCode, Message, Information and the raw text. For a JSON reply, the "success" field chooses
 * between SUCCESS and failure. On failure, the numeric "error_code" is mapped through
 * ErrorCode_Converter and its raw value is kept in AdmErrorCode, which otherwise stays
 * int.MinValue.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace BaseCGI
{
    /// <summary>
    /// Values from SESSION_TIMEOUT on are numbered in sequence, so AUTHENTICATION_FAIL is 4 and
    /// UNDEFINED is 13.
    /// </summary>
    public enum CGIErrorCode : long
    {
        NETWORK_ERROR = -1,
        SUCCESS = 0,
        HTTP_CLIENT_ERROR = 1,
        EMPTY_RESULT = 2,
        SESSION_TIMEOUT = 3,
        AUTHENTICATION_FAIL,
        ACCOUNT_IS_DISABLED,
        ACCOUNT_IS_EXPIRED,
        NO_AVAILABLE_DATA,
        NEED_VERIFY_CODE,
        TLS_VERSION_NOT_SUPPORT,
        ACCOUNT_IS_DIFFERENT,
        CGI_NO_RESPONSE,
        CAN_NOT_APPLY_SETTING,
        UNDEFINED
    }

    public class CGIResult
    {
        public dynamic JsonData { get; private set; }
        public CGIErrorCode ErrorCode { get; private set; }
        public int AdmErrorCode { get; private set; }
        public string Message { get; set; }
        public object Information { get; set; }
        public string JsonText { get; set; }
        public string RequestUrl { get; set; }

        /// <summary>
        /// The state before any response is EMPTY_RESULT, with int.MinValue marking that no server
        /// error code was read.
        /// </summary>
        public CGIResult()
        {
            JsonData = null;
            ErrorCode = CGIErrorCode.EMPTY_RESULT;
            AdmErrorCode = int.MinValue;
            Message = null;
            Information = null;
            JsonText = "";
            RequestUrl = null;
        }
        public CGIResult(bool cancel)
        {
            if (cancel)
            {
                JsonData = null;
                ErrorCode = CGIErrorCode.CGI_NO_RESPONSE;
                AdmErrorCode = int.MinValue;
                Message = "CGI no response, AES should check again later.";
                Information = null;
                JsonText = "";
                RequestUrl = null;
            }
        }
        /// <summary>
        /// JsonText is set first so the raw reply is kept even when parsing fails, which ends at
        /// EMPTY_RESULT with the exception in Information.
        /// </summary>
        public CGIResult(string strJson)
        {
            JsonText = strJson;

            // Get json data
            try
            {
                JsonData = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(strJson);
            }
            catch (Exception e)
            {
                ErrorCode = CGIErrorCode.EMPTY_RESULT;
                Information = e;
                return;
            }

            // Get return value
            var result = false;
            // A missing "success" key or an unconvertible value throws, and any parsed object then
            // counts as SUCCESS; a null JsonData falls through to the failure path instead.
            try
            {
                result = Convert.ToBoolean(JsonData["success"]);
            }
            catch (Exception)
            {
                if (JsonData != null)
                {
                    ErrorCode = CGIErrorCode.SUCCESS;
                    Message = null;
                    return;
                }
            }

            // Success
            if (result)
            {
                ErrorCode = CGIErrorCode.SUCCESS;
                Message = null;
                return;
            }

            // Fail
            ErrorCode = CGIErrorCode.UNDEFINED;
            // UNDEFINED is set first so it remains if the lookup throws. For example,
            // {"success":false,"error_code":5001,"error_msg":"x"} gives AUTHENTICATION_FAIL,
            // AdmErrorCode 5001 and Message "x".
            try
            {
                ErrorCode = ErrorCode_Converter(JsonData["error_code"]);
                AdmErrorCode = Convert.ToInt32(TryGetValue(JsonData, "error_code", 0));
                Message = JsonData["error_msg"];
            }
            catch
            {
                Message = null;
                Information = null;
                JsonText = "";
                AdmErrorCode = int.MinValue;
            }
        }
        /// <summary>
        /// Exceptions whose message mentions SSL/TLS become TLS_VERSION_NOT_SUPPORT, and every
        /// other exception becomes NETWORK_ERROR.
        /// </summary>
        public CGIResult(Exception e)
        {
            if (e.Message.Contains("SSL/TLS"))
            {
                JsonData = null;
                ErrorCode = CGIErrorCode.TLS_VERSION_NOT_SUPPORT;
                Message = e.Message;
                Information = e;
                JsonText = "";
                AdmErrorCode = int.MinValue;
                return;
            }

            JsonData = null;
            ErrorCode = CGIErrorCode.NETWORK_ERROR;
            Message = e.Message;
            Information = e;
            JsonText = "";
            AdmErrorCode = int.MinValue;
        }
        public CGIResult(HttpResponseMessage result)
        {
            JsonData = null;
            ErrorCode = CGIErrorCode.HTTP_CLIENT_ERROR;
            // A 404 status, for example, gives "HTTP Client:404 NotFound".
            Message = string.Format("HTTP Client:{0} {1}", (int)result.StatusCode, result.StatusCode.ToString());
            Information = result;
            JsonText = "";
            AdmErrorCode = int.MinValue;
        }

        // Convert methods
        public CGIErrorCode ErrorCode_Converter(long eCode)
        {
            // Server codes outside the table, such as 5004, map to UNDEFINED; the table is rebuilt
            // on every call.
            var table = new Dictionary<long, CGIErrorCode>()
            {
                {5000, CGIErrorCode.SESSION_TIMEOUT },
                {5001, CGIErrorCode.AUTHENTICATION_FAIL },
                {5002, CGIErrorCode.ACCOUNT_IS_DISABLED },
                {5003, CGIErrorCode.ACCOUNT_IS_EXPIRED},
                {5005, CGIErrorCode.NO_AVAILABLE_DATA},
                {5034, CGIErrorCode.NEED_VERIFY_CODE},
                {5401, CGIErrorCode.CAN_NOT_APPLY_SETTING},

                // Special
                {8, CGIErrorCode.TLS_VERSION_NOT_SUPPORT},
                {9, CGIErrorCode.CGI_NO_RESPONSE},
                {-1, CGIErrorCode.NETWORK_ERROR}
            };
            if (table.ContainsKey(eCode))
                return table[eCode];
            else
                return CGIErrorCode.UNDEFINED;
        }

        // methods
        public dynamic TryGetValue(dynamic jsonData, string key, dynamic defaultValue = null)
        {
            dynamic value = null;
            // Returns defaultValue both when the key maps to null and when the lookup throws, as
            // with a missing dictionary key.
            try
            {
                value = jsonData[key];
                if (value == null)
                {
                    value = defaultValue;
                }
                return value;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
