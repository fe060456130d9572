/*
 * Keeps the venue id and API URL in a Settings.json file in the application's base directory.
 * Logger reads this file again on every log write.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TimeAndAttendance.Classes
{
    public class SettingsController
    {
        public int VenueID { get; set; }
        public string URL { get; set; }

        private static String _JSONPATH = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.json");

        public static void WriteToJsonFile(SettingsController pSettings)
        {
            string lStrJson = JsonConvert.SerializeObject(pSettings);
            // Replaces the whole file each time, so any field missing from pSettings is lost.
            File.WriteAllText(_JSONPATH, lStrJson);
        }

        public static SettingsController ReadFromJsonFile()
        {
            if (File.Exists(_JSONPATH))
            {
                string lStrJson = File.ReadAllText(_JSONPATH);
                return JsonConvert.DeserializeObject<SettingsController>(lStrJson);
            }
            else
            {
                // A missing file gives an empty URL and venue id 0 rather than null, so Logger
                // stamps entries with 0.
                return new SettingsController
                {
                    URL = "",
                    VenueID = 0
                };
            }
        }
    }
}
