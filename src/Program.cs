using System;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CertCompanion
{
    internal class Program
    {
        /// <summary>
        /// These fields can be overridden by the first three command-line arguments, in this order.
        /// </summary>
        private static string m_strHostname = "localhost";
        private static string m_strCertificateFriendlyName = "VisuPress WebAPI Server - Fabrikam Solutions - Certificate";
        private static string m_strRootCertificateFriendlyName = "VisuPress WebAPI Server - Fabrikam Solutions - Root Certificate";
        private static int OneTimeTokenLength { get; } = 64;
        private const string OneTimeTokenValidElements = "ABCDEFGHIJKLMNOPQRSTUVWXYZ_-#+$%!?.{}()[]abcdefghijklmnopqrstuvwxyz0123456789";

        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        private struct WTS_SESSION_INFO
        {
            public uint SessionID;
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// The WTSEnumerateSessions function retrieves a list of sessions on a specified Remote Desktop Session Host (RD Session Host) server.
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, ref IntPtr ppSessionInfo, ref int pCount);

        /// Closes an open object handle.
        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// The WTSFreeMemory function frees memory allocated by a Remote Desktop Services function.
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern void WTSFreeMemory(IntPtr pMemory);

        /// The WTSQueryUserToken function gets the primary access token of the logged-on user in the specified session.
        /// To call this function successfully, the calling application must be running within the context of the LocalSystem account and have the SE_TCB_NAME privilege.
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        public static int RunCertCompanionAsCurrentUser()
        {
            // This stays -1 on non-Windows platforms and whenever neither loading nor generation
            // yields a certificate.
            int resCode = -1;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    Console.WriteLine("Benutzername: " + id.Name);
                    using (SafeAccessTokenHandle safeAccessTokenHandle = id.AccessToken)
                    {
                        // The lambda runs under the token of the process's own identity. resCode
                        // is captured by the lambda, so the value it assigns is what the method
                        // returns.
                        WindowsIdentity.RunImpersonated(
                             safeAccessTokenHandle,
                             // User action
                             () =>
                             {
                                 X509Certificate2? x509Certificate = LoadCertificateFromStore();

                                 if (x509Certificate == null)
                                 {
                                     // Arguments given to Main must be applied before this runs,
                                     // because generation reads the static host and friendly-name
                                     // fields.
                                     x509Certificate = GenerateAndInstallCertificate(m_strHostname, CreateRandomizedStringAsPassword());
                                 }

                                 if (x509Certificate != null)
                                 {
                                     Console.WriteLine($"Certificate installation successful for Host: '{m_strHostname}'.");
                                     resCode = 0;
                                 }
                             }
                         );
                    }
                }
            }

            return resCode;
        }

        /// <summary>
        /// Environment.Exit never returns, so the lines after the try block run only when an
        /// exception was caught. The exit codes are 0 on success, -1 when no certificate could be
        /// found or created, and 2 after an exception.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    m_strHostname = args[0];
                }
                if (args.Length > 1)
                {
                    m_strCertificateFriendlyName = args[1];
                }
                if (args.Length > 2)
                {
                    m_strRootCertificateFriendlyName = args[2];
                }

                int resCode = RunCertCompanionAsCurrentUser();
                if (resCode != 0)
                {
                    Console.WriteLine($"Certificate installation failed for  Host: '{m_strHostname}'.");
                }
                Environment.Exit(resCode);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error occured! {0}", ex);
            }

            Console.WriteLine($"Certificate installation failed unexpected for  Host: '{m_strHostname}'.");
            Environment.Exit(2);
        }

        /// <summary>
        /// Loads a certificate matching a specific host name and friendly name from the Windows certificate store.
        /// </summary>
        /// <returns>The X509Certificate matching the specified host name, friendly name, and expiration date.</returns>
        private static X509Certificate2? LoadCertificateFromStore()
        {
            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Passing true as the last argument makes Find return only certificates that
                    // pass chain validation. A self-signed certificate therefore matches only
                    // while it is also present in a trusted root store.
                    X509Certificate2Collection certificateCollection = store.Certificates.Find(X509FindType.FindBySubjectName, m_strHostname, true);
                    foreach (X509Certificate2 certificate in certificateCollection)
                    {
                        // Ensure the certificate matches the hostname
                        if (certificate.Subject.Contains("CN=" + m_strHostname))
                        {
                            // Certificates for the same host that carry a different friendly name
                            // are ignored. In that case a new certificate is generated instead.
                            if (certificate.FriendlyName == m_strCertificateFriendlyName)
                            {
                                // Check the certificate's expiration date
                                if (certificate.NotAfter > DateTime.Now)
                                {
                                    // The first match in store order is returned. Any later
                                    // matching certificates are not considered.
                                    return certificate;
                                }
                            }
                        }
                    }
                }
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("LoadCertificateFromStore() failed! {0}", ex);
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("LoadCertificateFromStore() failed unexpected! {0}", ex);
                throw;
            }

            // This is reached only when nothing matched.
            return null;
        }





        private static X509Certificate2? GenerateAndInstallCertificate(string hostname, string password)
        {
            try
            {
                // Create a new RSA key pair
                using (RSA rsa = RSA.Create(2048))
                {
                    // Create a certificate request
                    var certRequest = new CertificateRequest($"CN={hostname}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // These extensions mark the certificate as an end-entity certificate, with no
                    // CA flag, that is limited to digital signatures and TLS server
                    // authentication.
                    certRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    certRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(certRequest.PublicKey, false));
                    certRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
                    certRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // this is server authentication (1.3.6.1.5.5.7.3.1). For clients it would be (1.3.6.1.5.5.7.3.2).

                    // Create a self-signed certificate
                    DateTimeOffset utcStart = new DateTimeOffset(new DateTime(2025, 3, 20));
                    DateTimeOffset utcEnd = new DateTimeOffset(new DateTime(2045, 3, 20));
                    // The validity window is fixed to calendar dates, not computed relative to the
                    // current time.
                    var certificate = certRequest.CreateSelfSigned(utcStart, utcEnd);

                    // Convert the certificate to an X509Certificate2 object
                    X509Certificate2 x509 = new X509Certificate2(certificate.Export(X509ContentType.Pfx, password), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet);

                    // FriendlyName can only be set on Windows. On other platforms the certificate
                    // keeps an empty friendly name, so LoadCertificateFromStore would never match
                    // it.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        x509.FriendlyName = m_strCertificateFriendlyName;
                    }

                    // Add the certificate to the local certificate store
                    using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                    {
                        // Writing to LocalMachine stores requires administrative rights. Without
                        // them, this throws and the method returns null.
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(x509);
                    }

                    // The root store receives the same instance as the personal store, not a copy.
                    // The friendly name set here therefore replaces the one set above on it.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        x509.FriendlyName = m_strRootCertificateFriendlyName;
                    }

                    // Adding the self-signed certificate to the trusted root store lets the chain
                    // validation in LoadCertificateFromStore succeed on later runs.
                    using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(x509);
                    }

                    return x509;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one after the certificate has already been added to the
                // personal store, ends up as a null return.
                Console.WriteLine("GenerateAndInstallCertificate() failed unexpected! {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Create a randomized string as password.
        /// </summary>
        /// <returns>The randomized string.</returns>
        private static string? CreateRandomizedStringAsPassword()
        {
            try
            {
                // The result has 64 characters, each chosen uniformly from the allowed set,
                // because GetInt32 returns a value from 0 up to, but excluding, the length of that
                // set.
                StringBuilder sb = new StringBuilder(OneTimeTokenLength);
                for (int i = 0; i < OneTimeTokenLength; ++i)
                {
                    sb.Append(OneTimeTokenValidElements[RandomNumberGenerator.GetInt32(OneTimeTokenValidElements.Length)]);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("CreateRandomizedStringAsPassword() failed unexpected! {0}", ex);
            }

            // Null is returned only if random generation throws.
            return null;
        }
    }
}
