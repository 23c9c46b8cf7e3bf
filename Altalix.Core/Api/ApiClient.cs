/*
 * Wraps every call the desktop program makes to the mail server. Each public method builds a JSON
 * or multipart body. SendAsync joins AppState.BaseUrl with the path and adds the bearer token when
 * one is held. ReadAsync then turns the answer into its body text or an exception. Login alone
 * reads a refusal itself, turning a 401 into false; every other method lets ReadAsync's exception
 * reach its caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Altalix.Core.Api
{
    /// <summary>
    /// Read from /api/billing/status by Json.NET, which also matches names that differ only in
    /// case, so isVerified fills IsVerified; a field missing from the answer stays false.
    /// </summary>
    public class BillingStatus
    {
        public bool IsVerified { get; set; }
        public bool IsActive { get; set; }
    }

    public class ScanResult
    {
        public bool Ok { get; set; }
        public bool Safe { get; set; }
        public string? ScanToken { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Client of the mail server at AppState.BaseUrl. Bodies are JSON; calls marked (session) send
    /// the token that Login answered as "Authorization: Bearer". A refused call answers
    /// {"error": "..."} with a non-2xx status.
    ///   POST /api/login            {username, password}              -> {token, username, email}; 401 when refused
    ///   POST /api/logout           (session)
    ///   GET  /api/billing/status   (session)                         -> {isVerified, isActive}
    ///   POST /api/billing/checkout {username, email}                 -> {url}
    ///   POST /api/register         {username, email, password}
    ///   POST /api/forgot-password  {email}
    ///   POST /api/keys             (session) {publicKeyB64}
    ///   GET  /api/keys?email=      (session)                         -> {email, publicKeyB64}; 404 "No key found"
    ///   POST /api/invite           (session) {toEmail, subject}
    ///   POST /api/scan             (session) multipart field "file"  -> {ok, safe, scanToken, message}
    ///   POST /api/send             (session) SendWindow's payload
    ///   GET  /api/messages/{token}                                   -> {ok, ciphertext, iv, kemCiphertext, deleteSecret, senderUser, senderEmail}
    ///   POST /api/messages/{token}/consume {deleteSecret}
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// Shared by every request. The bearer token goes on each request message in SendAsync,
        /// never on this client's default headers, so emptying _sessionToken is enough to stop
        /// sending it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Empty means no session. Only Login sets it and only Logout clears it, and all windows
        /// share it because the class is static.
        /// </summary>
        private static string _sessionToken = "";

        public static async Task<bool> Login(string username, string password)
        {
            // SendAsync is used rather than CallAsync so that a 401 can be answered as false
            // instead of an exception; any other error status still throws inside ReadAsync below.
            using var response = await SendAsync(HttpMethod.Post, "/api/login", Json(new { username, password }));
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;

            var json = JObject.Parse(await ReadAsync(response));
            // Missing fields fall back rather than throw. No token leaves an empty string, so
            // later calls go without Authorization, and the username falls back to what was typed.
            _sessionToken = (string?)json["token"] ?? "";
            AppState.Username = (string?)json["username"] ?? username;
            AppState.Email = (string?)json["email"] ?? "";
            AppState.LoggedIn = true;
            return true;
        }

        public static async Task Logout()
        {
            // The finally clears the local session even when the server call throws, for example
            // with no network or on a 401; the exception still reaches the caller afterwards.
            try
            {
                await CallAsync(HttpMethod.Post, "/api/logout");
            }
            finally
            {
                _sessionToken = "";
                AppState.Username = "";
                AppState.Email = "";
                AppState.LoggedIn = false;
            }
        }

        public static async Task<BillingStatus> GetBillingStatus()
        {
            var text = await CallAsync(HttpMethod.Get, "/api/billing/status");
            // A body of the JSON literal null makes DeserializeObject return null, hence the
            // fallback with both flags false.
            return JsonConvert.DeserializeObject<BillingStatus>(text) ?? new BillingStatus();
        }

        public static async Task<string> CreateCheckoutSession(string username, string email)
        {
            var text = await CallAsync(HttpMethod.Post, "/api/billing/checkout", Json(new { username, email }));
            return (string?)JObject.Parse(text)["url"] ?? "";
        }

        public static async Task Register(string username, string email, string password)
        {
            await CallAsync(HttpMethod.Post, "/api/register", Json(new { username, email, password }));
        }

        public static async Task ForgotPassword(string email)
        {
            await CallAsync(HttpMethod.Post, "/api/forgot-password", Json(new { email }));
        }

        public static async Task PublishKyberKey(string publicKeyBase64)
        {
            await CallAsync(HttpMethod.Post, "/api/keys", Json(new { publicKeyB64 = publicKeyBase64 }));
        }

        public static async Task<(string email, string publicKeyB64)> GetKyberKeyByEmail(string email)
        {
            var text = await CallAsync(HttpMethod.Get, "/api/keys?email=" + Uri.EscapeDataString(email));
            var json = JObject.Parse(text);
            return ((string?)json["email"] ?? email, (string?)json["publicKeyB64"] ?? "");
        }

        public static async Task SendInviteEmail(string toEmail, string subject)
        {
            await CallAsync(HttpMethod.Post, "/api/invite", Json(new { toEmail, subject }));
        }

        public static async Task<ScanResult> ScanAttachmentAsync(byte[] fileBytes, string fileName)
        {
            var file = new ByteArrayContent(fileBytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            var form = new MultipartFormDataContent();
            // The part is named file, the field the server reads, and fileName goes into the
            // part's Content-Disposition.
            form.Add(file, "file", fileName);

            var text = await CallAsync(HttpMethod.Post, "/api/scan", form);
            return JsonConvert.DeserializeObject<ScanResult>(text) ?? new ScanResult();
        }

        public static async Task SendEmailPQ(object payload)
        {
            await CallAsync(HttpMethod.Post, "/api/send", Json(payload));
        }

        public static async Task<string> FetchEmailToken(string token)
        {
            // Returns the body unparsed; callers read its fields, ok among them, themselves.
            return await CallAsync(HttpMethod.Get, "/api/messages/" + Uri.EscapeDataString(token));
        }

        public static async Task ConsumeToken(string token, string deleteSecret)
        {
            await CallAsync(HttpMethod.Post, "/api/messages/" + Uri.EscapeDataString(token) + "/consume", Json(new { deleteSecret }));
        }

        private static HttpContent Json(object body)
        {
            // Json.NET keeps property names as written, so new { publicKeyB64 = key } becomes a
            // JSON object with the single field publicKeyB64.
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null)
        {
            // TrimEnd keeps a single slash between base and path: a base ending in / plus
            // /api/login still gives base/api/login.
            var request = new HttpRequestMessage(method, AppState.BaseUrl.TrimEnd('/') + path) { Content = content };

            if (!string.IsNullOrEmpty(_sessionToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);

            // The response is returned undisposed; Login and CallAsync own it and dispose it with
            // using.
            return await Http.SendAsync(request);
        }

        private static async Task<string> CallAsync(HttpMethod method, string path, HttpContent? content = null)
        {
            using var response = await SendAsync(method, path, content);
            return await ReadAsync(response);
        }

        /// <summary>
        /// Returns the body of a successful answer. Otherwise throws with the server's error text
        /// and the status code, e.g. "No key found for this email. (404)".
        /// </summary>
        private static async Task<string> ReadAsync(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return text;

            string? error = null;
            // A body that isn't a JSON object, such as an HTML page or an empty body, makes Parse
            // throw, and the catch leaves error null.
            try { error = (string?)JObject.Parse(text)["error"]; } catch { }

            // Without a usable error text the reason phrase is used instead, e.g. a plain 500
            // gives "Internal Server Error (500)".
            throw new Exception($"{(string.IsNullOrWhiteSpace(error) ? response.ReasonPhrase : error)} ({(int)response.StatusCode})");
        }
    }
}
