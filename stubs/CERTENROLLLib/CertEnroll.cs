// Stand-in for CERTENROLLLib, the COM interop of Windows' CertEnroll, which is not served here.
// Not part of the product: only the types and members that IIS_Tools.generateCSR and
// Commands.completeRequest call. The key and the PKCS#10 request are made for real with openssl;
// pending keys wait in a folder (the machine's pending requests) until InstallResponse pairs one
// with its issued certificate and adds both to the LocalMachine My store.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CERTENROLLLib
{
    /// <summary>
    /// Makes an RSA key file and a PKCS#10 request by running openssl, then takes the issued
    /// certificate, finds the waiting key whose modulus matches it and stores both in the machine's
    /// store; most of the enums and key settings here are accepted but never read.
    /// </summary>
    public enum X509CertificateEnrollmentContext { ContextUser = 1, ContextMachine = 2, ContextAdministratorForceMachine = 3 }
    public enum X509KeySpec { XCN_AT_NONE = 0, XCN_AT_KEYEXCHANGE = 1, XCN_AT_SIGNATURE = 2 }
    public enum X509PrivateKeyUsageFlags { XCN_NCRYPT_ALLOW_USAGES_NONE = 0, XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE = 0, XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }
    public enum AlternativeNameType { XCN_CERT_ALT_NAME_DNS_NAME = 3 }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1, XCN_CRYPT_STRING_ANY = 7 }
    public enum InstallResponseRestrictionFlags { AllowNone = 0, AllowNoOutstandingRequest = 1 }

    [Flags]
    public enum X500NameFlags
    {
        XCN_CERT_NAME_STR_NONE = 0,
        XCN_CERT_NAME_STR_CRLF_FLAG = 0x8000000,
        XCN_CERT_NAME_STR_NO_QUOTING_FLAG = 0x10000000,
        XCN_CERT_NAME_STR_NO_PLUS_FLAG = 0x20000000
    }

    public class CCspInformation
    {
        public string Name { get; private set; }

        public void InitializeFromName(string name)
        {
            Name = name;
        }
    }

    public class CCspInformations : List<CCspInformation> { }

    public class CX509PrivateKey
    {
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public bool MachineContext { get; set; }
        public CCspInformations CspInformations { get; set; }
        internal string KeyFile;

        internal static string PendingDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CertEnroll", "pending");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Only Length reaches openssl. KeySpec, KeyUsage, ExportPolicy, MachineContext and
        /// CspInformations are ignored, and the key is written as an unencrypted PEM file rather
        /// than held by a CertEnroll provider.
        /// </summary>
        public void Create()
        {
            KeyFile = Path.Combine(PendingDir, Guid.NewGuid().ToString("N") + ".key");
            OpenSsl.Run("genrsa -out \"" + KeyFile + "\" " + Length);
        }
    }

    public class CX500DistinguishedName
    {
        internal string Name;

        /// <summary>
        /// The flags are ignored: CreateRequest always splits the name on CRLF, whereas CertEnroll
        /// reads the name according to the flags it is given.
        /// </summary>
        public void Encode(string strName, X500NameFlags flags)
        {
            Name = strName;
        }
    }

    public class CAlternativeName
    {
        internal string DnsName;

        public void InitializeFromString(AlternativeNameType type, string strValue)
        {
            DnsName = strValue;
        }
    }

    public class CAlternativeNames : List<CAlternativeName> { }

    public class CX509Extension { }

    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        internal CAlternativeNames Names;

        public void InitializeEncode(CAlternativeNames names)
        {
            Names = names;
        }
    }

    public class CX509Extensions : List<CX509Extension> { }

    public class CX509CertificateRequestPkcs10
    {
        public CX500DistinguishedName Subject { get; set; }
        public CX509Extensions X509Extensions { get; private set; }
        internal CX509PrivateKey PrivateKey;

        public CX509CertificateRequestPkcs10()
        {
            X509Extensions = new CX509Extensions();
        }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName)
        {
            PrivateKey = privateKey;
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestPkcs10 request;
        public string CertificateFriendlyName { get; set; }

        /// <summary>
        /// The body is empty in this stub, so the context is not kept, unlike CertEnroll, where
        /// Initialize sets up the enrollment for that context.
        /// </summary>
        public void Initialize(X509CertificateEnrollmentContext context)
        {
        }

        public void InitializeFromRequest(CX509CertificateRequestPkcs10 pRequest)
        {
            request = pRequest;
        }

        //the PKCS#10 request, base64 without header lines
        public string CreateRequest(EncodingType encoding)
        {
            StringBuilder config = new StringBuilder("[req]\nprompt = no\ndistinguished_name = dn\nreq_extensions = ext\n[dn]\n");
            int i = 0;
            foreach (string rdn in request.Subject.Name.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int pos = rdn.IndexOf('=');
                string name = rdn.Substring(0, pos).Trim();
                config.Append(i++ + "." + (name == "E" ? "emailAddress" : name) + " = " + rdn.Substring(pos + 1).Replace("$", "\\$") + "\n");
            }
            config.Append("[ext]\n");
            string[] dns = request.X509Extensions.OfType<CX509ExtensionAlternativeNames>().SelectMany(e => e.Names).Select(n => "DNS:" + n.DnsName).ToArray();
            if (dns.Length > 0)
                config.Append("subjectAltName = " + string.Join(",", dns) + "\n");

            string config_file = Path.GetTempFileName();
            File.WriteAllText(config_file, config.ToString());
            try
            {
                string pem = OpenSsl.Run("req -new -key \"" + request.PrivateKey.KeyFile + "\" -config \"" + config_file + "\"");
                return string.Join("\r\n", pem.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("-----")));
            }
            finally
            {
                File.Delete(config_file);
            }
        }

        //pairs the issued certificate with its pending key and adds it to the LocalMachine My store
        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string strResponse, EncodingType encoding, string strPassword)
        {
            string cert_file = Path.GetTempFileName();
            string pfx_file = Path.GetTempFileName();
            File.WriteAllText(cert_file, strResponse);
            try
            {
                string modulus = OpenSsl.Run("x509 -noout -modulus -in \"" + cert_file + "\"");
                string key_file = Directory.GetFiles(CX509PrivateKey.PendingDir, "*.key")
                    .FirstOrDefault(k => OpenSsl.Run("rsa -noout -modulus -in \"" + k + "\"") == modulus);
                X509Certificate2 cert;
                if (key_file == null)
                {
                    if (restrictions != InstallResponseRestrictionFlags.AllowNoOutstandingRequest)
                        throw new Exception("Cannot find object or property. No outstanding request for this certificate.");
                    cert = new X509Certificate2(cert_file);
                }
                else
                {
                    OpenSsl.Run("pkcs12 -export -in \"" + cert_file + "\" -inkey \"" + key_file + "\" -out \"" + pfx_file + "\" -passout pass: -name \"" + CertificateFriendlyName +
                        "\" -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                    cert = new X509Certificate2(pfx_file, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                }
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
                if (key_file != null)
                    File.Delete(key_file);
            }
            finally
            {
                File.Delete(cert_file);
                File.Delete(pfx_file);
            }
        }
    }

    internal static class OpenSsl
    {
        //runs openssl and answers its standard output; a failure throws with its standard error
        internal static string Run(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("openssl " + arguments.Split(' ')[0] + ": " + error.Result);
                return output;
            }
        }
    }
}
