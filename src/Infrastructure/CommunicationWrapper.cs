using Infrastructure.Common.Enums;
using Infrastructure.Common.Utilities;
using Newtonsoft.Json;
using System.Net;
using System.Text;
using TimeAndAttendance.Classes;

namespace Infrastructure.Common
{
    /// <summary>
    /// Sends JSON requests to Lordalia.API at the URL in Settings.json. Errors are thrown to the caller.
    /// </summary>
    public class CommunicationWrapper
    {
        private readonly SettingsController mSettings = SettingsController.ReadFromJsonFile();

        public T Get<T>(string pPath)
        {
            using (WebClient lWebClient = buildClient())
                return JsonConvert.DeserializeObject<T>(lWebClient.DownloadString(mSettings.URL.TrimEnd('/') + pPath));
        }

        public T Post<T>(string pPath, object pBody)
        {
            using (WebClient lWebClient = buildClient())
            {
                lWebClient.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                return JsonConvert.DeserializeObject<T>(lWebClient.UploadString(mSettings.URL.TrimEnd('/') + pPath, "POST", JsonConvert.SerializeObject(pBody)));
            }
        }

        private WebClient buildClient()
        {
            WebClient lWebClient = new WebClient { Encoding = Encoding.UTF8 };
            lWebClient.Headers["x-VenueID"] = mSettings.VenueID.ToString();

            // The PC key left by the venue's installer authorises this machine ahead of a key from a
            // sign in, as in KeyProvisioner.
            string lToken = VenueToken.Create(mSettings.VenueID, VenueKeySource.PCKey);
            if (string.IsNullOrEmpty(lToken))
                lToken = ServerKey.CreateToken(mSettings.VenueID);

            if (!string.IsNullOrEmpty(lToken))
                lWebClient.Headers["x-server-token"] = lToken;

            return lWebClient;
        }
    }
}
