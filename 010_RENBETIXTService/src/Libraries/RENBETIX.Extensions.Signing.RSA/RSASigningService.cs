// RSA signing of profile documents (ZE profile, access profile) with the TService key pair, keys as
// RSA XML strings. A signed buffer is: 4-byte big-endian signature length, the RSA SHA-256 PKCS#1
// signature of the document, then the document itself.
using System;
using System.Security.Cryptography;

namespace RENBETIX.Extensions.Signing.RSA.Abstracts
{
    /// <summary>Result of <c>RSASigningService.VerifyBuffer</c>.</summary>
    public class RSAVerifyResultModel
    {
        /// <summary>True when the buffer is well-formed and its signature matches the key.</summary>
        public bool Status { get; set; }

        /// <summary>The signed document carried in the buffer (null when the buffer is malformed).</summary>
        public byte[] BufferSign { get; set; }
    }
}

namespace RENBETIX.Extensions.Signing.RSA.Services
{
    using RENBETIX.Extensions.Signing.RSA.Abstracts;

    public static class RSASigningService
    {
        public static byte[] SignBuffer(string privateRsaKey, byte[] buffer)
        {
            if (string.IsNullOrWhiteSpace(privateRsaKey)) throw new ArgumentNullException(nameof(privateRsaKey));
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));

            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateRsaKey);
                if (rsa.PublicOnly) throw new ArgumentException("Private RSA key required.", nameof(privateRsaKey));
                signature = rsa.SignData(buffer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }

            var result = new byte[4 + signature.Length + buffer.Length];
            result[0] = (byte)(signature.Length >> 24);
            result[1] = (byte)(signature.Length >> 16);
            result[2] = (byte)(signature.Length >> 8);
            result[3] = (byte)signature.Length;
            Buffer.BlockCopy(signature, 0, result, 4, signature.Length);
            Buffer.BlockCopy(buffer, 0, result, 4 + signature.Length, buffer.Length);
            return result;
        }

        public static RSAVerifyResultModel VerifyBuffer(string publicRsaKey, byte[] signedBuffer)
        {
            if (string.IsNullOrWhiteSpace(publicRsaKey)) throw new ArgumentNullException(nameof(publicRsaKey));

            var result = new RSAVerifyResultModel();
            if (signedBuffer == null || signedBuffer.Length < 4)
                return result;

            int signatureLength = (signedBuffer[0] << 24) | (signedBuffer[1] << 16) | (signedBuffer[2] << 8) | signedBuffer[3];
            if (signatureLength <= 0 || signatureLength > signedBuffer.Length - 4)
                return result;

            var signature = new byte[signatureLength];
            var document = new byte[signedBuffer.Length - 4 - signatureLength];
            Buffer.BlockCopy(signedBuffer, 4, signature, 0, signatureLength);
            Buffer.BlockCopy(signedBuffer, 4 + signatureLength, document, 0, document.Length);

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicRsaKey);
                result.Status = rsa.VerifyData(document, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            result.BufferSign = document;
            return result;
        }
    }
}
