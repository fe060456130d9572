using Infrastructure.Common.Utilities;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using TimeAndAttendance.Classes;
using Xunit;

namespace TimeAndAttendance.Tests
{
    /// <summary>
    /// What works with no API: settings, the log, the key store and the branches of TryProvision that
    /// make no request.
    /// </summary>
    public class LocalTests
    {
        private const int VENUE_ID = 9102;

        [Fact]
        public void SettingsAreReadBackAndDefaultWhenMissing()
        {
            SettingsController.WriteToJsonFile(new SettingsController { VenueID = VENUE_ID, URL = "http://localhost:1" });
            SettingsController lRead = SettingsController.ReadFromJsonFile();
            Assert.Equal(VENUE_ID, lRead.VenueID);
            Assert.Equal("http://localhost:1", lRead.URL);

            // With Settings.json gone, reading it gives venue 0 and an empty URL rather than an
            // exception.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.json"));
            lRead = SettingsController.ReadFromJsonFile();
            Assert.Equal(0, lRead.VenueID);
            Assert.Equal("", lRead.URL);
        }

        [Fact]
        public void WriteLogStampsTheSettingsVenue()
        {
            SettingsController.WriteToJsonFile(new SettingsController { VenueID = VENUE_ID, URL = "" });
            string lMessage = "log test " + Guid.NewGuid();
            // WriteLog takes no venue, so the venue in the logged line can only come from the
            // Settings.json written just above.
            Logger.WriteLog(lMessage, new InvalidOperationException("boom"));

            string lLine = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt")).Last();
            Assert.Contains("\t" + VENUE_ID + "\t", lLine);
            Assert.Contains(lMessage, lLine);
            Assert.Contains("boom", lLine);
        }

        [Fact]
        public void ServerKeyStoreKeepsOneTrimmedKeyPerVenue()
        {
            // The spaces and newline around the key are trimmed, and a venue with nothing stored
            // gives an empty string rather than null.
            Assert.True(ServerKeyStore.Save(VENUE_ID, "  stored key \n"));
            try
            {
                Assert.Equal("stored key", ServerKeyStore.Load(VENUE_ID));
                Assert.Equal("", ServerKeyStore.Load(VENUE_ID + 1));
            }
            finally
            {
                ServerKeyStore.Clear(VENUE_ID);
            }
            Assert.Equal("", ServerKeyStore.Load(VENUE_ID));
        }

        [Fact]
        public void TryProvisionNeedsAVenueAndAUrl()
        {
            ServerKey.ClearKey();
            Assert.False(KeyProvisioner.TryProvision(0, "http://localhost:1"));
            // A URL of only whitespace counts as missing, as venue 0 does.
            Assert.False(KeyProvisioner.TryProvision(VENUE_ID, " "));
        }

        [Fact]
        public void APCKeyAuthorisesWithNoRequestAndNoPrompt()
        {
            ServerKey.ClearKey();
            // The finally block deletes this subkey, so the PC key cannot authorise later tests
            // for this venue.
            string lPath = @"SOFTWARE\Lordalia\LO" + VENUE_ID;
            using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(lPath))
                lKey.SetValue("PCKey", "pc key");
            try
            {
                bool lResult = false;
                // Nothing listens on the URL, so any request would fail and lead to the prompt.
                Assert.Empty(StandInApi.answerPrompts(() => lResult = KeyProvisioner.TryProvision(VENUE_ID, "http://localhost:" + StandInApi.freePort())));
                Assert.True(lResult);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(lPath);
            }
        }
    }
}
