/*
 * Looks up the newest firmware file for a printer model through a token-protected web API and
 * returns the text after the last hyphen in its file name. The base URL and credentials come from
 * ConstantsHelper keys. GetLatestFirmware reuses a cached bearer token until its locally computed
 * expiry; otherwise it POSTs the credentials for a new one. It then GETs the firmware list and
 * picks the first prn entry. Any failure along the way gives an empty string.
 */
using ElmeVio.APIServices.Interfaces;
using ElmeVio.APIServices.Response_Objects;
using ElmeVio.APIServices.Utilities;
using System.Diagnostics;
using System;
using RestSharp;

namespace ElmeVio.APIServices
{
    public class HKWebAPIService : IHKWebAPIService
    {
        private static string _baseUrl = String.Empty;
        private RestClient Client;
        private RestClientOptions ClientOptions;

        private string _token = string.Empty;
        /// <summary>
        /// The expiry starts at MinValue, so the first GetLatestFirmware call always authenticates.
        /// </summary>
        private DateTime _tokenExpiration = DateTime.MinValue;

        public HKWebAPIService()
        {
            _baseUrl = ConstantsHelper.GetConstant("hk_ur");

            ClientOptions = new RestClientOptions(_baseUrl);

            Client = new RestClient(ClientOptions);
        }

        private async Task<string> GetAuthToken()
        {
            RestRequest request = new("connect_v2", Method.Post);
            SetRequestHeaders(request);

            var HKAuthRequestRecord = new { username = ConstantsHelper.GetConstant("hk_un"), password = ConstantsHelper.GetConstant("hk_p") };
            request.AddJsonBody(HKAuthRequestRecord);

            var response = await Client.ExecuteAsync<HKTokenResponse>(request);

            if (response.IsSuccessful && response.Data?.Token != null)
            {
                // The expiry is set to 30 minutes after receipt on the local clock, not read from
                // the response.
                _tokenExpiration = DateTime.UtcNow.AddMinutes(30);
                return response.Data.Token;
            }

            Trace.WriteLine($"Token request failed: {response.StatusCode} {response.ErrorMessage} {response.Content}");
            return string.Empty;
        }

        private void SetRequestHeaders(RestRequest request)
        {
            request.AddHeader("User-Agent", "RestSharp/112.0.0.0");
            request.AddHeader("Accept-Encoding", "gzip, deflate, br");
            request.AddHeader("Connection", "keep-alive");
        }

        /// <summary>
        /// Retrieves the latest firmware version for the specified printer model.
        /// </summary>
        public async Task<string> GetLatestFirmware(string baseModelName)
        {
            if (string.IsNullOrWhiteSpace(baseModelName))
                return string.Empty;

            // Re-authenticates when the expiry has passed or no token is cached. If the token
            // request fails, the method returns empty without calling the firmware endpoint.
            if (DateTime.UtcNow >= _tokenExpiration || string.IsNullOrEmpty(_token))
            {
                _token = await GetAuthToken();
                if (string.IsNullOrEmpty(_token))
                    return string.Empty;
            }

            // The model name is URL-escaped, so spaces or slashes stay inside a single path
            // segment.
            RestRequest request = new($"firmware/{Uri.EscapeDataString(baseModelName)}", Method.Get);
            SetRequestHeaders(request);
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Authorization", $"Bearer {_token}");

            var response = await Client.ExecuteAsync<HKLatestFirmwareResponse>(request);
            if (!response.IsSuccessful)
                return string.Empty;

            // The extension must equal prn exactly: case-sensitive and without a dot. The first
            // match wins.
            var firmwareFile = response.Data?.Firmware?.FirstOrDefault(f => f.Extension == "prn");

            // For a file name PX10-2.31 the result is 2.31. A name without hyphens is returned
            // whole.
            return firmwareFile?.FileName?.Split('-').Last() ?? string.Empty;
        }
    }
}
