// Stand-in for Lordalia.API, the venue's local API that Time and Attendance calls and that can't be
// had here. It serves one venue from a JSON data file and keeps every change in memory.
// Usage: LordaliaApi.exe [prefix, default http://localhost:5080/] [data file, default LordaliaData.json beside it]
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LordaliaApi
{
    internal static class Program
    {
        private static VenueData mData;
        private static readonly HashSet<string> mSessions = new HashSet<string>();

        private static void Main(string[] pArgs)
        {
            string lPrefix = pArgs.Length > 0 ? pArgs[0] : "http://localhost:5080/";
            string lDataPath = pArgs.Length > 1 ? pArgs[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordaliaData.json");
            mData = JsonConvert.DeserializeObject<VenueData>(File.ReadAllText(lDataPath));

            HttpListener lListener = new HttpListener();
            lListener.Prefixes.Add(lPrefix);
            lListener.Start();
            Console.WriteLine("Lordalia API stand-in for venue " + mData.VenueID + " listening on " + lPrefix);

            while (true)
            {
                HttpListenerContext lContext = lListener.GetContext();
                byte[] lBody = new byte[0];
                try
                {
                    lBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer(lContext.Request)));
                    lContext.Response.ContentType = "application/json; charset=utf-8";
                }
                catch (UnauthorizedAccessException)
                {
                    lContext.Response.StatusCode = 401;
                }
                catch (Exception lException)
                {
                    lContext.Response.StatusCode = lException is KeyNotFoundException ? 404 : 500;
                    lBody = Encoding.UTF8.GetBytes(lException.Message);
                }
                Console.WriteLine(lContext.Request.HttpMethod + " " + lContext.Request.Url.PathAndQuery + " " + lContext.Response.StatusCode);
                lContext.Response.OutputStream.Write(lBody, 0, lBody.Length);
                lContext.Response.Close();
            }
        }

        private static object answer(HttpListenerRequest pRequest)
        {
            string lPath = pRequest.Url.AbsolutePath;
            var lQuery = pRequest.QueryString;

            switch (lPath)
            {
                case "/utils/IsRunning":
                    return lQuery["pVenueID"] == mData.VenueID.ToString();
                case "/auth":
                    Login lLogin = read<Login>(pRequest);
                    string lSession = string.Empty;
                    if (mData.Users.Any(pUser => pUser.IsActive && pUser.UserName == lLogin.UserName && pUser.Password == lLogin.Password))
                    {
                        lSession = Guid.NewGuid().ToString("N");
                        mSessions.Add(lSession);
                    }
                    return new { SessionLordaliaVenueID = mData.VenueID, SessionToken = lSession };
                case "/auth/GetServerKey":
                    demand(mSessions.Contains(pRequest.Headers["x-session-token"] ?? string.Empty));
                    return mData.ServerKey;
            }

            // Everything past this point needs the token of the venue's Server Key or PC key.
            string lToken = pRequest.Headers["x-server-token"];
            demand(lToken != null && (lToken == tokenOf(mData.ServerKey) || (!string.IsNullOrEmpty(mData.PCKey) && lToken == tokenOf(mData.PCKey))));

            switch (lPath)
            {
                case "/auth/IsServerAuthorised":
                    return true;
                case "/dataTables/LoadAllUsers":
                    return mData.Users;
                case "/admin/user/SaveOnlyUser":
                    User lUser = read<User>(pRequest);
                    if (lUser.UserID == 0)
                        lUser.UserID = mData.Users.Max(pUser => pUser.UserID) + 1;
                    else
                        lUser.Password = mData.Users.Where(pUser => pUser.UserID == lUser.UserID).Select(pUser => pUser.Password).FirstOrDefault();
                    mData.Users.RemoveAll(pUser => pUser.UserID == lUser.UserID);
                    mData.Users.Add(lUser);
                    return lUser;
                case "/admin/user/LoadTimeAndAttendanceAppData":
                    DateTime lStart = DateTime.Parse(lQuery["pStartDate"], CultureInfo.InvariantCulture);
                    DateTime lEnd = DateTime.Parse(lQuery["pEndDate"], CultureInfo.InvariantCulture);
                    bool lOnlyActive = lQuery["pIsActive"] == bool.TrueString;
                    return from lRecord in mData.Records
                           join lRecordUser in mData.Users on lRecord.UserID equals lRecordUser.UserID
                           where lRecord.ClockIn >= lStart && lRecord.ClockIn <= lEnd && (lRecordUser.IsActive || !lOnlyActive)
                           select new { lRecord.UserID, lRecordUser.UserName, lRecord.ClockIn, lRecord.ClockOut };
                case "/admin/user/GetClockInOutPerUser":
                    int lUserID = int.Parse(lQuery["pUserID"]);
                    return mData.Records.Where(pRecord => pRecord.UserID == lUserID).OrderBy(pRecord => pRecord.ClockIn).LastOrDefault();
                case "/utils/GetServerDateTime":
                    return DateTime.Now;
                case "/admin/user/SaveUserTimeAndAttendance":
                    List<Record> lRecords = read<List<Record>>(pRequest);
                    foreach (Record lRecord in lRecords)
                    {
                        if (lQuery["pUpdate"] == bool.TrueString)
                            mData.Records.RemoveAll(pRecord => pRecord.ID == lRecord.ID);
                        else
                            lRecord.ID = mData.Records.Select(pRecord => pRecord.ID).DefaultIfEmpty().Max() + 1;
                        mData.Records.Add(lRecord);
                    }
                    return lRecords;
                case "/POSApp/UserOpenTableExists":
                    return mData.OpenTables.Contains(int.Parse(lQuery["pUserID"]));
            }
            throw new KeyNotFoundException("No such call: " + lPath);
        }

        private static void demand(bool pAuthorised)
        {
            if (!pAuthorised)
                throw new UnauthorizedAccessException();
        }

        private static T read<T>(HttpListenerRequest pRequest)
        {
            using (StreamReader lReader = new StreamReader(pRequest.InputStream, Encoding.UTF8))
                return JsonConvert.DeserializeObject<T>(lReader.ReadToEnd());
        }

        /// <summary>
        /// The token that a client sends for a key: Base64 of the HMAC-SHA256 of the venue id, keyed with the key.
        /// </summary>
        private static string tokenOf(string pKey)
        {
            using (HMACSHA256 lHmac = new HMACSHA256(Encoding.UTF8.GetBytes(pKey)))
                return Convert.ToBase64String(lHmac.ComputeHash(Encoding.UTF8.GetBytes(mData.VenueID.ToString())));
        }
    }

    internal class VenueData
    {
        public int VenueID { get; set; }
        public string ServerKey { get; set; }
        public string PCKey { get; set; }
        public List<User> Users { get; set; }
        public List<Record> Records { get; set; }
        public List<int> OpenTables { get; set; }
    }

    internal class Login
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    internal class User
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Passwords are read from the data file but never sent.
        /// </summary>
        public bool ShouldSerializePassword()
        {
            return false;
        }
    }

    internal class Record
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public DateTime? ClockIn { get; set; }
        public DateTime? ClockOut { get; set; }
    }
}
