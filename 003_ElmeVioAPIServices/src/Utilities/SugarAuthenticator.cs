/*
 * Obtains and caches an OAuth2 token so that RestSharp requests using this authenticator carry it
 * in their Authorization header. GetAccessToken reuses the cached access token while it is fresh
 * and trades the refresh token for a new one once it lapses. Otherwise it logs in with a username
 * and password read from ConstantsHelper, and each token it fetches is stored in the base class's
 * Token.
 */
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Authenticators.OAuth2;

namespace ElmeVio.APIServices.Utilities
{
    internal class SugarAuthenticator : OAuth2AuthorizationRequestHeaderAuthenticator
    {
        public bool Initialized { get; private set; }

        /// <summary>
        /// The base starts with an empty token and the OAuth token type, and GetAccessToken fills
        /// in Token later.
        /// </summary>
        public SugarAuthenticator(string baseUrl, string clientId, string clientSecret)
            : base("", "OAuth")
        {
            _baseUrl = baseUrl;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        internal async Task<string> GetAccessToken()
        {
            RestRequest request = new RestRequest(_authTokenUrl, Method.Get);

            // At first no response is cached and both expiry times are DateTime.MinValue, so the
            // first call falls through to the password login.
            if (_tokenResponse != null 
                && !string.IsNullOrWhiteSpace(_tokenResponse.AccessToken) 
                && DateTime.UtcNow < _accessExpiry)
            {
                return _tokenResponse.AccessToken;
            }
            else if(_tokenResponse != null
                && !string.IsNullOrWhiteSpace(_tokenResponse.RefreshToken)
                && DateTime.UtcNow >= _accessExpiry
                && DateTime.UtcNow < _refreshExpiry)
            {
                // use the refresh token to get a new token before falling back to the username based login.
                request.AddParameter("grant_type", "refresh_token");
                request.AddParameter("refresh_token", _tokenResponse.RefreshToken);
            }
            else
            {
                request.AddParameter("grant_type", "password");
                request.AddParameter("username", ConstantsHelper.GetConstant("sg_un"));
                request.AddParameter("password", ConstantsHelper.GetConstant("sg_p"));
            }

            try
            {
                // The token endpoint itself is called with HTTP basic authentication, using the
                // client ID and secret.
                RestClientOptions options = new RestClientOptions(_baseUrl)
                {
                    Authenticator = new HttpBasicAuthenticator(_clientId, _clientSecret)
                };

                using (RestClient client = new RestClient(options))
                {

                    SugarTokenResponse? tokenResponse = await client.PostAsync<SugarTokenResponse?>(request);


                    if (tokenResponse != null)
                    {
                        _tokenResponse = tokenResponse;
                        Token = tokenResponse?.AccessToken ?? string.Empty;

                        // 60 second head-room to auto-refresh if possible.
                        _accessExpiry = DateTime.UtcNow.AddSeconds(_tokenResponse.ExpiresIn - 60);
                        // Both expiries keep the same 60-second margin. For example, an ExpiresIn
                        // of 3600 counts as expired after 3540 seconds, and a value below 60 puts
                        // the expiry in the past, so the next call refreshes at once.
                        _refreshExpiry = DateTime.UtcNow.AddSeconds(_tokenResponse.RefreshExpiresIn - 60);

                        // Initialized is set only here and is not cleared when a later call fails.
                        Initialized = true;
                    }
                    else
                    {
                        // A null result keeps any earlier response, so the next call may still try
                        // that response's refresh token.
                        return string.Empty;
                    }


                    return _tokenResponse.AccessToken ?? string.Empty;
                }
            }
            catch
            {
                Token = string.Empty;
                // Dropping the response discards the refresh token, so the next call falls back
                // to password login.
                _tokenResponse = null;
            }

            return string.Empty;
        }

        #region Private Members

        private readonly string _baseUrl;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _authTokenUrl = "oauth2/token";

        private SugarTokenResponse? _tokenResponse;
        private DateTime _accessExpiry;
        private DateTime _refreshExpiry;

        #endregion
    }
}
