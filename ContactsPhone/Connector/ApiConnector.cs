/*
 * Wraps a JSON web API behind one shared connector. Public methods build an endpoint URL from the
 * configured host, pass it to EnsureActionResult, and cast the parsed JsonResponse to the expected
 * response type. EnsureActionResult checks connectivity, then calls GetActionResult, which puts
 * the current access token in place of the #TICKET# placeholder and sends the request. On a 401 it
 * refreshes the token once through EnsureAccessToken and tries again. Failures are logged and
 * raised as events unless a call is silent, so callers get null or an unsuccessful response rather
 * than an exception. SetApiServerHostname and Login need to run first, since every URL starts with
 * the host and the token comes from the stored credentials.
 */
using ContactsPhone.Classes;
using ContactsPhone.DTO;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace ContactsPhone.Connector
{
    /// <summary>
    /// Single shared instance, reached through Instance; the constructor is private.
    /// </summary>
    public class ApiConnector
    {
        /// <summary>
        /// Guards only the static token, through the accessToken property.
        /// </summary>
        private static object lockobject = new object();
        static private ApiConnector instance = null;

        private string apiServerHostname;
        private string apiUsername;
        private string apiPassword;
        /// <summary>
        /// Static, so every user of the connector shares it; empty means there is no token yet,
        /// which makes EnsureAccessToken log in.
        /// </summary>
        static private string _accessToken = "";
        /// <summary>
        /// Set from the login reply and reset to zero by Logoff; GetContactsInCalendar sends
        /// nothing while it is zero.
        /// </summary>
        private long loggedinUserId;

        #region Events and their delegates
        /// <summary>
        /// Raised when a request still gets a 401 after one forced token refresh.
        /// </summary>
        public delegate void CredentialsNeeded();
        public event CredentialsNeeded OnCredentialsNeeded;

        public delegate void ApiGenericError(string message);
        public event ApiGenericError OnApiGenericError;
        /// <summary>
        /// Reuses the ApiGenericError signature; FireConnectionNotAvailable always passes an empty
        /// string.
        /// </summary>
        public event ApiGenericError OnConnectionNotAvailable;

        /// <summary>
        /// Each Fire method uses a null-conditional invoke, so nothing happens when no handler is
        /// attached.
        /// </summary>
        private void FireCredentialsNeeded()
        {
            OnCredentialsNeeded?.Invoke();
        }

        private void FireApiGenericError(string message)
        {
            OnApiGenericError?.Invoke(message);
        }

        private void FireConnectionNotAvailable()
        {
            OnConnectionNotAvailable?.Invoke("");
        }
        #endregion

        #region API urls
        /// <summary>
        /// Every template except this login one has a #TICKET# segment for the token; login needs
        /// none because it is the call that obtains the token.
        /// </summary>
        private string URL_GETACCESSTOKEN
        {
            get { return string.Format("{0}/Mobile/EmptyKey/Login", apiServerHostname); }
        }

        private string URL_LOGOFF
        {
            get { return string.Format("{0}/Mobile/#TICKET#/Logoff", apiServerHostname); }
        }

        private string URL_GETCODELISTS
        {
            get { return string.Format("{0}/Mobile/#TICKET#/GetCodelists", apiServerHostname); }
        }

        private string URL_GETUSERS
        {
            get { return string.Format("{0}/MobileAdmin/#TICKET#/GetUsers", apiServerHostname); }
        }

        private string URL_GETCALENDAR
        {
            get
            {
                // The host is joined by concatenation rather than string.Format, so the {0} to {6}
                // slots are still free for GetCalendarEvents to fill.
                return this.apiServerHostname + "/Mobile/#TICKET#/GetCalendarEvents?responsetype=full&userId={0}&contactId={1}&organizationId={2}&searchTerms={3}&searchTermsContacts={4}&start={5}&end={6}";
            }
        }

        private string URL_SET_HISTORYEVENT
        {
            get
            {
                return string.Format("{0}/Mobile/#TICKET#/SetContactCommHistory", apiServerHostname);
            }
        }

        private string URL_SET_SCHEDULEDEVENT
        {
            get { return string.Format("{0}/Mobile/#TICKET#/SetContactCommSchedule", apiServerHostname); }
        }

        private string URL_GET_CALENDARCONTACTS
        {
            get { return string.Format("{0}/Mobile/#TICKET#/GetContactsInCalendar", apiServerHostname); }
        }

        private string URL_GET_SCHEDULEDEVENTS
        {
            // Concatenated for the same reason, leaving {0} to {3} for GetScheduledEvents.
            get { return this.apiServerHostname + "/Mobile/#TICKET#/GetContactCommSchedule?contactid={0}&userid={1}&eventdate={2}&mediumid={3}"; }
        }

        private string URL_GET_CONTACTS
        {
            get
            {
                return this.apiServerHostname + "/Mobile/#TICKET#/GetContacts";
            }
        }

        private string URL_SETCONTACTFULL
        {
            get { return string.Format("{0}/Mobile/#TICKET#/SetContactFull", apiServerHostname); }
        }

        private string URL_GETCONTACTSFULL
        {
            get { return string.Format("{0}/Mobile/#TICKET#/GetContactsFull", apiServerHostname); }
        }

        private string URL_GETACCOUNTSFULL
        {
            // Ends in an empty query value; GetAccountsFull appends the date string directly after
            // it.
            get { return string.Format("{0}/Mobile/#TICKET#/GetAccountsMobile?lastSyncDateIso=", apiServerHostname); }
        }

        private string URL_SUBMIT_LOGS
        {
            // SubmitLogFile appends the file name directly after the trailing "filename=".
            get { return string.Format("{0}/Mobile/#TICKET#/UploadSupportLogs?filename=", apiServerHostname); }
        }

        private string URL_GET_CONTACTS_DATABASE
        {
            get { return string.Format("{0}/Mobile/#TICKET#/GetContactsDatabase", apiServerHostname); }
        }

        public string URL_GET_DATABASE_DATE
        {
            get { return string.Format("{0}/Mobile/#TICKET#/GetContactsDatabaseDate", apiServerHostname); }
        }

        public string URL_GET_SCHEDULEDEVENTS_ALL
        {
            // The {0} slot takes the contact id in the one-argument GetScheduledEvents overload.
            get { return this.apiServerHostname + "/Mobile/#TICKET#/GetContactCommSchedule?contactid={0}"; }
        }

        public string URL_GET_HISTORYEVENTS_ALL
        {
            get { return this.apiServerHostname + "/Mobile/#TICKET#/GetContactCommHistory?contactid={0}"; }
        }

        #endregion

        /// <summary>
        /// Each single read or write happens under the lock, but a read followed by a write is not
        /// held as one step.
        /// </summary>
        private static string accessToken
        {
            get
            {
                lock (lockobject)
                {
                    return _accessToken;
                }
            }
            set
            {
                lock (lockobject)
                {
                    _accessToken = value;
                }
            }
        }

        public long LoggedinUserId
        {
            get { return loggedinUserId; }
        }

        public string LoggedInUsername
        {
            get { return apiUsername; }
        }

        private ApiConnector()
        {
        }

        /// <summary>
        /// Created lazily on first access and reused after that.
        /// </summary>
        public static ApiConnector Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ApiConnector();
                }
                return instance;
            }
        }

        /// <summary>
        /// Every URL is this value followed by a path that starts with "/".
        /// </summary>
        public void SetApiServerHostname(string serverUrl)
        {
            this.apiServerHostname = serverUrl;
        }

        /// <summary>
        /// Returns an empty string on success or when a token already exists and no refresh is
        /// forced; any other return value is an error message. forceRefresh logs in even when a
        /// token is held. silent suppresses only the error events, not the log entries.
        /// </summary>
        private async Task<string> EnsureAccessToken(bool forceRefresh = false, bool silent = false)
        {
            // This event fires even when silent is true.
            if (string.IsNullOrEmpty(apiServerHostname))
            {
                FireApiGenericError(Resources.Strings.ApiServerHostnameNotSet);
                return "API Server hostname not set";
            }

            if (string.IsNullOrEmpty(accessToken) || forceRefresh)
            {
                try
                {
                    HttpClient httpClient = new HttpClient();
                    // A new client is made for each login and limited to LOGIN_TIMEOUT_SEC.
                    httpClient.Timeout = TimeSpan.FromSeconds(Constants.LOGIN_TIMEOUT_SEC);

                    // JsonConvert.ToString quotes and escapes each value, so user ann with
                    // password x gives {Username:"ann", Password:"x"}.
                    StringContent sc = new StringContent(string.Format("{{Username:{0}, Password:{1}}}", JsonConvert.ToString(apiUsername), JsonConvert.ToString(apiPassword)));
                    HttpResponseMessage responseMessage = await httpClient.PostAsync(URL_GETACCESSTOKEN, sc);
                    string responseBody = await responseMessage.Content.ReadAsStringAsync();
                    // A null result (for example an empty body) is handled below; text that cannot
                    // be parsed throws and lands in the catch.
                    JsonResponse jsonResp = JsonConvert.DeserializeObject(responseBody, typeof(JsonResponse)) as JsonResponse;
                    if (jsonResp == null)
                    {
                        //not valid JSON
                        string message = "Server did not return valid response.";
                        if (!silent) FireApiGenericError(message);
                        Plugin.SimpleLogger.CrossSimpleLogger.Current.Warning(message);
                        return message;
                    }
                    if (jsonResp.success)
                    {
                        // The data field is turned back into text and parsed as RemoteLogin; its
                        // Ticket becomes the shared token and its UserId is stored.
                        RemoteLogin data = JsonConvert.DeserializeObject(jsonResp.data.ToString(), typeof(RemoteLogin)) as RemoteLogin;
                        accessToken = data.Ticket;
                        loggedinUserId = data.UserId;
                    }
                    else
                    {
                        // Clearing the token makes the next EnsureAccessToken call try a fresh
                        // login.
                        accessToken = "";
                        if (jsonResp.resultCode == 401)
                        {
                            // Returned with no event and no log entry, leaving Login's caller to
                            // show the message.
                            return "Incorrect username or password.";
                        }
                        // Any other failure is reported with the server's message.
                        string message = string.Format("Login failed: {0}", jsonResp.msg);
                        if (!silent) FireApiGenericError(message);
                        Plugin.SimpleLogger.CrossSimpleLogger.Current.Warning(message);
                        return message;
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, network errors and parse errors also clear the token and return
                    // the message.
                    accessToken = "";
                    string msg = string.Format("Unexpected error occurred on login: {0}", ex.Message);
                    Plugin.SimpleLogger.CrossSimpleLogger.Current.Error(msg, ex);
                    if (!silent) FireApiGenericError(msg);
                    return msg;
                }
            }
            // An empty result tells callers such as Login and GetContactsDatabaseUrl that the
            // login succeeded.
            return "";
        }

        /// <summary>
        /// Sends one request and returns the raw body without checking the HTTP status, so an error
        /// body still reaches the caller to be parsed.
        /// </summary>
        private async Task<string> GetActionResult(string actionUrl, string postData, byte[] postBytes, bool useHttpGet = false, int timeoutSec = Constants.STANDARD_ACTION_TIMEOUT_SEC)
        {
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(timeoutSec);

            string ticket = "";
            // With no token, the placeholder gets the fixed text "dummy" instead of being left
            // empty.
            if (string.IsNullOrEmpty(accessToken))
                ticket = "dummy";
            else
                ticket = accessToken;

            string url = actionUrl.Replace("#TICKET#", ticket);

            Task<HttpResponseMessage> responseTask = null;
            if (!useHttpGet)
            { //use POST
                HttpContent content;
                // Text content takes priority over bytes when both are given.
                if (!string.IsNullOrEmpty(postData))
                {
                    content = new StringContent(postData);
                }
                else if (postBytes != null)
                {
                    content = new ByteArrayContent(postBytes);
                }
                else
                {
                    //no content sent. server ticket validation requires something in the POST...
                    content = new StringContent("");
                }

                // The url above was built before this login, so a token obtained here is used from
                // the next request on, such as the 401 retry in EnsureActionResult.
                if (string.IsNullOrEmpty(accessToken))
                {
                    await EnsureAccessToken();
                }
                responseTask = httpClient.PostAsync(url, content);
            }
            else
            { //use GET
                // A GET sends no body, ignores postData and postBytes, and does not trigger a
                // login.
                responseTask = httpClient.GetAsync(url);
            }

            HttpResponseMessage responseMessage = await responseTask;
            string responseBody = await responseMessage.Content.ReadAsStringAsync();

            return responseBody;
        }

        /// <summary>
        /// The text and byte overloads both forward to the full version. Passing actionName on
        /// explicitly keeps the public caller's name that CallerMemberName captured, so the
        /// permission message names that caller.
        /// </summary>
        private async Task<JsonResponse> EnsureActionResult(string url, string postData, Type responseType, int timeoutSec = Constants.STANDARD_ACTION_TIMEOUT_SEC, bool useHttpGet = false, bool silent = false, [CallerMemberName] string actionName = "")
        {
            return await this.EnsureActionResult(url, postData, null, responseType, timeoutSec, useHttpGet, silent, actionName);
        }

        private async Task<JsonResponse> EnsureActionResult(string url, byte[] content, Type responseType, int timeoutSec = Constants.STANDARD_ACTION_TIMEOUT_SEC, bool useHttpGet = false, bool silent = false, [CallerMemberName] string actionName = "")
        {
            return await this.EnsureActionResult(url, "", content, responseType, timeoutSec, useHttpGet, silent, actionName);
        }

        /// <summary>
        /// Returns null when the connection check fails, or when an exception happens before any
        /// reply is parsed; otherwise it returns the last parsed reply, successful or not.
        /// </summary>
        private async Task<JsonResponse> EnsureActionResult(string url, string postData, byte[] content, Type responseType, int timeoutSec = Constants.STANDARD_ACTION_TIMEOUT_SEC, bool useHttpGet = false, bool silent = false, [CallerMemberName] string actionName = "")
        {
            // Connectivity is checked only when the setting stored in GeneralDatabase asks for it.
            if (App.GeneralDatabase.GetCheckConnection() && !CrossConnectivity.Current.IsConnected)
            {
                FireConnectionNotAvailable();
                return null;
            }

            JsonResponse jsonResp = null;
            try
            {
                // At most two requests are made. A first 401 forces a refresh and repeats the
                // request. A second 401 raises CredentialsNeeded and then falls through to the
                // generic-error branch, which ends the loop.
                bool repeated = false;
                bool exit = false;
                while (!exit)
                {
                    string responseBody = await GetActionResult(url, postData, content, useHttpGet, timeoutSec);
                    // responseType is expected to be JsonResponse or a subclass of it, since the
                    // result is cast with as.
                    jsonResp = JsonConvert.DeserializeObject(responseBody, responseType) as JsonResponse;
                    if (!jsonResp.success)
                    {
                        if (jsonResp.resultCode == 401)
                        {
                            if (repeated)
                            {
                                FireCredentialsNeeded();
                            }
                            else
                            {
                                // This refresh is not silent, so login failures raise events even
                                // when the calling action is silent.
                                await EnsureAccessToken(true);
                                repeated = true;
                                continue;
                            }
                        }
                    }

                    if (!jsonResp.success)
                    {
                        // A 403 reports missing permission for actionName; any other failure
                        // reports the server's msg together with the URL.
                        if (jsonResp.resultCode == 403)
                        {
                            if (!silent) FireApiGenericError(string.Format(Resources.Strings.InsufficientPermissionsFor, actionName));
                            exit = true;
                        }
                        else
                        {
                            if (!silent) FireApiGenericError(string.Format(Resources.Strings.GenericApiServerError, jsonResp.msg, url));
                            exit = true;
                        }
                    }
                    else
                    {
                        exit = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is always logged, and the event is raised unless the call is silent.
                Plugin.SimpleLogger.CrossSimpleLogger.Current.Error("Unexpected error in EnsureActionResult. Request for " + url, ex);
                if (!silent) FireApiGenericError(string.Format(Resources.Strings.GenericApiClientError, ex.Message));
            }
            return jsonResp;
        }

        public async Task<List<Codelist>> GetCodelists()
        {
            // Sent as a GET; an unsuccessful reply still returns its data field, and null comes
            // back only when there is no reply.
            GetCodelistsResponse jsonResp = await EnsureActionResult(URL_GETCODELISTS, "", typeof(GetCodelistsResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, true, false) as GetCodelistsResponse;
            if (jsonResp != null)
                return jsonResp.data;
            else
                return null;
        }

        public async Task<List<User>> GetUsers()
        {
            GetUsersResponse jsonResp = await EnsureActionResult(URL_GETUSERS, "", typeof(GetUsersResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, true, false) as GetUsersResponse;
            if (jsonResp != null)
                return jsonResp.data;
            else
                return null;
        }

        public async Task<List<CalendarEvent>> GetCalendarEvents(DateTime from, DateTime to, long userId, long[] regions, string contactId, string accountId)
        {
            String dashStart = Utilities.DateToDashedString(from);
            // The end value is one day after to, so a range from day D to day D gives start D and
            // end D+1.
            String dashEnd = Utilities.DateToDashedString(to.AddDays(1));

            try
            {
                string regionsStr = "";
                // Region ids are joined with commas, so [3, 7] gives "3,7" and an empty array
                // gives "". A null array throws here and ends in the catch, which returns null.
                if (regions.Length > 0)
                    regionsStr = string.Join(",", regions);

                // The slots are filled in order: user id, contact id, account id as
                // organizationId, regions as searchTerms, the fixed text "true", then start and
                // end. The values are not URL-escaped.
                string url = string.Format(URL_GETCALENDAR, userId.ToString(), contactId, accountId, regionsStr, "true", dashStart, dashEnd);

                GetCalendarEventsResponse jsonResp = await EnsureActionResult(url, "", typeof(GetCalendarEventsResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, true, false) as GetCalendarEventsResponse;
                if (jsonResp != null)
                    return jsonResp.data;
                else
                    return null;
            }
            catch (Exception ex)
            {
                Plugin.SimpleLogger.CrossSimpleLogger.Current.Error("GetCalendarEvents failed.", ex);
                return null;
            }
        }

        public async Task<JsonResponse> SetCalendarEvent(GenericEvent calEvent, bool silent)
        {
            string url;
            // A ScheduledEvent or any subclass goes to the schedule endpoint; any other event goes
            // to history. Either way it is posted as JSON.
            if (calEvent is ScheduledEvent)
                url = URL_SET_SCHEDULEDEVENT;
            else
                url = URL_SET_HISTORYEVENT;

            return await EnsureActionResult(url, JsonConvert.SerializeObject(calEvent), typeof(JsonResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, silent);
        }

        public async Task<GetContactsInCalendarResponse> GetContactsInCalendar()
        {
            if (this.loggedinUserId == 0)
                return null;

            return await EnsureActionResult(URL_GET_CALENDARCONTACTS, "", typeof(GetContactsInCalendarResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, false) as GetContactsInCalendarResponse;
        }

        public async Task<GetScheduledEventsResponse> GetScheduledEvents(long contactId, long userId, DateTime eventDate, long mediumId = 0)
        {
            String eventDateTimeString = ""; String mediumIdString = "";
            if (mediumId > 0) mediumIdString = mediumId.ToString();
            // A mediumId of zero or less, or DateTime.MinValue, leaves that query value empty; for
            // example mediumId 0 gives "mediumid=".
            if (eventDate != DateTime.MinValue) eventDateTimeString = Utilities.ConvertDateTimeToIsoDateTime(eventDate);
            String url = string.Format(URL_GET_SCHEDULEDEVENTS, contactId, userId, eventDateTimeString, mediumIdString);
            return await EnsureActionResult(url, "", typeof(GetScheduledEventsResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, false) as GetScheduledEventsResponse;
        }

        /// <summary>
        /// Stores the credentials and forces a silent login. On failure it clears the credentials
        /// and the token. It returns "" on success, otherwise the message from EnsureAccessToken.
        /// </summary>
        public async Task<string> Login(string username, string password)
        {
            apiUsername = username;
            apiPassword = password;
            string res = await EnsureAccessToken(true, true);
            if (!string.IsNullOrEmpty(res))
            {
                apiUsername = "";
                apiPassword = "";
                accessToken = "";
            }
            return res;
        }

        public void Logoff()
        {
            // Not awaited, so the fields below are reset at once; the shared token is not cleared
            // here.
            EnsureActionResult(URL_LOGOFF, "", typeof(JsonResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, true);
            loggedinUserId = 0;
            apiUsername = "";
            apiPassword = "";
        }

        public async Task<SetContactFullResponse> SetContactFull(Person contact, List<PersonAddress> addresses,
            List<PersonPhone> phones, PersonSearchTermsServer searchTerms)
        {
            var pwpa = new PersonWithPhonesAddressesServer();
            pwpa.Person = contact;
            pwpa.Phones = phones;
            pwpa.Addresses = addresses;
            pwpa.SearchTerms = searchTerms;
            string postString = JsonConvert.SerializeObject(pwpa);
            // Person, phones, addresses and search terms go out in one JSON body; the call is
            // silent.
            return await EnsureActionResult(URL_SETCONTACTFULL, postString, typeof(SetContactFullResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, true) as SetContactFullResponse;
        }

        public async Task<GetContactsFullResponse> GetContactsFull(DateTime? lastUpdate)
        {
            string dateStr = "";
            // A null lastUpdate sends an empty date, so the body becomes {"LastSyncDateIso":""}.
            if (lastUpdate != null)
            {
                dateStr = Utilities.ConvertDateTimeToIsoDateTime(Convert.ToDateTime(lastUpdate));
            }
            var request = new
            {
                LastSyncDateIso = dateStr
            };
            string postString = JsonConvert.SerializeObject(request);
            // Uses the long timeout and is silent.
            return await EnsureActionResult(URL_GETCONTACTSFULL, postString, typeof(GetContactsFullResponse), Constants.LONG_ACTION_TIMEOUT_SEC, false, true) as GetContactsFullResponse;
        }

        public async Task<GetAccountsFullResponse> GetAccountsFull(DateTime? lastUpdate)
        {
            string dateStr = "";
            if (lastUpdate != null)
            {
                dateStr = Utilities.ConvertDateTimeToIsoDateTime(Convert.ToDateTime(lastUpdate));
            }
            // The ISO date is appended to the query unescaped; with no date the query value stays
            // empty.
            return await EnsureActionResult(URL_GETACCOUNTSFULL + dateStr, "", typeof(GetAccountsFullResponse), Constants.LONG_ACTION_TIMEOUT_SEC, false, true) as GetAccountsFullResponse;
        }

        public void SubmitLogFile(string filePath)
        {
            //load file into byte array
            var fileSystem = Xamarin.Forms.DependencyService.Get<ContactsPhone.Abstractions.IFileSystem>();
            // The file is read in full through the platform's IFileSystem service and posted
            // through the byte overload.
            var fileData = fileSystem.LoadFromFile(filePath);
            string fileName = Path.GetFileName(filePath);

            // Not awaited and not silent, so failures surface only through events and the log.
            EnsureActionResult(URL_SUBMIT_LOGS + fileName, fileData, typeof(JsonResponse), Constants.LONG_ACTION_TIMEOUT_SEC, false);
        }

        public async Task<GetDatabaseDateResponse> GetDatabaseDate()
        {
            // Uses every default: the standard timeout, POST, and not silent.
            return await EnsureActionResult(URL_GET_DATABASE_DATE, "", typeof(GetDatabaseDateResponse)) as GetDatabaseDateResponse;
        }

        public async Task<string> GetContactsDatabaseUrl()
        {
            // Forces a fresh login, then returns a URL with the token in it, or "" when the login
            // fails.
            var res = await EnsureAccessToken(true);
            if (res == "")
            {
                return URL_GET_CONTACTS_DATABASE.Replace("#TICKET#", accessToken);
            }
            return "";
        }

        /// <summary>
        /// Returns true only when the forced login succeeds and the whole file is downloaded and
        /// saved; no connectivity check is made.
        /// </summary>
        public async Task<bool> DownloadContactsDatabase(string dbFileName)
        {
            try {
                var res = await EnsureAccessToken(true);
                if (res == "")
                {
                    string url = URL_GET_CONTACTS_DATABASE.Replace("#TICKET#", accessToken);

                    HttpClient httpClient = new HttpClient();
                    // The timeout is 180 minutes, which allows for a large file.
                    httpClient.Timeout = TimeSpan.FromMinutes(180);
                    HttpResponseMessage resp = await httpClient.GetAsync(url);
                    // An error status throws before anything is saved, so the catch reports false.
                    resp.EnsureSuccessStatusCode();
                    byte[] respBytes = await resp.Content.ReadAsByteArrayAsync();

                    var fileSystem = Xamarin.Forms.DependencyService.Get<ContactsPhone.Abstractions.IFileSystem>();
                    fileSystem.SaveToFile(dbFileName, respBytes);
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                Plugin.SimpleLogger.CrossSimpleLogger.Current.Error("Failed to download contacts database.", ex);
                return false;
            }
        }

        public async Task<GetScheduledEventsResponse> GetScheduledEvents(long contactId)
        {
            // Fills only the contact id, returning every scheduled event for that contact.
            String url = string.Format(URL_GET_SCHEDULEDEVENTS_ALL, contactId);
            return await EnsureActionResult(url, "", typeof(GetScheduledEventsResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, false) as GetScheduledEventsResponse;
        }

        public async Task<GetHistoryEventsResponse> GetHistoryEvents(long contactId)
        {
            // Fills only the contact id, returning every history event for that contact.
            String url = string.Format(URL_GET_HISTORYEVENTS_ALL, contactId);
            return await EnsureActionResult(url, "", typeof(GetHistoryEventsResponse), Constants.STANDARD_ACTION_TIMEOUT_SEC, false, false) as GetHistoryEventsResponse;
        }
    }
}
