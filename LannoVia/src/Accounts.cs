using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LannoVia
{
    internal class Credential
    {
        public string Account;
        public string Password;
    }

    /// <summary>
    /// The remembered account. The password is protected for the current Windows user, so the
    /// file is useless to anyone else.
    /// </summary>
    internal static class CredentialStore
    {
        private static string FilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LannoViaClient", "account.dat");
        }

        /// <summary>
        /// Null when nothing is remembered or the file cannot be read back.
        /// </summary>
        public static Credential Load()
        {
            try
            {
                if (!File.Exists(FilePath())) return null;
                string[] lines = File.ReadAllLines(FilePath());
                byte[] password = ProtectedData.Unprotect(Convert.FromBase64String(lines[1]), null, DataProtectionScope.CurrentUser);
                return new Credential { Account = lines[0], Password = Encoding.UTF8.GetString(password) };
            }
            catch { return null; }
        }

        public static void Save(string account, string password)
        {
            byte[] protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
            File.WriteAllLines(FilePath(), new[] { account, Convert.ToBase64String(protectedPassword) });
        }

        public static void Forget()
        {
            try { File.Delete(FilePath()); } catch {}
        }
    }
}
