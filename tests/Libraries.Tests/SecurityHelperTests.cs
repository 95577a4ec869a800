using System;
using System.Security.Cryptography;
using System.Text;
using TS.SecurityHelperLib;
using Xunit;

namespace Libraries.Tests
{
    public class SecurityHelperTests
    {
        [Fact]
        public void ContainerKey_DecryptsWhatItsPublicKeyEncrypted_OtherKeyFails()
        {
            string container = "LibrariesTests-" + Guid.NewGuid().ToString("N"), other = container + "-other";
            try
            {
                RSACryptoHelper.CreateKeyAndSaveToContainer(container, 1024);
                RSACryptoHelper.CreateKeyAndSaveToContainer(other, 1024);
                Assert.True(RSACryptoHelper.ExistsKeyInContainer(container));

                string privateKey = RSACryptoHelper.GetKeyFromContainer(container);
                byte[] secret = Encoding.UTF8.GetBytes("DB-Passwort");
                byte[] cipher;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(RSACryptoHelper.ExtractPublicKey(privateKey));
                    cipher = rsa.Encrypt(secret, true);
                }

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(privateKey);
                    Assert.Equal(secret, rsa.Decrypt(cipher, true));
                }
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(RSACryptoHelper.GetKeyFromContainer(other));
                    Assert.ThrowsAny<CryptographicException>(() => rsa.Decrypt(cipher, true));
                }
            }
            finally
            {
                RSACryptoHelper.DeleteKeyFromContainer(container);
                RSACryptoHelper.DeleteKeyFromContainer(other);
            }
            Assert.False(RSACryptoHelper.ExistsKeyInContainer(container));
        }
    }
}
