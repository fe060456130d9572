using Infrastructure.Common.Enums;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Infrastructure.Common.Utilities
{
    /// <summary>
    /// Holds the Server Key of one venue in memory for the rest of the process.
    /// </summary>
    public static class ServerKey
    {
        private static int mVenueID;
        private static string mKey;

        public static bool HasKey(int pVenueID)
        {
            return mKey != null && mVenueID == pVenueID;
        }

        public static void SetKey(int pVenueID, string pKey)
        {
            mVenueID = pVenueID;
            mKey = pKey;
        }

        public static void ClearKey()
        {
            mKey = null;
        }

        /// <summary>
        /// The token made from the held key, or an empty string when no key is held for this venue.
        /// </summary>
        public static string CreateToken(int pVenueID)
        {
            return HasKey(pVenueID) ? VenueToken.FromKey(pVenueID, mKey) : string.Empty;
        }
    }

    public static class VenueToken
    {
        /// <summary>
        /// The token made from the PC key that the venue's installer leaves on this machine, or an
        /// empty string when there is none. This program only ever reads that key.
        /// </summary>
        public static string Create(int pVenueID, VenueKeySource pSource)
        {
            using (RegistryKey lKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lordalia\LO" + pVenueID))
            {
                string lPCKey = lKey == null ? null : lKey.GetValue("PCKey") as string;
                return string.IsNullOrEmpty(lPCKey) ? string.Empty : FromKey(pVenueID, lPCKey);
            }
        }

        /// <summary>
        /// Base64 of the HMAC-SHA256 of the venue id in decimal, keyed with pKey, which is what
        /// Lordalia.API checks in the x-server-token header.
        /// </summary>
        internal static string FromKey(int pVenueID, string pKey)
        {
            using (HMACSHA256 lHmac = new HMACSHA256(Encoding.UTF8.GetBytes(pKey)))
                return Convert.ToBase64String(lHmac.ComputeHash(Encoding.UTF8.GetBytes(pVenueID.ToString())));
        }
    }
}
