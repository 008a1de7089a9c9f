using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Correction.Exception;
using Correction.Helpers;
using Newtonsoft.Json;

namespace Correction.Taxcom
{
    /// <summary>
    /// Single client for the Taxcom API (version 2). All calls go through Instance and share one
    /// session token.
    /// </summary>
    public class TaxcomApi
    {
        /// <summary>
        /// Session token returned by LoginAsync. Null or empty means the next API call logs in first.
        /// </summary>
        private string? sessionToken;

        private TaxcomApi()
        {
        }

        public async Task<LoginResponse> LoginAsync()
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Integrator-ID", Config.Instance.TaxcomIntegratorId);
                var loginRequest = new LoginRequest { Login = Config.Instance.TaxcomLogin, Password = Config.Instance.TaxcomPassword };
                var content = new StringContent(JsonConvert.SerializeObject(loginRequest), Encoding.UTF8, "application/json");

                var httpResponse = await client.PostAsync($"{Config.Instance.TaxcomApiBaseUrl}/API/v2/Login", content);
                var loginResponse = await httpResponse.ReadJsonAsync<LoginResponse>();

                Console.WriteLine("Авторизация пройдена успешно");

                return loginResponse;
            }
        }

        /// <summary>
        /// On 401 the token is dropped and the call is made once more after a fresh login.
        /// </summary>
        private async Task<TResponse> CallApiWithAuthRetry<TResponse>(string url)
        {
            try
            {
                return await CallApi<TResponse>(url);
            }
            catch (HttpResponseException x) when (x.Response.StatusCode == HttpStatusCode.Unauthorized)
            {
                sessionToken = null;
                try
                {
                    return await CallApi<TResponse>(url);
                }
                catch (HttpResponseException xx) when (xx.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    sessionToken = null;
                    throw;
                }
            }
        }

        private async Task<TResponse> CallApi<TResponse>(string url)
        {
            if (string.IsNullOrEmpty(sessionToken))
                sessionToken = (await LoginAsync()).SessionToken;

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Session-Token", sessionToken);
                var httpResponse = await client.GetAsync(url);
                return await httpResponse.ReadJsonAsync<TResponse>();
            }
        }

        /// <summary>
        /// One page (from 1) of the documents of a shift
        /// </summary>
        public Task<DocumentListResponse> GetDocuments(string fn, int shift, int page)
        {
            return CallApiWithAuthRetry<DocumentListResponse>(
                $"{Config.Instance.TaxcomApiBaseUrl}/API/v2/DocumentList?fn={fn}&shift={shift}&pn={page}");
        }

        public Task<DocumentInfoResponse> GetDocumentInfo(string fn, int fd)
        {
            return CallApiWithAuthRetry<DocumentInfoResponse>(
                $"{Config.Instance.TaxcomApiBaseUrl}/API/v2/DocumentInfo?fn={fn}&fd={fd}");
        }

        public static TaxcomApi Instance = new TaxcomApi();
    }
}
