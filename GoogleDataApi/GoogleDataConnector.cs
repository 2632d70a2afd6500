/*
 * Creates authenticated services for the calendar and contacts APIs and wraps each in a handler
 * object. ConnectCalendar runs an OAuth authorization with a file-backed token store and builds a
 * CalendarService. ConnectContacts uses request settings built from a username and password. Both
 * first apply the stored proxy credentials to the process-wide default proxy through setProxy.
 */
using System;
using UnifiedClasses;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.Contacts;

using System.Net;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace GoogleDataApi
{
    public class GoogleDataConnector
    {
        private const String originprefix = "GoogleData";

		private CalendarService _calendars;
        private ContactsRequest _contacts;

        private String _pxUsername;
        private String _pxPassword;

        public GoogleDataConnector(String proxyUsername, String proxyPassword)
        {
            this._pxUsername = proxyUsername;
            this._pxPassword = proxyPassword;
        }

        public GoogleCalendarHandler ConnectCalendar(String username, String programpath)
        {
            setProxy();

            // With the second argument false, the folder is placed under the user's
            // application-data directory. The token for each username is cached there, so later
            // runs can reuse it instead of asking for consent again.
            var store = new FileDataStore(programpath,false);


            var secrets = new ClientSecrets
            {
                ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                ClientSecret = "YOUR_CLIENT_SECRET",
            };


            // Blocks on the asynchronous authorization. The username becomes the credential's
            // UserId, which GoogleCalendarHandler compares against attendee emails. The Calendar
            // scope grants the read and write access that inserts, updates and deletes require.
            var credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets,
            new[] { CalendarService.Scope.Calendar },
            username,
            CancellationToken.None,
            store).Result;

            ConsoleWriter.CWriter.Write(originprefix,"Connecting to account: " + username);
            var initializer = new BaseClientService.Initializer();
            initializer.HttpClientInitializer = credential;
            initializer.ApplicationName = "SyncJobCalendar";

            this._calendars = new CalendarService(initializer);
            
            // The handler receives this same service instance.
            return new GoogleCalendarHandler(this._calendars, this._pxUsername, this._pxPassword);
        }

        public GoogleContactHandler ConnectContacts(String username, String password)
        {
            setProxy();
            ConsoleWriter.CWriter.Write(originprefix, "Connecting to account: " + username);

            RequestSettings settings = new RequestSettings("SyncJobContacts", username, password);
            this._contacts = new ContactsRequest(settings);
            return new GoogleContactHandler(this._contacts);
        }



        /// <summary>
        /// Builds a WebProxy for the address the system default proxy would use for destination,
        /// and attaches credentials only when the username is not blank.
        /// </summary>
        public static System.Net.WebProxy GetProxy(Uri destination, String username, String password)
        {

            IWebProxy p_proxy = WebRequest.DefaultWebProxy;
            // If username is passed then authenticate
            WebProxy _WebProxy = new WebProxy(p_proxy.GetProxy(destination));



            if (username.Trim().Length > 0)
            {
                NetworkCredential _credentials = new NetworkCredential(username, password);
                _WebProxy.Credentials = _credentials;
            }
            return _WebProxy;
        }

        /// <summary>
        /// Sets the stored credentials on the process-wide default proxy, so they apply to every
        /// later request that goes through it; a blank username leaves the proxy unchanged.
        /// </summary>
        public void setProxy()
        {
            if (this._pxUsername.Trim().Length > 0)
            {
                System.Net.NetworkCredential _credentials = new System.Net.NetworkCredential(this._pxUsername, this._pxPassword);
                WebRequest.DefaultWebProxy.Credentials = _credentials;
                System.Net.WebRequest.DefaultWebProxy.Credentials = _credentials;
            }
        }

        /// <summary>
        /// Clears only the connector's own reference; handlers already returned keep their
        /// reference to the service.
        /// </summary>
        public void Disconnect()
        {
            this._calendars = null;
        }


    }
}
