/*
 * Appends one tab-separated line per call to Log.txt: the local time, the venue id, the type, the
 * category, the message and the exception's type name and message. When asked, it then shows the
 * message in a box.
 */
using Infrastructure.Common.Enums;
using System;
using System.IO;
using System.Windows.Forms;

namespace Logging
{
    /// <summary>
    /// Appends log entries, one line each, to Log.txt beside the executable.
    /// </summary>
    public static class CustomLogger
    {
        private static readonly string mLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");

        public static void CreateLog(int pVenueID, LordaliaLogType pLogType, string pMessage, Exception pException, bool pShowMessage, LordaliaLogCategory pCategory)
        {
            // With no exception this field is empty, so every line keeps the same number of
            // fields.
            string lException = pException == null ? string.Empty : pException.GetType().Name + ": " + pException.Message;
            File.AppendAllText(mLogPath, string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), pVenueID, pLogType, pCategory, pMessage, lException) + Environment.NewLine);

            if (pShowMessage)
                MessageBox.Show(pMessage, "Time and Attendance");
        }
    }
}
