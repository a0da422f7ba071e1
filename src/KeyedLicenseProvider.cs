/*
 * Decides whether a component may be licensed by checking an RSA signature over a key held in
 * static fields. GetLicense reads three static byte arrays (the key, its signature and a CryptoAPI
 * public-key blob) and grants a KeyedLicense carrying the key in Base64 only when the signature
 * verifies. Because the inputs are static, they must be filled in before a license is requested,
 * and all provider instances read the same values. On refusal it either throws LicenseException or
 * returns null, as the caller's allowExceptions flag chooses.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Licensing
{
    /// <summary>
    /// Keeps the type out of designer listings such as the toolbox.
    /// </summary>
    [DesignTimeVisible(false)]
    internal class KeyedLicenseProvider : LicenseProvider
    {
        private const int HashSeed = 1718264361;
        private const double RandomScaleLow = 4.656612873077393e-10;
        private const double RandomScaleUnsigned = 2.3283064365386963e-10;
        private const uint MixConstantA = 842502087u;
        private const uint MixConstantB = 3579807591u;
        private const uint MixConstantC = 273326509u;
        private const uint BitFlag30 = 1073741824u;
        private const uint SignBit = 2147483648u;
        private const uint StateOne = 1u;
        private const uint StateTwo = 2u;
        private const uint KindOne = 1u;
        private const uint KindTwo = 2u;
        private const uint KindThree = 3u;
        private const uint KindFour = 4u;

        internal static object ProcessLock;
        internal static object CacheLock;
        private static System.Collections.SortedList ValueTable;
        private static System.Collections.SortedList NameTable;
        private static bool isInitialized;
        private static bool licenseChecked;
        /// <summary>
        /// The signed message: GetLicense hashes these exact bytes with SHA-256, so any changed
        /// byte makes verification fail. Its Base64 form becomes the granted license's key.
        /// </summary>
        internal static byte[] LicenseKey;
        private uint hashState;
        private uint lastHash;
        private uint mixState;
        private uint seedValue;
        private uint checksum;
        /// <summary>
        /// Must be in a format RSACryptoServiceProvider.ImportCspBlob accepts. A malformed blob
        /// makes that import throw a CryptographicException out of GetLicense, whatever
        /// allowExceptions says.
        /// </summary>
        internal static byte[] PublicKeyBlob;
        /// <summary>
        /// The RSA signature over LicenseKey, checked by VerifyData with PKCS#1 v1.5 padding.
        /// </summary>
        internal static byte[] SignatureData;
        internal static string ProductName;
        private static System.Timers.Timer validationTimer;
        private static DateTime lastCheckTime;
        private static byte[] encryptedPayload;
        private static string payloadText;
        internal static string ServerUrl;
        internal static string ActivationCode;
        private static string machineId;
        private static bool isTrialExpired;
        private static string userName;
        private static bool isUserNameSet;
        private static string serialNumber;
        private static bool isSerialValid;
        private static string lastError;
        private static bool hasError;
        private static string companyName;
        private static bool isCompanyValid;
        private static string emailAddress;
        private static bool isEmailValid;
        private static string licenseFilePath;
        private static bool isFilePathSet;
        private static string hardwareId;
        private static bool isHardwareBound;
        private static string expiryText;
        private static bool isExpiryKnown;

        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        internal static extern bool EnableWindow(IntPtr windowHandle, bool enable);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        public static extern uint GetModuleFileName([In] IntPtr moduleHandle, [Out] System.Text.StringBuilder fileName, [In, MarshalAs(UnmanagedType.U4)] int size);

        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool TerminateProcess(IntPtr processHandle, int exitCode);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
        private static extern uint GetFileSize(uint fileHandle, IntPtr fileSizeHigh);

        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern uint ReadFile(uint fileHandle, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);

        [DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFile(uint fileHandle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(uint handle);

        [DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
        internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref long bufferLength);

        /// <summary>
        /// Grants a license when SignatureData is an RSA SHA-256 signature of LicenseKey under the
        /// public key in PublicKeyBlob (a CryptoAPI key blob); refuses otherwise.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            // All three inputs must be present. If any is null, no cryptography runs and control
            // goes straight to the refusal path below.
            if (LicenseKey != null && SignatureData != null && PublicKeyBlob != null)
            {
                // A fresh provider is made on each call, and the using block disposes it even when
                // a license is returned from inside the block.
                using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(PublicKeyBlob);
                    // VerifyData hashes LicenseKey with SHA-256 itself. For a signature that does
                    // not match, it returns false rather than throwing, so the mismatch falls
                    // through to the refusal path.
                    if (rsa.VerifyData(LicenseKey, "SHA256", SignatureData))
                    {
                        // Example: key bytes {1, 2, 3} give the license key string "AQID".
                        return new KeyedLicense(Convert.ToBase64String(LicenseKey));
                    }
                }
            }
            // Reached when an input is missing or the signature fails. The flag picks between
            // throwing, with an exception that names the type and instance being licensed, and
            // returning null.
            if (allowExceptions)
            {
                throw new LicenseException(type, instance);
            }
            return null;
        }

        /// <summary>
        /// A minimal License whose only state is the Base64 key string. It holds no resources, so
        /// Dispose does nothing.
        /// </summary>
        private class KeyedLicense : License
        {
            private string key;

            public KeyedLicense(string key)
            {
                this.key = key;
            }

            /// <summary>
            /// Returns exactly the string passed to the constructor, the Base64 of LicenseKey at
            /// grant time. Later changes to the static LicenseKey array do not alter it.
            /// </summary>
            public override string LicenseKey
            {
                get { return key; }
            }

            public override void Dispose()
            {
            }
        }
    }
}
