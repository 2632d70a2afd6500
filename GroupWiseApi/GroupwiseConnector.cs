/*
 * Opens a GroupWise session by creating a new Application object, logging into one account, and
 * wrapping that Account in a contact or calendar handler for the caller. Every Connect method
 * overwrites the shared _application field with a fresh object, so only the most recent session
 * stays referenced here. Disconnect and IsConnected work only on that field.
 */
using ConsoleWriter;
using GroupwareTypeLibrary;

namespace GroupWiseApi
{
    public class GroupwiseConnector
    {
        private const string originprefix = "GroupWise";
        /// <summary>
        /// Set by each Connect call and cleared by Disconnect; null means not connected.
        /// </summary>
        private Application5 _application;

        public GroupwiseContactHandler ConnectContacts(string server, string user, string password)
        {
            CWriter.Write(originprefix, "Connecting to account: " + user);
            _application = (Application5)new Application();
            _application.MultiLoginAddressBookSupport = true;
            // Server is passed as switch-style text, e.g. server "mail1" gives "/ipa-mail1"; no
            // port switch is added here.
            Account account = _application.MultiLogin(user, "/ipa-" + server, password, null, "");
            return new GroupwiseContactHandler(account);
        }

        public GroupwiseCalendarHandler ConnectCalendar(string server, int port, string user, string password, bool usemultilogin)
        {
            CWriter.Write(originprefix, "Connecting to account: " + user);
            _application = (Application5)new Application();
            _application.MultiLoginAddressBookSupport = true;
            Account account = null;
            if(usemultilogin)
            {
                CWriter.Write(originprefix,"Logging in using MultiLogin.");
                // With server "mail1" and port 1677 the text becomes "/ipa-mail1 /ipp-1677".
                account = _application.MultiLogin(user, "/ipa-" + server + " /ipp-" + port, password, LoginConstants.egwNeverPrompt, "");
            }
            else
            {
                CWriter.Write(originprefix,"Logging in using SingleLogin.");
                account = _application.Login(user, "/ipa-" + server + " /ipp-" + port, password, LoginConstants.egwNeverPrompt, "");
            }
            return new GroupwiseCalendarHandler(account);
        }

        public GroupwiseCalendarHandler ConnectCalendar(string server, int port, string user, string trustedid, string trustedkey)
        {
            CWriter.Write(originprefix, "Connecting to account: " + user);
            _application = (Application5)new Application();
            _application.MultiLoginAddressBookSupport = true;
            Account account = null;
            CWriter.Write(originprefix, "Trusted login as application {0}.", trustedid);
            // Credentials are set on this same application object before the login below, which
            // passes null as its password.
            _application.SetTrustedApplicationCredentials(trustedid, trustedkey);
            account = _application.MultiLogin(user, "/ipa-" + server + " /ipp-" + port, null, LoginConstants.egwNeverPrompt, "");
            return new GroupwiseCalendarHandler(account);
        }

        public void Disconnect()
        {

            if (IsConnected())
            {
                // Only the reference is dropped; no logout call is made on the account or the
                // handlers returned earlier.
                _application = null;
            }
        }

        private bool IsConnected()
        {
            bool result = false;
            if (_application != null)
            {
                result = true;
            }
            return result;
        }
    }
}
