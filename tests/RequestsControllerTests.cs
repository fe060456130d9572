using Infrastructure.Common.Models;
using Infrastructure.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TimeAndAttendance.Classes;
using Xunit;

namespace TimeAndAttendance.Tests
{
    /// <summary>
    /// RequestsController's calls against the stand-in API, from a process that KeyProvisioner has
    /// authorised with a stored key, as the program does.
    /// </summary>
    public class RequestsControllerTests : IClassFixture<StandInApi>, IDisposable
    {
        private readonly StandInApi mApi;

        public RequestsControllerTests(StandInApi pApi)
        {
            mApi = pApi;
            SettingsController.WriteToJsonFile(new SettingsController { VenueID = StandInApi.VENUE_ID, URL = mApi.Url });
            ServerKey.ClearKey();
            ServerKeyStore.Save(StandInApi.VENUE_ID, mApi.Key);
            Assert.True(KeyProvisioner.TryProvision(StandInApi.VENUE_ID, mApi.Url));
        }

        public void Dispose()
        {
            ServerKey.ClearKey();
            ServerKeyStore.Clear(StandInApi.VENUE_ID);
        }

        [Fact]
        public void IsRunningOnlyForItsVenue()
        {
            Assert.True(RequestsController.IsRunning(StandInApi.VENUE_ID));
            Assert.False(RequestsController.IsRunning(StandInApi.VENUE_ID + 1));

            // A URL where nothing listens gives false rather than an exception. The next test's
            // constructor rewrites Settings.json, so this URL does not carry over.
            SettingsController.WriteToJsonFile(new SettingsController { VenueID = StandInApi.VENUE_ID, URL = "http://localhost:" + StandInApi.freePort() });
            Assert.False(RequestsController.IsRunning(StandInApi.VENUE_ID));
        }

        [Fact]
        public void UsersAreListedAndAdded()
        {
            Assert.Equal(new[] { "manager", "anna", "ben" }, RequestsController.LoadAllUsers().Take(3).Select(pUser => pUser.UserName));

            SdlUserModel lSaved = RequestsController.SaveOnlyUser(new SdlUserModel { UserName = "carla", IsActive = true });
            Assert.True(lSaved.UserID > 3);
            Assert.Contains(RequestsController.LoadAllUsers(), pUser => pUser.UserID == lSaved.UserID && pUser.UserName == "carla");
        }

        [Fact]
        public void ClockInAndOutAreSavedAndListed()
        {
            DateTime lClockIn = new DateTime(2026, 12, 10, 8, 0, 0);
            // Saving with false adds the record under a new id, and saving it again with true
            // replaces the record with that id. GetClockInOutPerUser returns the user's latest
            // record by clock in, so it then shows the clock out.
            TimeAndAttendanceModel lRecord = RequestsController.SaveUserTimeAndAttendance(new List<TimeAndAttendanceModel> { new TimeAndAttendanceModel { UserID = 2, ClockIn = lClockIn } }, false).Single();
            Assert.True(lRecord.ID > 2);
            Assert.Equal(lRecord.ID, RequestsController.GetClockInOutPerUser(2).ID);

            lRecord.ClockOut = lClockIn.AddHours(8);
            RequestsController.SaveUserTimeAndAttendance(new List<TimeAndAttendanceModel> { lRecord }, true);
            Assert.Equal(lRecord.ClockOut, RequestsController.GetClockInOutPerUser(2).ClockOut);

            var lRow = RequestsController.LoadTimeAndAttendanceAppData(lClockIn.Date, lClockIn.Date.AddDays(1)).Single();
            Assert.Equal("anna", lRow.UserName);
            Assert.Equal(lRecord.ClockOut, lRow.ClockOut);
            // The date range is matched against ClockIn, so the following day's span finds
            // nothing.
            Assert.Empty(RequestsController.LoadTimeAndAttendanceAppData(lClockIn.AddDays(1), lClockIn.AddDays(2)));
        }

        [Fact]
        public void ServerTimeAndOpenTables()
        {
            Assert.InRange(RequestsController.GetServerDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.True(RequestsController.UserOpenTableExists(2));
            Assert.False(RequestsController.UserOpenTableExists(1));
        }

        [Fact]
        public void ACallWithNoKeyHeldIsRefused()
        {
            ServerKey.ClearKey();
            WebException lException = Assert.Throws<WebException>(() => RequestsController.LoadAllUsers());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)lException.Response).StatusCode);
        }
    }
}
