/*
 * Defines the result codes, grouped as 0 to 2 for general outcomes, the 100s for accounts and the
 * 200s for authentication, and a result object that pairs a code with an optional JSON payload.
 */
using Newtonsoft.Json.Linq;

namespace GuardianLocalServerSrvc
{
    public enum ErrorCode
    {
        SUCCESS = 0,
        InvalidRequestData = 1,
        InternalServerError = 2,
        ACCOUNT_DUPLICATE = 100,
        ACCOUNT_ADD_FAILED = 101,
        AUTH_SUCCESS = 200,
        AUTH_FAILED = 201,
        AUTH_CANCELED = 202,
        AUTH_TIMEOUT = 203,
        AUTH_NOCHANNEL = 204,
        AUTH_UNKNOWN = 205
    }

    // The answer to every request: {"rcod": <number>, "data": {...}}
    public class BaseResult
    {
        public ErrorCode rcod;
        public JObject data;

        public override string ToString()
        {
            // For example, AUTH_FAILED with no data prints "rcod: 201 (AUTH_FAILED), data: null".
            return "rcod: " + (int)rcod + " (" + rcod + "), data: " + (data?.ToString() ?? "null");
        }
    }
}
