/*
 * Tests KeyedLicenseProvider through LicenseManager: a key signed by a fresh RSA pair is granted,
 * with its Base64 text as the license key, while altered or null keys are refused. SignKey sets
 * the provider's static fields, which the tests share.
 */
using System;
using System.ComponentModel;
using Xunit;

namespace Licensing.Tests
{
    public class KeyedLicenseProviderTests
    {
        [LicenseProvider(typeof(KeyedLicenseProvider))]
        private class LicensedComponent : Component
        {
        }

        /// <summary>
        /// Exports only the public key (false) and signs the raw key bytes with SHA-256.
        /// </summary>
        private static void SignKey(byte[] key)
        {
            using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            {
                KeyedLicenseProvider.PublicKeyBlob = rsa.ExportCspBlob(false);
                KeyedLicenseProvider.SignatureData = rsa.SignData(key, "SHA256");
                KeyedLicenseProvider.LicenseKey = key;
            }
        }

        [Fact]
        public void ValidateGrantsSignedKey()
        {
            byte[] key = new byte[] { 1, 2, 3, 4 };
            SignKey(key);

            License license = LicenseManager.Validate(typeof(LicensedComponent), new LicensedComponent());

            Assert.Equal(Convert.ToBase64String(key), license.LicenseKey);
        }

        [Fact]
        public void ValidateRefusesChangedOrMissingKey()
        {
            SignKey(new byte[] { 1, 2, 3, 4 });
            // The signature still covers 1,2,3,4, so the changed last byte must fail validation.
            KeyedLicenseProvider.LicenseKey = new byte[] { 1, 2, 3, 5 };
            Assert.Throws<LicenseException>(delegate { LicenseManager.Validate(typeof(LicensedComponent), new LicensedComponent()); });

            // IsValid reports a missing key as false rather than throwing.
            KeyedLicenseProvider.LicenseKey = null;
            Assert.False(LicenseManager.IsValid(typeof(LicensedComponent)));
        }
    }
}
