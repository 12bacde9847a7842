/*
 * Sends HTTP requests to a remote customer API and reads a JSON control response. All requests
 * share one static HttpClient. Both instance methods build a request, throw on a non-success
 * status, log any error with Serilog and rethrow it. GetUserInfoAsync posts a GUID with Basic
 * authentication and only logs the reply, while SendGetRequestWithBodyAsync returns the reply to
 * the caller. ParseControlResponse is static and stands alone, turning a response string into a
 * message and a flag.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Net;

namespace BackupService
{
    public class ApiClient
    {
        /// <summary>
        /// One static client serves every instance and call, so connections are reused across
        /// requests.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public async Task GetUserInfoAsync(string userGuid)
        {
            try
            {
                var url = "https://api.service-host.example/customer/GetModulesAndUsers";
                // Basic authentication expects the user:password pair as Base64 of its bytes, here
                // encoded as UTF-8.
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("API_USER:API_PASSWORD"));

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                var json = JsonConvert.SerializeObject(new { UserGUID = userGuid });
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await httpClient.SendAsync(request);
                // Any non-2xx status throws HttpRequestException, which the catch below logs with
                // the GUID and rethrows.
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();
                Log.Information("GetUserInfo Başarılı. Cevap: " + responseBody);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetUserInfo metodunda hata oluştu. UserGUID: " + userGuid);
                throw;
            }
        }

        public async Task<string> SendGetRequestWithBodyAsync(string url, string body, string authorization = null)
        {
            try
            {
                // The JSON body is attached to a GET request rather than a POST.
                var request = new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };

                if (!string.IsNullOrEmpty(authorization))
                {
                    // The value is added without header parsing, so the caller must pass the whole
                    // header value, such as a scheme followed by its token.
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }

                using var response = await httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();
                return responseBody;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SendGetRequestWithBodyAsync hata aldı. URL: " + url);
                throw;
            }
        }

        public static Tuple<string, bool> ParseControlResponse(string response)
        {
            try
            {
                JObject json = JObject.Parse(response);

                string message = json["message"]?.ToString();
                string value = json["value"]?.ToString();

                bool hasRemoteServer = false;
                bool hasDbBackup = false;

                // A missing or null value leaves both flags false. Matching is by case-sensitive
                // substring, so a value of "RemoteServer01;Other" still sets hasRemoteServer.
                if (value != null)
                {
                    hasRemoteServer = value.Contains("RemoteServer01");
                    hasDbBackup = value.Contains("HizDBYedek");
                }

                bool isEnabled = hasRemoteServer || hasDbBackup;

                return Tuple.Create(message, isEnabled);
            }
            catch (JsonReaderException jsonEx)
            {
                Log.Error(jsonEx, "Control Metodu: JSON parse hatası.");
                // Malformed JSON yields (null, false) instead of throwing, so callers see it as
                // not enabled, while other exceptions are rethrown.
                return Tuple.Create<string, bool>(null, false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Control Metodu: Beklenmedik hata.");
                throw;
            }
        }
    }
}
