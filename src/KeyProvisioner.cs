using Infrastructure.Common.Enums;
using Infrastructure.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;

namespace TimeAndAttendance.Classes
{
    /// <summary>
    /// Obtains the per venue Server Key that Lordalia.API needs before it honours this application's
    /// calls. The resolution order is the venue token, then a key already held this session, then
    /// the key protected on this machine from an earlier sign in, and only then a fresh sign in,
    /// which asks the Lordalia API for the venue key with GetServerKey.
    ///
    /// A wrong user name or password tells the user so and prompts again rather than failing silently.
    /// </summary>
    internal static class KeyProvisioner
    {
        /// <summary>
        /// Number of times the sign in prompt is shown before giving up.
        /// </summary>
        private const int MAX_ATTEMPTS = 3;

        /// <summary>
        /// Time allowed for each request to the Lordalia API. WebClient has no Timeout of its own, so
        /// without this a connection that neither completes nor resets holds the calling thread for
        /// the framework default of 100 seconds.
        /// </summary>
        private const int REQUEST_TIMEOUT_MS = 30000;

        /// <summary>
        /// Provisions a Server Key for the given venue if one is not already available. Returns true
        /// when this machine is authorised to call Lordalia.API, and false when it is not.
        /// </summary>
        public static bool TryProvision(int pVenueID, string pLordaliaApiUrl)
        {
            // Venue ids of zero or below are never provisioned. That covers the 0 that
            // SettingsController supplies when Settings.json is missing.
            if (pVenueID <= 0)
                return false;

            // A venue token already authorises this machine, so there is no key to fetch.
            if (!string.IsNullOrEmpty(VenueToken.Create(pVenueID, VenueKeySource.PCKey)))
                return true;

            // A key already set this session is used as it stands. It is not checked against the
            // server again.
            if (ServerKey.HasKey(pVenueID))
                return true;

            if (string.IsNullOrWhiteSpace(pLordaliaApiUrl))
            {
                Logger.WriteLog("Cannot authorise this machine: no Lordalia API url is configured", null);
                return false;
            }

            string lLordaliaApiUrl = pLordaliaApiUrl.TrimEnd('/');

            // An empty result means either nothing was saved or the saved value could not be
            // decrypted. Both lead to a fresh sign in.
            string lStoredKey = ServerKeyStore.Load(pVenueID);
            if (!string.IsNullOrEmpty(lStoredKey))
            {
                // The stored key is set before the check because buildClient reads it through
                // ServerKey.CreateToken to send the x-server-token header.
                ServerKey.SetKey(pVenueID, lStoredKey);

                // This returns false only on an explicit 401 or a response without "true". Network
                // failures keep the key.
                if (isStoredKeyStillAccepted(pVenueID, lLordaliaApiUrl))
                    return true;

                // The stored copy is no longer accepted, so it is discarded before signing in again.
                ServerKey.ClearKey();
                ServerKeyStore.Clear(pVenueID);
                Logger.WriteLog("The stored Server key is no longer accepted and has been discarded, a new sign in is needed", null);
            }

            // This point is reached with no key held in either place, so only a sign in can
            // authorise the machine.
            return requestFromCloud(pVenueID, lLordaliaApiUrl);
        }

        /// <summary>
        /// Asks the local Lordalia.API whether the currently held Server Key is still valid. A 401
        /// status is read as a rejection.
        /// </summary>
        private static bool isStoredKeyStillAccepted(int pVenueID, string pLordaliaApiUrl)
        {
            try
            {
                string lResponse = get(pLordaliaApiUrl + "/auth/IsServerAuthorised", pVenueID, null);
                // This is a substring test, not a JSON parse. Any body containing "true" in any
                // letter case counts as accepted.
                return !string.IsNullOrWhiteSpace(lResponse) && lResponse.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (WebException pException)
            {
                // Response is null for timeouts and connection failures, so those fall through to
                // the keep branch below.
                HttpWebResponse lResponse = pException.Response as HttpWebResponse;
                if (lResponse != null && lResponse.StatusCode == HttpStatusCode.Unauthorized)
                    return false;

                // Anything other than an explicit rejection, a server that is down or unreachable, is
                // treated as "keep it" rather than "throw it away", so a temporary network problem
                // does not destroy a perfectly good cached key.
                Logger.WriteLog("Could not confirm the stored Server key, keeping it and carrying on", pException);
                return true;
            }
            catch (Exception pException)
            {
                Logger.WriteLog("Could not confirm the stored Server key, keeping it and carrying on", pException);
                return true;
            }
        }

        /// <summary>
        /// Signs in with the credentials the user enters and fetches the key for this venue. The
        /// credentials are prompted for again after a wrong password rather than looping on the same
        /// bad values.
        /// </summary>
        private static bool requestFromCloud(int pVenueID, string pLordaliaApiUrl)
        {
            // Null on the first prompt. After that it carries the reason the previous attempt
            // failed into the next prompt.
            string lMessage = null;

            // Rejected credentials and connection errors each use up one of the MAX_ATTEMPTS
            // prompts. Cancelling ends at once.
            for (int lAttempt = 1; lAttempt <= MAX_ATTEMPTS; lAttempt++)
            {
                string lUserName;
                string lPassword;

                // A blank user name or empty password is treated the same as cancelling the
                // prompt.
                if (!isCredentialsEntered(pVenueID, lMessage, out lUserName, out lPassword))
                {
                    Logger.WriteLog("Authorising this machine was cancelled at the sign in prompt", null);
                    return false;
                }

                try
                {
                    string lSessionToken = login(pVenueID, pLordaliaApiUrl, lUserName, lPassword);

                    // An empty token covers both rejected credentials and a session issued for a
                    // different venue.
                    if (string.IsNullOrEmpty(lSessionToken))
                    {
                        lMessage = "That user name or password was not accepted. Please try again.";
                        continue;
                    }

                    string lServerKey = fetchServerKey(pVenueID, pLordaliaApiUrl, lSessionToken);

                    if (string.IsNullOrEmpty(lServerKey))
                    {
                        Logger.WriteLog("Sign in succeeded but the Lordalia API returned no key for this venue", null);
                        // Being signed in with no key is final. The loop does not prompt again.
                        return false;
                    }

                    // The key is held in memory even if Save fails, so this session still works
                    // and the next start asks for a sign in again.
                    ServerKey.SetKey(pVenueID, lServerKey);
                    ServerKeyStore.Save(pVenueID, lServerKey);

                    Logger.WriteLog("This machine was authorised for venue " + pVenueID, null);
                    return true;
                }
                catch (Exception pException)
                {
                    Logger.WriteLog("Authorising this machine failed on attempt " + lAttempt, pException);
                    // Any exception lands here, including a WebException for a 401 and a
                    // JObject.Parse failure. Each one uses up an attempt.
                    lMessage = "Could not reach the Lordalia API. Check the connection and try again.";
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the sign in prompt and reports whether the user supplied a user name and password
        /// rather than cancelling.
        /// </summary>
        private static bool isCredentialsEntered(int pVenueID, string pMessage, out string pUserName, out string pPassword)
        {
            pUserName = string.Empty;
            pPassword = string.Empty;

            using (Forms.CredentialsPrompt lPrompt = new Forms.CredentialsPrompt(pVenueID, pMessage))
            {
                // The result of ShowDialog is ignored. Only credentialsAccepted decides whether
                // the user went ahead.
                lPrompt.ShowDialog();

                if (!lPrompt.credentialsAccepted)
                    return false;

                pUserName = lPrompt.UserName;
                pPassword = lPrompt.Password;
            }

            // The user name must contain something other than whitespace. The password only needs
            // to be non-empty, so a password made only of spaces is allowed.
            return !string.IsNullOrWhiteSpace(pUserName) && !string.IsNullOrEmpty(pPassword);
        }

        /// <summary>
        /// POST pUserName and pPassword to Lordalia.API's auth. The session's SessionLordaliaVenueID must
        /// match before the token is trusted. Returns the session token, or an empty string when the
        /// credentials are not accepted.
        /// </summary>
        private static string login(int pVenueID, string pLordaliaApiUrl, string pUserName, string pPassword)
        {
            string lPayload = JsonConvert.SerializeObject(new
            {
                SessionLordaliaVenueID = pVenueID,
                UserName             = pUserName,
                Password             = pPassword
            });

            string lResponse = post(pLordaliaApiUrl + "/auth", lPayload, pVenueID, null);

            if (string.IsNullOrWhiteSpace(lResponse))
                return string.Empty;

            // A body that is not JSON throws here, and requestFromCloud treats that as a
            // connection failure.
            JObject lSession = JObject.Parse(lResponse);

            // A missing or different SessionLordaliaVenueID gives null or another number. Either
            // one fails this comparison.
            if (lSession.Value<int?>("SessionLordaliaVenueID") != pVenueID)
                return string.Empty;

            return lSession.Value<string>("SessionToken") ?? string.Empty;
        }

        /// <summary>
        /// Reads the key for the signed in venue. Returns an empty string when the server returns none.
        /// </summary>
        private static string fetchServerKey(int pVenueID, string pLordaliaApiUrl, string pSessionToken)
        {
            string lResponse = get(pLordaliaApiUrl + "/auth/GetServerKey", pVenueID, pSessionToken);

            if (string.IsNullOrWhiteSpace(lResponse))
                return string.Empty;

            // The body is expected to be a JSON string literal. A bare unquoted value makes
            // DeserializeObject throw.
            return (JsonConvert.DeserializeObject<string>(lResponse) ?? string.Empty).Trim();
        }

        private static string post(string pUrl, string pBody, int pVenueID, string pSessionToken)
        {
            // The scope is created before the client and disposed after it, so the request runs
            // under TLS 1.2 with the platform's own certificate checks.
            using (new StrictTransportScope())
            using (WebClient lWebClient = buildClient(pVenueID, pSessionToken))
            {
                lWebClient.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                return lWebClient.UploadString(pUrl, "POST", pBody);
            }
        }

        private static string get(string pUrl, int pVenueID, string pSessionToken)
        {
            using (new StrictTransportScope())
            using (WebClient lWebClient = buildClient(pVenueID, pSessionToken))
                return lWebClient.DownloadString(pUrl);
        }

        /// <summary>
        /// A utf-8 encoded WebClient with the request timeout and the standard Lordalia.API headers.
        /// </summary>
        private static WebClient buildClient(int pVenueID, string pSessionToken)
        {
            TimedWebClient lWebClient = new TimedWebClient(REQUEST_TIMEOUT_MS);
            lWebClient.Encoding = Encoding.UTF8;
            lWebClient.Headers["x-VenueID"]       = pVenueID.ToString();
            // Before sign in there is no session token, so "ServerToken" followed by the venue id
            // is sent instead. For venue 12 that is "ServerToken12".
            lWebClient.Headers["x-session-token"] = string.IsNullOrEmpty(pSessionToken) ? "ServerToken" + pVenueID : pSessionToken;

            string lVenueToken = ServerKey.CreateToken(pVenueID);

            // The header is left out rather than sent empty when no key is held.
            if (!string.IsNullOrEmpty(lVenueToken))
                lWebClient.Headers["x-server-token"] = lVenueToken;

            return lWebClient;
        }

        /// <summary>
        /// A WebClient whose requests are given an explicit timeout on their way out. WebClient has
        /// no Timeout property of its own, so without overriding GetWebRequest every request it makes
        /// inherits the framework default of 100 seconds.
        /// </summary>
        private class TimedWebClient : WebClient
        {
            readonly int mTimeoutMs;

            public TimedWebClient(int pTimeoutMs)
            {
                mTimeoutMs = pTimeoutMs;
            }

            protected override WebRequest GetWebRequest(Uri pAddress)
            {
                WebRequest lRequest = base.GetWebRequest(pAddress);

                // base.GetWebRequest can return null, so the timeout is set only when there is a
                // request.
                if (lRequest != null)
                    lRequest.Timeout = mTimeoutMs;

                return lRequest;
            }
        }

        /// <summary>
        /// Pins ServicePointManager to TLS 1.2 with certificate validation left to the platform for
        /// the duration of a request, and puts the previous callback back afterwards.
        /// </summary>
        private class StrictTransportScope : IDisposable
        {
            readonly RemoteCertificateValidationCallback mPreviousCallback;

            public StrictTransportScope()
            {
                mPreviousCallback = ServicePointManager.ServerCertificateValidationCallback;
                // A null callback leaves certificate validation to the platform's default chain
                // and name checks.
                ServicePointManager.ServerCertificateValidationCallback = null;
                // SecurityProtocol is not saved here, and Dispose does not restore it, so Tls12
                // remains in force for the rest of the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            public void Dispose()
            {
                ServicePointManager.ServerCertificateValidationCallback = mPreviousCallback;
            }
        }
    }
}
