/*
 * Sends SMS, login, password and account requests to an authentication service as JSON over one
 * shared HttpClient. Each public method trims and packs its arguments into an anonymous object and
 * hands it to SendAsync. SendAsync adds an Authorization header when a token is given and throws
 * PluginAuthApiException on a non-success status. Otherwise it deserializes the body. The service
 * root comes from an environment variable when set, else a built-in default, and is always
 * followed by /auth/guide.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ModelingCommands
{
    internal sealed class PluginAuthClient
    {
        // 服务根地址：环境变量 MODELING_COMMANDS_AUTH_BASE_URL（服务根，不含 /auth/guide）优先，否则使用默认地址
        private static string ApiBaseUrl => (Environment.GetEnvironmentVariable("MODELING_COMMANDS_AUTH_BASE_URL")?.Trim().TrimEnd('/') is { Length: > 0 } env ? env : "https://rhino.auth-service.example") + "/auth/guide";

        /// <summary>
        /// One client for all calls, with a 12-second timeout and a fixed User-Agent set once at
        /// creation.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = CreateHttpClient();

        public async Task<PluginSendSMSResponse> SendSMSAsync(string phone)
        {
            var payload = new { phone = (phone ?? string.Empty).Trim() };
            return await SendAsync<PluginSendSMSResponse>(HttpMethod.Post, "/send-sms", payload).ConfigureAwait(false);
        }

        public async Task<PluginAuthLoginResponse> LoginAsync(string phone, string verificationId, string code)
        {
            var payload = new
            {
                phone = (phone ?? string.Empty).Trim(),
                verificationId = (verificationId ?? string.Empty).Trim(),
                code = (code ?? string.Empty).Trim()
            };

            return await SendAsync<PluginAuthLoginResponse>(HttpMethod.Post, "/login", payload).ConfigureAwait(false);
        }

        public async Task<PluginAuthLoginResponse> PasswordLoginAsync(string phone, string password)
        {
            var normalizedPhone = (phone ?? string.Empty).Trim();
            // The phone number is sent under both the account and phone keys.
            var payload = new
            {
                account = normalizedPhone,
                phone = normalizedPhone,
                password = (password ?? string.Empty).Trim()
            };

            return await SendAsync<PluginAuthLoginResponse>(HttpMethod.Post, "/password-login", payload).ConfigureAwait(false);
        }

        public async Task<PluginGuideAccountResponse> GetCurrentAccountAsync(string accessToken, string tokenType)
        {
            return await SendAsync<PluginGuideAccountResponse>(HttpMethod.Get, "/me", payload: null, accessToken, tokenType).ConfigureAwait(false);
        }

        public async Task<PluginGuideAccountResponse> SetPasswordAsync(string accessToken, string tokenType, string currentPassword, string newPassword)
        {
            // The password values are passed untrimmed, only null-coalesced.
            var payload = new
            {
                currentPassword = currentPassword ?? string.Empty,
                newPassword = newPassword ?? string.Empty
            };

            return await SendAsync<PluginGuideAccountResponse>(HttpMethod.Post, "/set-password", payload, accessToken, tokenType).ConfigureAwait(false);
        }

        public async Task LogoutAsync(string accessToken, string tokenType)
        {
            await SendAsync<object>(HttpMethod.Post, "/logout", payload: null, accessToken, tokenType).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns default, null for reference types, when T is object or the body is blank, so
        /// callers of the typed methods can receive null.
        /// </summary>
        private static async Task<T?> SendAsync<T>(HttpMethod method, string relativePath, object? payload, string accessToken = "", string tokenType = "")
        {
            // ApiBaseUrl is re-read here on every call. A trailing slash in the environment value
            // is trimmed so exactly one slash precedes auth/guide, and a blank value falls back to
            // the default.
            var requestUrl = ApiBaseUrl + relativePath;

            using var request = new HttpRequestMessage(method, requestUrl);
            if (payload != null)
            {
                var json = JsonConvert.SerializeObject(payload);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                // The token type defaults to Bearer when blank, e.g. token "abc" with type ""
                // gives the header "Bearer abc".
                request.Headers.Authorization = new AuthenticationHeaderValue(NormalizeTokenType(tokenType), accessToken.Trim());
            }

            using var response = await SharedHttpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The body is read before the status check so the error text can go into the
            // exception.
            if (!response.IsSuccessStatusCode)
            {
                throw BuildApiException(response.StatusCode, body);
            }

            // object marks calls whose reply is ignored, such as logout; their body is not parsed.
            if (typeof(T) == typeof(object))
            {
                return default;
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(body);
        }

        private static Exception BuildApiException(HttpStatusCode statusCode, string body)
        {
            var message = string.Empty;
            var code = string.Empty;

            // The message takes detail, then error, then message, each only if non-blank; the code
            // is taken separately.
            try
            {
                var errorPayload = JsonConvert.DeserializeObject<PluginApiErrorResponse>(body);
                if (errorPayload != null)
                {
                    message = errorPayload.detail ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = errorPayload.error ?? string.Empty;
                    }
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = errorPayload.message ?? string.Empty;
                    }
                    code = errorPayload.code ?? string.Empty;
                }
            }
            catch
            {
                // ignore parse errors and fallback to raw body
            }

            // Unparsable or empty error fields fall back to the raw body, and an empty body to a
            // fixed failure text.
            if (string.IsNullOrWhiteSpace(message))
            {
                message = string.IsNullOrWhiteSpace(body)
                    ? "接口调用失败"
                    : body;
            }

            return new PluginAuthApiException((int)statusCode, code, message);
        }

        private static string NormalizeTokenType(string tokenType)
        {
            return string.IsNullOrWhiteSpace(tokenType)
                ? "Bearer"
                : tokenType.Trim();
        }

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ModelingCommands-PluginAuth/2.1");
            return client;
        }
    }

    internal sealed class PluginAuthApiException : Exception
    {
        public int StatusCode { get; }
        public string Code { get; }

        public PluginAuthApiException(int statusCode, string code, string message)
            : base(message)
        {
            StatusCode = statusCode;
            // A null code is stored as empty so callers can compare it without null checks.
            Code = code ?? string.Empty;
        }
    }
}
