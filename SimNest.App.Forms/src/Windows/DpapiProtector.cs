/*
 * Keeps the device token on disk protected by DPAPI for the current user, as base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SimNest.Core.Config;

namespace SimNest.App.Windows
{
    public sealed class DpapiProtector : IDataProtector
    {
        public string Protect(string plaintext)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser));
        }

        public string Unprotect(string ciphertext)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ciphertext), null, DataProtectionScope.CurrentUser));
        }
    }
}
