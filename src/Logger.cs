using Infrastructure.Common.Enums;
using Logging;
using System;

namespace TimeAndAttendance.Classes
{
    /// <summary>
    /// Writes to the log through CustomLogger, stamped with the venue id from this application's
    /// settings.
    /// </summary>
    public class Logger
    {
        private static int getAppVenueID()
        {
            // -1 marks the case where no settings could be read. A missing file gives 0 instead,
            // because ReadFromJsonFile returns defaults.
            int lVenueID = -1;
            // Settings.json is read again on every log write. The venue id is not cached.
            SettingsController lSettings = SettingsController.ReadFromJsonFile();

            if (lSettings != null)
                lVenueID = lSettings.VenueID;

            return lVenueID;
        }

        public static void WriteLog(string pMessage, Exception pException)
        {
            // Every entry goes out as an Exception-type log in the Data category, even when it is
            // only informational.
            CustomLogger.CreateLog(getAppVenueID(), LordaliaLogType.Exception, pMessage, pException, false, LordaliaLogCategory.Data);
        }
    }
}
