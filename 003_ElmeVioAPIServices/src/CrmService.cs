/*
 * Sends hand-built JSON queries to a CRM REST API over RestSharp and maps the replies to serial,
 * error-code, model, solution and search records. The constructor takes the base URL from
 * ELMEVIO_CRM_URL or a built-in default, creates the authenticator and the client, and starts a
 * background token fetch that raises InitializationComplete when it finishes. Every request method
 * follows the same path: escape values with JsonEscape, call SetRequestHeaders (which awaits an
 * access token), attach the body, execute a GET and read the typed result. When the response is
 * missing or unsuccessful, the methods return empty lists or new objects rather than null.
 */
using ElmeVio.APIServices.Interfaces;
using RestSharp;
using RestSharp.Interceptors;
using ElmeVio.APIServices.Utilities;
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;

namespace ElmeVio.APIServices
{
    /// <summary>
    /// All exceptions should fail silently and return empty or null results.
    /// Or a custom error message if appropriate.
    /// </summary>
    public class CrmService : ICrmService
    {
        private RestClient Client;
        private RestClientOptions ClientOptions;

        /// <summary>
        /// The authenticator serves as the client's Authenticator. SetRequestHeaders also asks it
        /// directly for the OAuth-Token value, and its Initialized flag backs CheckInitialization.
        /// </summary>
        private SugarAuthenticator? _sugarAuthenticator;
        private readonly string? _clientId = "sugar";
        private readonly string? _clientSecret = string.Empty;

        /// <summary>
        /// This field is static, so the URL set by the most recently constructed instance is the
        /// value every instance sees.
        /// </summary>
        private static string _baseUrl = String.Empty;

        /// <summary>
        /// Raised from the background initialization once the first token request completes, on a
        /// thread-pool thread. A handler attached after that point is not called, so
        /// CheckInitialization is the value to poll instead.
        /// </summary>
        public event EventHandler? InitializationComplete;

        public CrmService()
        {
            // If the variable is unset, the default base URL is used. Each request's relative
            // resource path is resolved against this URL.
            _baseUrl = Environment.GetEnvironmentVariable("ELMEVIO_CRM_URL") ?? "https://crm.example/rest/v11/";
            _sugarAuthenticator = new SugarAuthenticator(_baseUrl,
                _clientId,
                _clientSecret);

            ClientOptions = new RestClientOptions(_baseUrl)
            {
                Authenticator = _sugarAuthenticator
            };
            Client = new RestClient(ClientOptions);

            // Started without awaiting, so the constructor returns at once. Requests do not depend
            // on it finishing, because SetRequestHeaders awaits GetAccessToken on its own.
            Task.Run(InitializeApi);
        }
        /// <summary>
        /// Being async void, this method cannot be awaited. InitializationComplete is the only
        /// signal that the first token request has finished.
        /// </summary>
        private async void InitializeApi()
        {
            await _sugarAuthenticator.GetAccessToken();

            // Raise initialization complete.
            InitializationComplete?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Adds the fixed header set plus the current OAuth-Token to one request. It must run
        /// before ExecuteAsync, and because it awaits the authenticator, each request first waits
        /// on a token lookup.
        /// </summary>
        private async Task SetRequestHeaders(RestRequest request)
        {
            request.AddHeader("Authorization", "bearer");
            request.AddHeader("OAuth-Token", await _sugarAuthenticator.GetAccessToken());
            request.AddHeader("User-Agent", "RestSharp/110.2.0.0");
            request.AddHeader("Accept-Encoding", "gzip, deflate, br");
            request.AddHeader("Connection", "keep-alive");
            request.AddHeader("input-type", "JSON");

             // Just before deserialization, the interceptor overwrites the response content type
             // with application/json. RestSharp then parses the body as JSON whatever content type
             // the server reports.
             request.Interceptors = [new CompatibilityInterceptor()
            {
                OnBeforeDeserialization = resp =>
                {
                    resp.ContentType = "application/json";
                }
            }];
        }

        private static string JsonEscape(string? value)
        {
            return JsonEncodedText.Encode(value ?? string.Empty).ToString();
        }

        /// <summary>
        /// True only when the authenticator exists and reports Initialized and the client has been
        /// created. The check does not start a token request itself.
        /// </summary>
        public bool CheckInitialization()
        {
            return _sugarAuthenticator != null && _sugarAuthenticator.Initialized && Client != null;
        }

        /// <summary>
        /// Requests information (potentially) associated with a collection of serial numbers.
        /// Returns an empty list on failure.
        /// </summary>
        public async Task<List<IPrinterSerialRecord>> SerialCheckRequest(string[] theSerialNumbers)
        {
            List<IPrinterSerialRecord> printerRecords = [];
            PrinterResponseList? responseList = new PrinterResponseList();

            // Create body for multi-check request.
            var body = "{\"Serial_Numbers\":[";
            // Tracks the first element so commas go only between items. For "A1" and "B2" the body
            // is {"Serial_Numbers":["A1","B2"]}; with no serials it is an empty list.
            bool first = true;
            foreach (var serial in theSerialNumbers)
            {
                if (first)
                {
                    first = false;
                    body += "\"" + JsonEscape(serial) + "\"";
                }
                else
                { 
                    body += ",\"" + JsonEscape(serial) + "\"";
                }
            }
            body += "]}";

            // Create request.
            RestRequest request = new("SerialNumber/MultiCheck", Method.Get);
            await SetRequestHeaders(request);
            // A string passed to AddJsonBody is sent as the already-built JSON text instead of
            // being serialized again into a quoted string.
            request.AddJsonBody(body);

            RestResponse<PrinterResponseList>? response = await Task.Run(() => Client?.ExecuteAsync<PrinterResponseList>(request));

            // A null response or a failure status leaves the list empty, as does a successful
            // reply with no records array. Matched records are added in the order the server
            // returned them.
            if (response != null && response.IsSuccessful)
            {
                responseList = response.Data;
                if (responseList?.records != null)
                    printerRecords.AddRange(responseList.records);
            }
            // If we failed, response will be unsuccessful and null.
            return printerRecords;
        }

        /// <summary>
        /// Requests information (potentially) associated with a serial number.
        /// </summary>
        /// <param name="theSerialNumber">Serial number to request information on.</param>
        /// <returns>PrinterSerialRecord object representing the serial number.</returns>
        public async Task<IPrinterSerialRecord> SerialCheckRequest(string theSerialNumber)
        {
            // Default result when the call fails or no record comes back, so callers of this
            // overload always get an object.
            PrinterSerialRecord returnValue = new PrinterSerialRecord();

            // Create body for multi-check request.
            var body = "{\"Serial_Numbers\":[\"" + JsonEscape(theSerialNumber) + "\"]}";

            // Create request.
            RestRequest request = new("SerialNumber/MultiCheck", Method.Get);
            await SetRequestHeaders(request);
            request.AddJsonBody(body);

            RestResponse<PrinterResponseList>? response = await Task.Run(() => Client?.ExecuteAsync<PrinterResponseList>(request));

            if (response != null && response.IsSuccessful)
            {
                // The endpoint takes a list, but only the first returned record is used; any
                // others are discarded.
                var firstRecord = response.Data?.records?.FirstOrDefault();
                if (firstRecord != null)
                    returnValue = firstRecord;
            }

            // If we failed, response will be unsuccessful and null.
            return returnValue;
        }

        /// <summary>
        /// Returns any error code record matching the major error, minor error, and serial number string.
        /// </summary>
        /// <param name="majorError">The major error</param>
        /// <param name="minorError">The minor error</param>
        /// <param name="serialNumber">The serial number--or class name--to search for solutions</param>
        public async Task<IErrorCodeRecord> ErrorCodeRequest(int majorError, int minorError, string serialNumber)
        {
            ErrorCodeRecord returnValue = new ErrorCodeRecord();

            // The serial (or class name) is converted by the Utilities helper before sending. The
            // server therefore receives the converted form, which is then JSON-escaped.
            string obfuscatedString = APIObfuscation.ObfuscateIdentifier(serialNumber);

            // The two codes are written as bare JSON numbers and only the serial is quoted. For
            // majorError 3, minorError 12 and a converted serial S, the body is {"MAJOR":3,
            // "MINOR":12, "Serial":"S"}.
            var body = "{\"MAJOR\":" + majorError + ", \"MINOR\":" + minorError + ", \"Serial\":\"" + JsonEscape(obfuscatedString) + "\"}";

            RestRequest request = new("Serial/Solution", Method.Get);
            await SetRequestHeaders(request);
            request.AddJsonBody(body);

            RestResponse<ErrorCodeResponse>? response = await Task.Run(() => Client?.ExecuteAsync<ErrorCodeResponse>(request));

            if (response != null && response.IsSuccessful && response.Data?.ErrorCodeRecords != null)
            {
                var firstRecord = response.Data.ErrorCodeRecords.FirstOrDefault();
                if (firstRecord != null)
                {
                    returnValue = firstRecord;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns any record and consumable records which have at least one solution in them.
        /// </summary>
        public async Task<Tuple<ISugarPrinterModelRecord, ISugarConsumableRecord[]>> PrinterRecordRequest(string printerId)
        {
            // Obfuscate the ID.
            var obfuscatedString = APIObfuscation.ObfuscateIdentifier(printerId);

            // Create body for request.
            var body = "{\"ID\":\"" + JsonEscape(obfuscatedString) + "\"}";

            // Create request.
            RestRequest request = new("Class/Attributes", Method.Get);
            await SetRequestHeaders(request);
            request.AddJsonBody(body);

            if (Client != null)
            {
                RestResponse<PrinterAttributeResponse>? response = await Client.ExecuteAsync<PrinterAttributeResponse>(request);

                // Success requires the consumable list to be present. The model record is passed
                // through as deserialized and is not checked here, so it can be null in the
                // returned tuple.
                if (response?.Data?.ConsumableRecords != null && response.IsSuccessful)
                {
                    SugarPrinterModelRecord modelRecord = response.Data.PrinterModelRecord;
                    SugarConsumableRecord[]? records = response.Data.ConsumableRecords;

                    return new Tuple<ISugarPrinterModelRecord, ISugarConsumableRecord[]>(modelRecord, records);
                }
            }

            // Failure,null return
            return new Tuple<ISugarPrinterModelRecord, ISugarConsumableRecord[]>(new SugarPrinterModelRecord(), Array.Empty<SugarConsumableRecord>());
        }

        /// <summary>
        /// Gets all solutions approved for a class.
        /// </summary>
        public async Task<List<string>> PrinterClassSolutionsRequest_PEC(string printerClassId)
        {
            // Create body for request.
            var body = "{\"status\": \"approved\",\"class_id\": \"" + JsonEscape(printerClassId) + "\",\"Limit\": \"LIMIT 10\"}";

            // Create request.
            RestRequest request = new("Errors/Class/Pagination", Method.Get);
            // The body filters on approved status and the given class id. The limit is carried as
            // the text value LIMIT 10, not as a number.
            await SetRequestHeaders(request);
            request.AddJsonBody(body);

            if (Client != null)
            {
                RestResponse<Response_Objects.PrinterClassSolution[]>? response = await Client.ExecuteAsync<Response_Objects.PrinterClassSolution[]>(request);

                if (response?.Data != null && response.IsSuccessful)
                {
                    // Only each solution's Id is kept, in server order; if the call fails, an
                    // empty list is returned below.
                    return [.. response.Data.Select(x => x.Id)];
                }
            }

            return [];
        }

        /// <summary>
        /// Gets all solutions published for a class.
        /// </summary>
        public async Task<List<string>> PrinterClassSolutionsRequest_KBase(string printerClassId)
        {
            // Create body for request.
            var publishedBody = "{\"status\": \"published\",\"class_id\": \"" + JsonEscape(printerClassId) + "\",\"Limit\": \"LIMIT 150\"}";

            // Create request.
            RestRequest publishedRequest = new("KBase/Class/Pagination", Method.Get);
            // Same shape as the PEC request but sent to the KBase path, with published instead of
            // approved status and a text limit of LIMIT 150.
            await SetRequestHeaders(publishedRequest);
            publishedRequest.AddJsonBody(publishedBody);

            List<string> results = new List<string>();

            if (Client != null)
            {
                RestResponse<Response_Objects.PrinterClassSolution[]>? publishedResponse = await Client.ExecuteAsync<Response_Objects.PrinterClassSolution[]>(publishedRequest);

                if (publishedResponse?.Data != null && publishedResponse.IsSuccessful)
                {
                    results.AddRange([.. publishedResponse.Data.Select(x => x.Id)]);
                }
            }

            // Returns a copy of results, which stays empty when the call fails.
            return [.. results];
        }

        /// <summary>
        /// Returns a page of results.
        /// </summary>
        public async Task<ISearchResponse> KeywordSearchRequest_KBase(string searchTerm, int offset = 0)
        {
            string term = JsonEscape(searchTerm);
            // In these interpolated verbatim strings, doubled braces become literal braces and
            // doubled quotes become quotes, while {term} and {offset} are substituted. For term
            // pump and offset 0, the filter keeps undeleted rows whose name or description
            // contains pump. It asks for max_num 100 starting at offset 0, with only the id, name
            // and permalink_c fields.
            string body = "{" +
                $@"""filter"": [{{""deleted"": {{""$equals"": false}}," +
                    $@"""$or"": [{{""name"": {{""$contains"": ""{term}""}}}}," +
                                $@"{{""description"": {{""$contains"": ""{term}""}}}}]}}]," +
                    $@"""max_num"": 100," +
                    $@"""offset"": {offset}," +
                    $@"""fields"": ""id,name,permalink_c""" +
                "}";

            RestRequest request = new("KBContents", Method.Get);
            await SetRequestHeaders(request);
            request.AddJsonBody(body);

            if (Client != null)
            {
                RestResponse<SearchResponse>? response = await Client.ExecuteAsync<SearchResponse>(request);
                if (response?.Data != null && response.IsSuccessful)
                {
                    return response.Data;
                }
            }

            // When the call fails, an empty SearchResponse is returned, not null.
            return new SearchResponse();
        }

        /// <summary>
        /// Returns a page of results - KeywordSearchRequest_PEC
        /// </summary>
        public async Task<ISearchResponse> KeywordSearchRequest_PEC(string searchTerm, int offset = 0)
        {
            string term = JsonEscape(searchTerm);
            // Built like the KBase search, but it also requires approved status and generation "2"
            // (sent as a string). It searches name, lcd_text, brief and description, and also
            // requests the major and minor fields.
            string body = "{" +
                $@"""filter"": [{{""status"": {{""$equals"": ""approved""}}," +
                    $@"""generation"": {{""$equals"": ""2""}}," +
                    $@"""deleted"": {{""$equals"": false}}," +
                    $@"""$or"": [{{""name"": {{""$contains"": ""{term}""}}}}," +
                                $@"{{""lcd_text"": {{""$contains"": ""{term}""}}}}," +
                                $@"{{""brief"": {{""$contains"": ""{term}""}}}}," +
                                $@"{{""description"": {{""$contains"": ""{term}""}}}}]}}]," +
                    $@"""max_num"": 100," +
                    $@"""offset"": {offset}," +
                    $@"""fields"": ""id,name,permalink_c,major,minor""" +
                "}";

            RestRequest request = new("pec_Printer_Error_Codes", Method.Get);
            await SetRequestHeaders(request);
            request.AddJsonBody(body);

            if (Client != null)
            {
                RestResponse<SearchResponse>? response = await Client.ExecuteAsync<SearchResponse>(request);
                if (response?.Data != null && response.IsSuccessful)
                {
                    return response.Data;
                }
            }

            return new SearchResponse();
        }
    }
}
