/*
 * Sends each call to the local Lordalia.API through a fresh CommunicationWrapper. Each method
 * builds its relative path and query string by concatenation and returns the deserialised reply.
 * Only IsRunning catches errors, so a failure in any other method reaches its caller.
 */
using Infrastructure.Common;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using System;
using System.Collections.Generic;

namespace TimeAndAttendance.Classes
{
    public class RequestsController
    {
        /// <summary>
        /// A new wrapper is made for every request, so this class keeps no state between calls.
        /// </summary>
        private static CommunicationWrapper GetCommunicationWrapper()
        {
            return new CommunicationWrapper();
        }

        /// <summary>
        /// Quick health check of the local Lordalia.API. Returns false on any error.
        /// </summary>
        public static bool IsRunning(int pVenueID)
        {
            // Any exception counts as not running, whether the server is unreachable or its reply
            // cannot be read, so callers cannot tell the two apart.
            try
            {
                return GetCommunicationWrapper().Get<bool>("/utils/IsRunning?pVenueID=" + pVenueID.ToString());
            }
            catch
            {
                return false;
            }
        }

        public static List<SdlUserModel> LoadAllUsers()
        {
            return GetCommunicationWrapper().Get<List<SdlUserModel>>("/dataTables/LoadAllUsers");
        }

        public static SdlUserModel SaveOnlyUser(SdlUserModel pUser)
        {
            return GetCommunicationWrapper().Post<SdlUserModel>("/admin/user/SaveOnlyUser", pUser);
        }

        public static List<TimeAndAttendanceHistoryData> LoadTimeAndAttendanceAppData(DateTime pStartDate, DateTime pEndDate)
        {
            // Both bounds are sent to the second in year-month-day hour:minute:second form.
            // pIsActive is always sent as "True", which is what bool.ToString gives.
            return GetCommunicationWrapper().Get<List<TimeAndAttendanceHistoryData>>(
                        "/admin/user/LoadTimeAndAttendanceAppData?pStartDate=" + pStartDate.ToString("yyyy-MM-dd HH:mm:ss") +
                        "&pEndDate=" + pEndDate.ToString("yyyy-MM-dd HH:mm:ss") +
                        "&pIsActive=" + true.ToString());
        }

        public static TimeAndAttendanceModel GetClockInOutPerUser(int pUserID)
        {
            return GetCommunicationWrapper().Get<TimeAndAttendanceModel>("/admin/user/GetClockInOutPerUser?pUserID=" + pUserID.ToString());
        }

        public static DateTime GetServerDateTime()
        {
            return GetCommunicationWrapper().Get<DateTime>("/utils/GetServerDateTime");
        }

        public static List<TimeAndAttendanceModel> SaveUserTimeAndAttendance(List<TimeAndAttendanceModel> pUserInfo, bool pUpdate)
        {
            // pUpdate goes in the query as "True" or "False", and the list travels as the request
            // body.
            return GetCommunicationWrapper().Post<List<TimeAndAttendanceModel>>("/admin/user/SaveUserTimeAndAttendance?pUpdate=" + pUpdate.ToString(), pUserInfo);
        }

        public static bool UserOpenTableExists(int pUserID)
        {
            return GetCommunicationWrapper().Get<bool>("/POSApp/UserOpenTableExists?pUserID=" + pUserID.ToString());
        }
    }
}
