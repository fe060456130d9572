using Infrastructure.Common.Utilities;
using System;
using System.Collections.Generic;
using TimeAndAttendance.Classes;
using Xunit;

namespace TimeAndAttendance.Tests
{
    /// <summary>
    /// Authorising this machine through TryProvision against the stand-in API.
    /// </summary>
    public class KeyProvisionerTests : IClassFixture<StandInApi>, IDisposable
    {
        private const int VENUE_ID = StandInApi.VENUE_ID;
        private readonly StandInApi mApi;

        public KeyProvisionerTests(StandInApi pApi)
        {
            mApi = pApi;
            Dispose();
        }

        public void Dispose()
        {
            ServerKey.ClearKey();
            ServerKeyStore.Clear(VENUE_ID);
        }

        /// <summary>
        /// lResult starts as the opposite of pExpected, so a result that is never set cannot pass
        /// the assertion; the prompt texts are returned for the caller to check.
        /// </summary>
        private List<string> provision(int pVenueID, string pUrl, bool pExpected, params string[] pAnswers)
        {
            bool lResult = !pExpected;
            List<string> lShown = StandInApi.answerPrompts(() => lResult = KeyProvisioner.TryProvision(pVenueID, pUrl), pAnswers);
            Assert.Equal(pExpected, lResult);
            return lShown;
        }

        [Fact]
        public void AStoredKeyIsUsedUntilTheApiRefusesIt()
        {
            ServerKeyStore.Save(VENUE_ID, mApi.Key);
            Assert.Empty(provision(VENUE_ID, mApi.Url, true));

            // With nothing listening the key cannot be checked, and it is kept.
            ServerKey.ClearKey();
            ServerKeyStore.Save(VENUE_ID, "unchecked key");
            Assert.Empty(provision(VENUE_ID, "http://localhost:" + StandInApi.freePort(), true));
            Assert.Equal("unchecked key", ServerKeyStore.Load(VENUE_ID));

            // A refused key is discarded and the sign in prompt shown, where Cancel gives false.
            ServerKey.ClearKey();
            Assert.Single(provision(VENUE_ID, mApi.Url, false));
            Assert.Equal("", ServerKeyStore.Load(VENUE_ID));
            Assert.False(ServerKey.HasKey(VENUE_ID));
        }

        [Fact]
        public void SigningInHoldsAndStoresTheKey()
        {
            List<string> lShown = provision(VENUE_ID, mApi.Url, true, "manager:wrong", "manager:manager1");

            Assert.Equal(2, lShown.Count);
            Assert.DoesNotContain("not accepted", lShown[0]);
            Assert.Contains("That user name or password was not accepted", lShown[1]);
            Assert.True(ServerKey.HasKey(VENUE_ID));
            Assert.Equal(mApi.Key, ServerKeyStore.Load(VENUE_ID));
        }

        [Fact]
        public void ASessionForAnotherVenueIsRefused()
        {
            List<string> lShown = provision(VENUE_ID + 1, mApi.Url, false, "manager:manager1");

            Assert.Equal(2, lShown.Count);
            Assert.Contains("not accepted", lShown[1]);
            Assert.False(ServerKey.HasKey(VENUE_ID + 1));
        }
    }
}
