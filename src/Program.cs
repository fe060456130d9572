using System;
using System.Windows.Forms;
using TimeAndAttendance.Classes;

namespace TimeAndAttendance
{
    internal static class Program
    {
        /// <summary>
        /// Checks that Lordalia.API is running for the venue in Settings.json, authorises this machine
        /// to call it and tells the user the outcome.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            SettingsController lSettings = SettingsController.ReadFromJsonFile();
            string lMessage;

            if (!RequestsController.IsRunning(lSettings.VenueID))
                lMessage = "The Lordalia API is not running for venue " + lSettings.VenueID + " at " + lSettings.URL + ".";
            else if (KeyProvisioner.TryProvision(lSettings.VenueID, lSettings.URL))
                lMessage = "This machine is authorised for venue " + lSettings.VenueID + ".";
            else
                lMessage = "This machine could not be authorised for venue " + lSettings.VenueID + ".";

            MessageBox.Show(lMessage, "Time and Attendance");
        }
    }
}
