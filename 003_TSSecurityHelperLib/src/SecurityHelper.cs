/*
 * Gives callers the service's RSA key pair from one fixed machine container, and adds SHA-512
 * hashing and a string compare for hashes. The private key is created on first request at the
 * fixed size. The public key is derived from it on every call. ExtractPrivateRsaKey returns the
 * private key only to a caller who presents the matching public-key XML.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TS.SecurityHelperLib
{
    public static class SecurityHelper
    {
        private static readonly string _KeyContainerName = "TServiceCTITC";
        private static readonly int _KeySize = 1024;

        public static byte[] ComputeHashSHA512(string password)
        {
            // Hashes the UTF-8 bytes of the password, giving 64 bytes.
            var sha512 = new SHA512Managed();
            var bytes = sha512.ComputeHash(Encoding.UTF8.GetBytes(password));
            sha512.Clear();

            return bytes;
        }

        /// <summary>
        /// Stuck in-time Compare für Hash-Strings.
        /// </summary>
        public static bool ComparePassword(string password1, string password2)
        {
            var passwordsAreEqual = true;
            if (password1.Length == password2.Length)
            {
                // Every character is visited even after a mismatch, so equal-length inputs take
                // the same time. Different lengths return false without looping, and a null
                // argument throws.
                for (var i = 0; i < password1.Length; i++)
                {
                    if (!password1[i].Equals(password2[i]))
                        passwordsAreEqual = false;
                }
            }
            else
                passwordsAreEqual = false;

            return passwordsAreEqual;
        }

        /// <summary>
        /// Liefert erzeugten Private Key
        /// </summary>
        public static string GetPrivateTServiceRSAKey()
        {
            string key;
            // Check, then create: an existing key is reused, and otherwise a new one is generated
            // and persisted.
            if (RSACryptoHelper.ExistsKeyInContainer(_KeyContainerName))
                key = RSACryptoHelper.GetKeyFromContainer(_KeyContainerName);
            else
            {
                key = RSACryptoHelper.CreateKeyAndSaveToContainer(_KeyContainerName, _KeySize);
            }

            return key;
        }

        /// <summary>
        /// Liefert Public KEY mit Privat Key aus KeyContainerName
        /// </summary>
        public static string GetPublicTServiceRSAKey()
        {
            return RSACryptoHelper.ExtractPublicKey(SecurityHelper.GetPrivateTServiceRSAKey());
        }

        /// <summary>
        /// Wandelt PublicRsaKey zu Privat um.
        /// </summary>
        /// <param name="publicRsaKey">Public RSA Key.</param>
        public static string ExtractPrivateRsaKey(string publicRsaKey)
        {
            if (string.IsNullOrWhiteSpace(publicRsaKey)) throw new ArgumentNullException(nameof(publicRsaKey));

            // Throws from the provider if the container holds no key, so the check below only
            // catches an empty XML result.
            var privateKey = RSACryptoHelper.GetKeyFromContainer(_KeyContainerName);

            if (string.IsNullOrWhiteSpace(privateKey)) throw new NullReferenceException("RSAPrivateKey for TService not found.");

            // This is an exact, case-sensitive comparison of the XML text, so the same key written
            // with different formatting is rejected.
            if (!RSACryptoHelper.ExtractPublicKey(privateKey).Equals(publicRsaKey))
                throw new Exception("RSAPublicKeys stimmen nicht überein.");

            return privateKey;
        }

        /// <summary>
        /// Löschen des Keys.
        /// </summary>
        public static void DeletePrivateTServiceRSAKey() => RSACryptoHelper.DeleteKeyFromContainer(_KeyContainerName);
    }
}
