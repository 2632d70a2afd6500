// Stand-in for the GroupWise client's object API (GroupwareTypeLibrary): the session object that
// GroupwiseConnector creates with `new Application()`. Login and MultiLogin open a mailbox kept
// as a JSON file in the folder named by GROUPWISE_STUB_DIR (see Account); an unknown user or a
// wrong password throws COMException. A null password is accepted only after
// SetTrustedApplicationCredentials. The server switches on the command line are ignored.
using System;
using System.Runtime.InteropServices;

namespace GroupwareTypeLibrary
{
    public interface Application5 : DIGWSession5
    {
    }

    public class Application : Application5
    {
        private string _trustedName;
        private string _trustedKey;

        public bool MultiLoginAddressBookSupport { get; set; }

        public Account Login(object vUserID, object vCommandLine, object vPassword, object vWhenToPrompt, object vReserved)
        {
            return Open((string)vUserID, vPassword as string);
        }

        public Account MultiLogin(string vUserID, object vCommandLine, object vPassword, object vWhenToPrompt, object vReserved)
        {
            return Open(vUserID, vPassword as string);
        }

        public void SetTrustedApplicationCredentials(string bstrAppName, string bstrKey)
        {
            _trustedName = bstrAppName;
            _trustedKey = bstrKey;
        }

        private Account Open(string user, string password)
        {
            Account account = Account.Open(user);
            bool trusted = password == null && _trustedName != null;
            if (!trusted && password != account.Password)
            {
                throw new COMException("GroupWise: login failed for user " + user);
            }
            return account;
        }
    }
}
