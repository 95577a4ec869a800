/*
 * Manages RSA key pairs held in named Windows CSP key containers: it creates them, reads them
 * back, checks whether they exist and deletes them, and it derives public-key XML from private-key
 * XML. Every container call builds its settings through CreateCspParameters, so all of them use
 * the machine store, the no-prompt flag and the same access list. Reading, checking and deleting
 * add UseExistingKey so that they open a key and never create one. Keys leave this class as XML
 * strings.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace TS.SecurityHelperLib
{
    public static class RSACryptoHelper
    {
        /// <summary>
        /// Because a container name is given, the provider persists the generated pair in that
        /// container. The returned XML includes the private parameters.
        /// </summary>
        public static string CreateKeyAndSaveToContainer(string containerName, int keySize)
        {
            if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));

            CspParameters cspParams = CreateCspParameters(containerName);

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keySize, cspParams))
            {
                return rsa.ToXmlString(true);
            }
        }

        public static string GetKeyFromContainer(string containerName)
        {
            if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));

            CspParameters cspParams = CreateCspParameters(containerName);
            // UseExistingKey makes the constructor throw when the container holds no key, instead
            // of creating a new one.
            cspParams.Flags |= CspProviderFlags.UseExistingKey;

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                return rsa.ToXmlString(true);
            }
        }

        public static bool ExistsKeyInContainer(string containerName)
        {
            if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));
            // Opening the container is the whole check, so any exception reports false, whether
            // the key is missing or access is denied.
            try
            {
                CspParameters cspParams = CreateCspParameters(containerName);
                cspParams.Flags |= CspProviderFlags.UseExistingKey;

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static string ExtractPublicKey(string privateKey)
        {
            if (string.IsNullOrWhiteSpace(privateKey)) throw new ArgumentNullException(nameof(privateKey));

            // An unnamed provider holds the imported key only in memory. ToXmlString(false) keeps
            // just the modulus and the exponent.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return rsa.ToXmlString(false);
            }
        }

        public static void DeleteKeyFromContainer(string containerName)
        {
            if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));
            try
            {
                CspParameters cspParams = CreateCspParameters(containerName);
                cspParams.Flags |= CspProviderFlags.UseExistingKey;

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
                {
                    // Turning off persistence before Clear removes the key from the store. Any
                    // failure, including a missing container, is swallowed, so deleting twice does
                    // nothing.
                    rsa.PersistKeyInCsp = false;
                    rsa.Clear();
                }
            }
            catch { }
        }
        private static CspParameters CreateCspParameters(string containerName)
        {
            if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));
            // Eigentuemer (Benutzer, der den key anlegt), Administratoren und SYSTEM duerfen auf key zugreifen
            SecurityIdentifier ownerRightsIdentifier = new SecurityIdentifier("S-1-3-4"); // OWNER RIGHTS
            CryptoKeyAccessRule rule = new CryptoKeyAccessRule(ownerRightsIdentifier,
                                                    CryptoKeyRights.FullControl,
                                                    AccessControlType.Allow);

            // The key's access list is built from three allow rules: Owner Rights is set first,
            // then Administrators and LocalSystem are added.
            CryptoKeySecurity security = new CryptoKeySecurity();
            security.SetAccessRule(rule);
            security.AddAccessRule(new CryptoKeyAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                                    CryptoKeyRights.FullControl,
                                                    AccessControlType.Allow));
            security.AddAccessRule(new CryptoKeyAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                                    CryptoKeyRights.FullControl,
                                                    AccessControlType.Allow));

            // The machine store places the container outside the user profile. NoPrompt makes an
            // operation fail rather than show UI.
            CspParameters cspParams = new CspParameters
            {
                KeyContainerName = containerName,
                Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.NoPrompt,
                CryptoKeySecurity = security
            };
            return cspParams;
        }
    }
}
