/*
 * Holds the signed-in user's details in static fields shared by the whole process and turns them
 * into a per-user folder under local application data. KeyStore and WalletStore build every path
 * from CurrentUserRootDir, so changing Email or Username switches which files they read and write.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Altalix.Core
{
    public static class AppState
    {
        public static string BaseUrl = "https://mail-service.example/emailw";

        public static string Username = "";
        public static string Email = "";
        public static bool LoggedIn = false;

        /// <summary>
        /// Prefers Email over Username and falls back to "default" when both are blank. The value
        /// is not trimmed or lowercased, so emails that differ only in case give different folder
        /// names.
        /// </summary>
        public static string CurrentUserKey
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Email))
                    return MakeSafeFolderName(Email);

                if (!string.IsNullOrWhiteSpace(Username))
                    return MakeSafeFolderName(Username);

                return "default";
            }
        }

        public static string CurrentUserRootDir
        {
            get
            {
                string baseRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AltalixWin", "Users");

                return Path.Combine(baseRoot, CurrentUserKey);
            }
        }

        private static string MakeSafeFolderName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "default";

            char[] invalid = Path.GetInvalidFileNameChars();
            string clean = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());

            if (string.IsNullOrWhiteSpace(clean))
                return "default";

            return clean;
        }

    }
}
