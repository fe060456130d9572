using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace TimeAndAttendance.Classes
{
    /// <summary>
    /// Remembers the per venue Server Key on this machine once one has been obtained, so a later
    /// start does not need a staff member to sign in again.
    ///
    /// The value is held under SOFTWARE\Lordalia\LO{venueID}\Server, one key per venue so two venue
    /// installs on one machine do not clobber each other, in the local machine hive with the current
    /// user's hive as a fallback, and it is read from both the 32 bit and 64 bit registry views. It
    /// is protected with ProtectedData, so only ciphertext is stored.
    /// </summary>
    internal static class ServerKeyStore
    {
        const string VALUE_NAME    = "ServerKeyProtected";

        const string ENTROPY_PREFIX = "Lordalia:ServerKey:";

        /// <summary>
        /// Returns the saved Server Key for this venue, or an empty string when none has been saved
        /// on this machine or the saved value could not be decrypted (for example after the machine
        /// key changes, in which case the user is simply asked to sign in again).
        /// </summary>
        public static string Load(int pVenueID)
        {
            // Venue ids of zero or below never touch the registry.
            if (pVenueID <= 0)
                return string.Empty;

            // The local machine copy is tried first. The current user copy is read only when the
            // machine copy is absent or cannot be decrypted.
            string lKey = loadFrom(RegistryHive.LocalMachine, DataProtectionScope.LocalMachine, pVenueID);

            if (!string.IsNullOrEmpty(lKey))
                return lKey;

            return loadFrom(RegistryHive.CurrentUser, DataProtectionScope.CurrentUser, pVenueID);
        }

        /// <summary>
        /// Saves the Server Key for this venue to the machine's protected storage, never plaintext.
        /// Returns true on success.
        /// </summary>
        public static bool Save(int pVenueID, string pServerKey)
        {
            if (pVenueID <= 0)
                return false;

            if (string.IsNullOrWhiteSpace(pServerKey))
                return false;

            // The current user hive is the fallback, used when writing to the local machine hive
            // fails, for example without administrator rights.
            if (saveTo(RegistryHive.LocalMachine, DataProtectionScope.LocalMachine, pVenueID, pServerKey))
                return true;

            return saveTo(RegistryHive.CurrentUser, DataProtectionScope.CurrentUser, pVenueID, pServerKey);
        }

        /// <summary>
        /// Removes the saved Server Key for this venue from both registry hives that Save writes to.
        /// </summary>
        public static void Clear(int pVenueID)
        {
            if (pVenueID <= 0)
                return;

            // Save writes to the local machine hive first, so clearing only the current user hive
            // would leave a rejected key to be loaded again at the next start.
            foreach (RegistryHive lHiveName in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    // Each hive is opened in the default view, the one saveTo writes to.
                    using (RegistryKey lHive = RegistryKey.OpenBaseKey(lHiveName, RegistryView.Default))
                    using (RegistryKey lKey = lHive.OpenSubKey(buildSubKeyPath(pVenueID), true))
                    {
                        if (lKey == null)
                            continue;

                        // Passing false means a value that is already gone does not throw.
                        lKey.DeleteValue(VALUE_NAME, false);
                    }
                }
                catch (Exception lException)
                {
                    Classes.Logger.WriteLog("Stale Server key could not be removed from the registry", lException);
                }
            }
        }

        private static string loadFrom(RegistryHive pHive, DataProtectionScope pScope, int pVenueID)
        {
            // The 32 bit view is tried before the 64 bit one. The first view with a non-blank
            // value wins, even if it later fails to decrypt.
            string lCipherText = readValue(pHive, RegistryView.Registry32, pVenueID);

            if (string.IsNullOrWhiteSpace(lCipherText))
                lCipherText = readValue(pHive, RegistryView.Registry64, pVenueID);

            if (string.IsNullOrWhiteSpace(lCipherText))
                return string.Empty;

            try
            {
                // The entropy includes the venue id, so ciphertext copied under another venue's
                // key does not decrypt. The scope must match the one used by saveTo for the same
                // hive.
                byte[] lPlainBytes = ProtectedData.Unprotect(Convert.FromBase64String(lCipherText), buildEntropy(pVenueID), pScope);
                return Encoding.UTF8.GetString(lPlainBytes);
            }
            catch (Exception lException)
            {
                Classes.Logger.WriteLog("Stored Server key could not be read and will be requested again", lException);
                return string.Empty;
            }
        }

        private static string readValue(RegistryHive pHive, RegistryView pView, int pVenueID)
        {
            try
            {
                using (RegistryKey lHive = RegistryKey.OpenBaseKey(pHive, pView))
                using (RegistryKey lKey = lHive.OpenSubKey(buildSubKeyPath(pVenueID), false))
                {
                    if (lKey == null)
                        return string.Empty;

                    object lValue = lKey.GetValue(VALUE_NAME);
                    return lValue == null ? string.Empty : lValue.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool saveTo(RegistryHive pHive, DataProtectionScope pScope, int pVenueID, string pServerKey)
        {
            try
            {
                // The key is trimmed before it is protected, so Load returns it without
                // surrounding whitespace.
                byte[] lProtected = ProtectedData.Protect(Encoding.UTF8.GetBytes(pServerKey.Trim()), buildEntropy(pVenueID), pScope);
                string lCipherText = Convert.ToBase64String(lProtected);
                string lSubKeyPath = buildSubKeyPath(pVenueID);

                // Writes go to the default view, which depends on whether the process is 32 or 64
                // bit. Load tries both views so it finds the value either way.
                using (RegistryKey lHive = RegistryKey.OpenBaseKey(pHive, RegistryView.Default))
                using (RegistryKey lKey = lHive.CreateSubKey(lSubKeyPath))
                {
                    if (lKey == null)
                        return false;

                    lKey.SetValue(VALUE_NAME, lCipherText, RegistryValueKind.String);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static byte[] buildEntropy(int pVenueID)
        {
            // For venue 12 the entropy is the UTF-8 bytes of "Lordalia:ServerKey:12".
            return Encoding.UTF8.GetBytes(ENTROPY_PREFIX + pVenueID);
        }

        private static string buildSubKeyPath(int pVenueID)
        {
            // For venue 12 the path is SOFTWARE\Lordalia\LO12\Server.
            return @"SOFTWARE\Lordalia\LO" + pVenueID + @"\Server";
        }
    }
}
