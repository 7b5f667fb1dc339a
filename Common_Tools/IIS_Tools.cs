/*
 * Manages IIS HTTPS bindings and certificate requests. Local work goes through
 * Microsoft.Web.Administration, and remote Windows hosts are reached through a helper Windows
 * service. IIS version numbers are read from the registry and cached per host in two dictionaries,
 * and iis_ver and iis_ver_min pick the entry that matches the remote mode held in
 * Remote_Server_Tools. Binding and site creation choose between IIS 7 and IIS 8 code paths, and
 * the IIS 8 path adds SNI when the ip:port already carries an HTTPS binding. A remote command
 * turns a Hashtable into XML, writes it beside the remote service's executable, fires a custom
 * service command, then waits for a numbered response file in this program's own directory,
 * reached by UNC path. CSRs are built locally with the CertEnroll COM API from a slash-separated
 * subject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace Common_Tools
{
    public class IIS_Tools
    {
        /// <summary>
        /// Shared log sink that every method here writes to, so it has to be assigned before any of
        /// them is called.
        /// </summary>
        public static Myconsole console;
        /// <summary>
        /// Private key length in bits, applied in generateCSR.
        /// </summary>
        public static int key_length = 2048;
        /// <summary>
        /// While false, isPortBinded reports no binding without opening a ServerManager, which
        /// makes the IIS 8 paths pick SslFlags.None.
        /// </summary>
        public static bool iis_mgr_installed = false;

        public static bool manage_IIS = false;
        public static bool manage_local_Tomcat = false;

        /// <summary>
        /// Major IIS version for the current target. In local mode it reads the "local" cache
        /// entry, so get_IIS_ver must have filled it first. For a cached Windows remote it returns
        /// the lower of the local and remote values: local 10 and remote 8 give 8. Every other case
        /// gives -1.
        /// </summary>
        public static int iis_ver
        {
            get
            {
                if (Remote_Server_Tools.remote_type == Remote_Type.None)
                    return iis_ver_major["local"];
                if (Remote_Server_Tools.remote_type == Remote_Type.Win && iis_ver_major.Keys.Contains(Remote_Server_Tools.remoteMachineName))
                    if (iis_ver_major["local"] >= iis_ver_major[Remote_Server_Tools.remoteMachineName])
                        return iis_ver_major[Remote_Server_Tools.remoteMachineName]; else
                        return iis_ver_major["local"];
                return -1;
            }
            set
            {
                // The remote value is stored under the machine name. The local value is stored
                // under both "local" and the first local IP address, so a later get_IIS_ver(host)
                // call for that address hits the cache.
                if (Remote_Server_Tools.remote_type != Remote_Type.None)
                {
                    iis_ver_major[Remote_Server_Tools.remoteMachineName] = value;
                } else {
                    iis_ver_major[Remote_Server_Tools.local_ip_addresses[0]] = iis_ver_major["local"] = value;
                }
            }
        }

        /// <summary>
        /// Keys are "local", a machine name or an IP address; a value of -1 marks a failed or
        /// impossible lookup, which get_IIS_ver retries.
        /// </summary>
        public static Dictionary<string, int> iis_ver_major = new Dictionary<string, int>();
        /// <summary>
        /// Minor version for the current target; unlike iis_ver, a cached remote value is returned
        /// as is, with no comparison against the local one.
        /// </summary>
        public static int iis_ver_min {
            get {
                if (Remote_Server_Tools.remote_type == Remote_Type.None)
                    return iis_ver_minor["local"];
                if (Remote_Server_Tools.remote_type == Remote_Type.Win && iis_ver_minor.Keys.Contains(Remote_Server_Tools.remoteMachineName))
                    return iis_ver_minor[Remote_Server_Tools.remoteMachineName];
                return -1;
            }
            set
            {
                if (Remote_Server_Tools.remote_type != Remote_Type.None)
                {
                    iis_ver_minor[Remote_Server_Tools.remoteMachineName] = value;
                } else {
                    iis_ver_minor["local"] = value;
                }
            }
        }
        /// <summary>
        /// Same keys and -1 convention as iis_ver_major.
        /// </summary>
        public static Dictionary<string, int> iis_ver_minor = new Dictionary<string, int>();

        /// <summary>
        /// Opens the remote machine only for Remote_Type.Win and otherwise opens the local server,
        /// including for other remote types. On failure it logs and returns null, so callers must
        /// check for null and dispose the result.
        /// </summary>
        public static ServerManager getServerManager()
        {
            try {
                console.WriteLine("getServerManager remote type: " + Remote_Server_Tools.remote_type + " ip: " + Remote_Server_Tools.remoteMachineName);
                if (Remote_Server_Tools.remote_type == Remote_Type.Win)
                    return ServerManager.OpenRemote(Remote_Server_Tools.remoteMachineName);
                else
                    return new ServerManager();
            } catch (Exception e)
            {
                console.WriteLine(e.Message);
            }
            return null;
        }

        /// <summary>
        /// binding_str is ip:port:hostname, and its first two parts feed isPortBinded before the
        /// Add. If another https binding already holds that ip:port the new one gets SNI: for
        /// "*:443:shop.example" with 443 already bound, SslFlags.Sni. The binding is added but not
        /// committed; the caller commits. Any error gives null.
        /// </summary>
        public static Binding create_v8_binding(Site site, String binding_str, byte[] cert_hash)
        {
            try
            {
                String[] binding_data = binding_str.Split(':');
                Binding binding = site.Bindings.CreateElement();

                binding.Protocol = "https";
                binding.CertificateHash = cert_hash;
                binding.CertificateStoreName = "MY";
                binding.BindingInformation = binding_str; // ip:port:hostname
                binding.SslFlags = (isPortBinded(binding_data[0], binding_data[1]) != null)
                                   ? SslFlags.Sni
                                   : SslFlags.None;
                console.WriteLine("Bindings.8.Add");
                site.Bindings.Add(binding);
                return binding;
            } catch (Exception e)
            {
                console.WriteLine("create_v8_binding error: " + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same as create_v8_binding but sets no SslFlags; binding_str is stored unchanged.
        /// </summary>
        public static Binding create_v7_binding(Site site, String binding_str, byte[] cert_hash)
        {
            try
            {
                Binding binding = site.Bindings.CreateElement();

                binding.Protocol = "https";
                binding.CertificateHash = cert_hash;
                binding.CertificateStoreName = "MY";
                binding.BindingInformation = binding_str;
                console.WriteLine("Bindings.7.Add");

                site.Bindings.Add(binding);
                return binding;
            }
            catch (Exception e)
            {
                console.WriteLine("create_v7_binding error: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The host name part of the binding is left empty ("ip:port:"), because IIS 7 has no SNI
        /// to tell sites on one SSL port apart by name. The site is added but not committed.
        /// </summary>
        public static Site create_web_site_v7(ServerManager serverMgr, String siteName, String ip, String port, String path, byte[] cert_hash)
        {
            console.WriteLine("create_web_site_v7 " + siteName + ip + ":" + port + ":" + path);
            
            return serverMgr.Sites.Add(siteName, ip + ":" + port + ":", path, cert_hash);
        }

        /// <summary>
        /// Uses siteName as the binding host name and adds SslFlags.Sni only when isPortBinded
        /// finds the ip:port already taken; nothing is committed here.
        /// </summary>
        public static Site create_web_site_v8(ServerManager serverMgr, String siteName, String ip, String port, String path, byte[] cert_hash)
        {
            console.WriteLine("create_web_site_v8 " + siteName + " | " + ip + ":" + port + ": | " + path);

            if (isPortBinded(ip, port) == null) {
                return serverMgr.Sites.Add(siteName, ip + ":" + port + ":" + siteName, path, cert_hash);
            } else {
                return serverMgr.Sites.Add(siteName, ip + ":" + port + ":" + siteName, path, cert_hash, "MY", SslFlags.Sni); 
            }
        }

        /// <summary>
        /// Returns the certificate thumbprint of the first https binding whose BindingInformation
        /// contains "ip:port:", or null. BitConverter gives "AB-CD-EF" and the dashes are stripped
        /// to "ABCDEF". A match without a certificate hash returns null at once and ends the
        /// search.
        /// </summary>
        public static String isPortBinded(String ip, String port)
        {
            console.Write("isPortBinded " + ip + ":" + port + " ");
            if (!iis_mgr_installed) return null;

            using (ServerManager serverMgr = getServerManager())
            {
                if (serverMgr == null) return null;

                foreach (Site s in serverMgr.Sites)
                {
                    foreach (Binding b in s.Bindings)
                    {
                        if ( b.Protocol == "https" && b.BindingInformation.IndexOf(ip + ":" + port + ":") != -1)
                        {
                                if (b.CertificateHash == null) { console.WriteLine("isPortBinded FALSE"); return null; }
                                console.WriteLine("TRUE");
                                return Regex.Replace(BitConverter.ToString(b.CertificateHash), "-", String.Empty);
                        }
                    }
                }
            }

            console.WriteLine("isPortBinded FALSE");
            return null;
        }

        /// <summary>
        /// Sequence number that names response files; execute_remote_service_command uses the
        /// current value and then increments it, so each command in this process waits on a new
        /// file name.
        /// </summary>
        public static int cur_command_num = 1;

        /// <summary>
        /// Returns the cached major version unless it is missing or -1; otherwise it reads
        /// MajorVersion and MinorVersion under InetStp, locally through Registry.GetValue or
        /// remotely through OpenRemoteBaseKey. Non-Windows remote types and every failure store -1
        /// for both.
        /// </summary>
        public static int get_IIS_ver()
        {
            try
            {
                if (Remote_Server_Tools.remote_type == Remote_Type.None)
                {
                    if (iis_ver_major.Keys.Contains("local") && iis_ver_major["local"] != -1)
                        return iis_ver;
                    // GetValue yields -1 when the value is absent, but null when the key itself is
                    // absent, and unboxing null throws into the outer catch, which stores -1.
                    iis_ver   = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp\", "MajorVersion", -1);
                    iis_ver_min = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp\", "MinorVersion", -1);

                } else if (Remote_Server_Tools.remote_type == Remote_Type.Win)
                {
                    if (iis_ver_major.Keys.Contains(Remote_Server_Tools.remoteMachineName) && iis_ver_major[Remote_Server_Tools.remoteMachineName] != -1)
                        return iis_ver;

                    try
                    {
                        // An IOException here, such as an unreachable host, stores -1 and returns
                        // straight away without the closing version log; other exceptions reach
                        // the outer catch.
                        using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "\\\\" + Remote_Server_Tools.remoteMachineName))
                        using (RegistryKey regKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                        {
                            iis_ver = (int)regKey.GetValue("MajorVersion", -1);
                            iis_ver_min = (int)regKey.GetValue("MinorVersion", -1);
                        }
                    } catch (IOException e)
                    {
                        console.WriteLine(e.GetType().Name + " : " + e.Message);
                        // Assignment runs right to left: the major version is set to -1 first,
                        // then the minor version.
                        iis_ver_min = iis_ver = -1;
                        return -1;
                    }
                } else {
                    iis_ver_min = iis_ver = -1;
                }
            } catch (Exception e)
            {
                console.WriteLine("Can't get IIS version. " + e.Message + "\r\n");
                iis_ver_min = iis_ver = -1;
            }
            console.WriteLine("IIS ver " + iis_ver + "." + iis_ver_min);
            return iis_ver;
        }

        /// <summary>
        /// Like get_IIS_ver() but for an explicit host, always through the remote registry and
        /// writing straight into both dictionaries. A local address stored by the iis_ver setter is
        /// served from the cache.
        /// </summary>
        public static int get_IIS_ver(string host)
        {
            try {
                if (iis_ver_major.Keys.Contains(host) && iis_ver_major[host] != -1)
                    return iis_ver_major[host];

                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "\\\\" + host))
                    using (RegistryKey regKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                    {
                        iis_ver_major[host] = (int)regKey.GetValue("MajorVersion", -1);
                        iis_ver_minor[host] = (int)regKey.GetValue("MinorVersion", -1);
                    }
                }
                catch (IOException e)
                {
                    console.WriteLine(e.GetType().Name + " : " + e.Message);
                    iis_ver_major[host] = iis_ver_minor[host] = -1;
                    return -1;
                }
            }
            catch (Exception e)
            {
                console.WriteLine("Can't get IIS version. Host: " + host + "\r\n" + e.Message + "\r\n");
                iis_ver_major[host] = iis_ver_minor[host] = -1;
            }

            console.WriteLine(host + " IIS ver " + iis_ver_major[host] + "." + iis_ver_minor[host]);
            return iis_ver_major[host];
        }

        /// <summary>
        /// Map keys become XML element names, so each must be a string that is a valid XML name.
        /// </summary>
        public static string remote_complete_request(string remote_ip, Hashtable map)
        {
            var xml = make_xml(map);
            return execute_remote_service_command(remote_ip, ServiceCommand.Install, xml);
        }

        /// <summary>
        /// The command needs no input, so a placeholder element is sent. Response lines are
        /// key=value separated by newlines and are turned into &amp;-separated form before
        /// SSL_Tools.parseResponce. Any errorCode other than "0" gives an empty string.
        /// </summary>
        public static string remote_get_desktop_path(string remote_ip)
        {
            XElement xml = new XElement("root", new XElement("test", "test"));

            string resp = execute_remote_service_command(remote_ip, ServiceCommand.GetDesktop, xml);
            Hashtable map = new Hashtable();
            SSL_Tools.parseResponce(resp.Replace('\n' , '&'), map);
            if (!map["errorCode"].Equals("0"))
                return "";
            return map["desktopPath"] as string;
        }

        /// <summary>
        /// Example: {domain: "a.com"} becomes
        /// &lt;root&gt;&lt;domain&gt;a.com&lt;/domain&gt;&lt;/root&gt;. Element order follows the
        /// Hashtable's enumeration order.
        /// </summary>
        public static XElement make_xml(Hashtable map)
        {
            List<XElement> list = new List<XElement>();
            foreach (string key in map.Keys)
            {
                list.Add(new XElement(key, map[key]));
            }
            return new XElement("root", list.ToArray());
        }

        public static string remote_bind_cert_to_site(string remote_ip, Hashtable map)
        {
            XElement xml = make_xml(map);
            return execute_remote_service_command(remote_ip, ServiceCommand.Bind, xml);
        }

        /// <summary>
        /// Escapes quotes, &amp; and / with a backslash, joins lines with '/', and makes sure there
        /// is a leading slash: "CN=a.com\r\nO=B" becomes "/CN=a.com/O=B/", the form generateCSR
        /// parses back.
        /// </summary>
        public static string remote_generate_CSR(string remote_ip, string subject, string altNames)
        {
            subject = subject.Replace("\"", "\\\"").Replace("&", "\\&").Replace("/", "\\/");
            subject = subject.Replace("\r\n", "/") + "/";
            if (subject[0] != '/')
                subject = "/" + subject;
            XElement xml = new XElement("root",
                new XElement("subject", subject),
                new XElement("altNames", altNames)
            );
            return execute_remote_service_command(remote_ip, ServiceCommand.CSR, xml);
        }

        public static string execute_remote_service_command(string remote_ip, ServiceCommand command, XElement xml)
        {
            string my_address = Remote_Server_Tools.local_ip_addresses[0];
            string local_dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string resp = "errorCode=1";
            string responsefile = @"\\" + my_address + @"\" + local_dir.Replace(':', '$') + @"\" + cur_command_num + ".txt";
            xml.AddFirst(new XElement("resp_addr", responsefile));
            Remote_Server_Tools.console.Write("Service exists...");
            ServiceController svc;
            try
            {
                // Status is read inside the same try, so a service missing on the remote host is
                // caught here and reported as not found.
                svc = new ServiceController("Pelrevo S3 Helper", remote_ip);
                Remote_Server_Tools.console.WriteLine("Yes");
                Remote_Server_Tools.console.WriteLine("Servise status: " + svc.Status);
            } catch(Exception e)
            {
                Remote_Server_Tools.console.WriteLine(e.GetType() + ": " + e.Message);
                return "errorCode=1&errorMessage=Can't+find+Helper+Service";
            }
            using (svc)
            {
                Remote_Server_Tools.console.WriteLine("Is Service running...");
                if (svc.Status != ServiceControllerStatus.Running)
                {
                    try {
                        Remote_Server_Tools.console.WriteLine("Start Service...");
                        svc.Start();
                    } catch (Exception e)
                    {
                        Remote_Server_Tools.console.WriteLine(e.GetType() + ": " + e.Message);
                        return "errorCode=1&errorMessage=Can't+start+Helper+Service";
                    }
                }
                // A timeout is swallowed because Status is checked again right after.
                try {
                    svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                } catch (System.ServiceProcess.TimeoutException)
                {
                }
                if (svc.Status != ServiceControllerStatus.Running)
                {
                    Remote_Server_Tools.console.WriteLine("Can't start Servise. Status: " + svc.Status);
                    return "errorCode=1&errorMessage=Can't+start+Helper+Service";
                }
                try { 
                    // Finds the service executable's directory from its ImagePath in the remote
                    // registry and turns it into an admin-share path: "C:\Svc\helper.exe" gives
                    // \\host\C$\Svc\temp.conf.
                    using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "\\\\" + remote_ip))
                    using (var key = baseKey.OpenSubKey(@"System\CurrentControlSet\Services\Pelrevo S3 Helper"))
                    {
                        Remote_Server_Tools.console.WriteLine(remote_ip + ". Registry key exisis " + (key != null));
                        if (key == null)
                            return "errorCode=100&errorMessage=Can't+find+service+config+file";
                        var path = key.GetValue("ImagePath").ToString();
                        path = Path.GetDirectoryName(path);
                        path = @"\\" + remote_ip + @"\" + path.Replace(':', '$') + @"\" + "temp.conf";
                        Remote_Server_Tools.console.WriteLine(path);
                        key.Close();

                        // The request file is written before ExecuteCommand, so it is already in
                        // place when the custom command code arrives.
                        File.WriteAllText(path, xml.ToString());

                        svc.ExecuteCommand((int)command);
                    }
                    using (FileSystemWatcher watcher = new FileSystemWatcher())
                    {
                        // The number is read before the increment, so the filter matches the file
                        // name already put into resp_addr: command 3 waits for "3.txt" and the
                        // next one uses 4.
                        watcher.Filter = (cur_command_num++) + ".txt";
                        watcher.Path = local_dir;
                        //the service may have written its response before the watcher started
                        WaitForChangedResult result = File.Exists(watcher.Path + "\\" + watcher.Filter) ? new WaitForChangedResult() { Name = watcher.Filter } :
                            watcher.WaitForChanged(WatcherChangeTypes.Created | WatcherChangeTypes.Changed, 10000);
                        // WaitForChanged gave up after 10000 ms without a matching event.
                        if (result.TimedOut)
                        {
                            Remote_Server_Tools.console.WriteLine("Command timeout! :(");
                            return "errorCode=1&errorMessage=Helper+Service+command+timeout";
                        }
                        Remote_Server_Tools.console.WriteLine("Response: " + result.Name);
                        // A one-second pause lets the service finish writing, since Created and
                        // Changed events can fire while the file is still open.
                        System.Threading.Thread.Sleep(1000);
                        resp = File.ReadAllText(watcher.Path + "\\" + result.Name);
                        // Deletes the response file once it has been read.
                        File.Delete(watcher.Path + "\\" + result.Name);
                    }
                    // The service is stopped after every command. Any exception in this block is
                    // logged, and resp keeps its initial "errorCode=1".
                    svc.Stop();
                } catch (Exception e)
                {
                    Remote_Server_Tools.console.WriteLine(e.Message);
                }
            }
            return resp;
        }

        /// <summary>
        /// Defaults to a key-exchange key, not an SPKAC signature key.
        /// </summary>
        public static string generateCSR(Hashtable resp_map) {
            return generateCSR(resp_map, false);
        }

        /// <summary>
        /// Builds a base64 PEM CSR from resp_map's "subject", optional "altNames" and
        /// "key_exportable", and returns "" on any CertEnroll failure.
        /// </summary>
        public static string generateCSR(Hashtable resp_map, bool spkac)
        {
            bool export_key = !resp_map.ContainsKey("key_exportable") ? false : "1".Equals(resp_map["key_exportable"]);
            String altNames = resp_map.ContainsKey("altNames") ? resp_map["altNames"].ToString() : null;
            String subject = resp_map["subject"].ToString();
            string[] alt = null;
            if (altNames != null)
            {
                altNames = altNames.Replace(",DNS:", " ").Replace("DNS:", "");
                alt = altNames.Split(new char[] { ' ' });
            }
            String csr = "";
            int i = 0;
            // Turns unescaped slashes into CRLF separators while skipping the first two positions
            // and any "\/". "/CN=a.com/O=B/" becomes "/CN=a.com\r\nO=B\r\n", and Substring(1) then
            // drops the leading slash.
            for (int pos = 0; (i = subject.IndexOf("/", pos)) != -1; pos = i + 1)
            {
                if (i <= 1 || subject[i - 1] == '\\') continue;
                subject = subject.Remove(i, 1);
                subject = subject.Insert(i, "\r\n");
            }


            // Undoes the escapes added for the remote form and renames emailAddress to E before
            // CertEnroll parses the name.
            subject = subject.Replace("\\/", "/").Replace("\\, ", "/").Replace("\\\"", "\"").Replace("\\'", "'").Replace("\\&", "&").Replace("emailAddress", "E").Substring(1);
            console.WriteLine("subject: " + subject);
            var request = new CERTENROLLLib.CX509CertificateRequestPkcs10();
            var privateKey = new CERTENROLLLib.CX509PrivateKey();
            var provider = new CERTENROLLLib.CCspInformation();
            var providers = new CERTENROLLLib.CCspInformations();
            var dn = new CERTENROLLLib.CX500DistinguishedName();
            var enroll = new CERTENROLLLib.CX509Enrollment();
            string csr_ret = "";
            try {
                provider.InitializeFromName("Microsoft Enhanced Cryptographic Provider v1.0");
                providers.Add(provider);
                privateKey.Length = key_length;
                // An SPKAC request uses a signature key; otherwise a key-exchange key is created.
                privateKey.KeySpec = spkac ? CERTENROLLLib.X509KeySpec.XCN_AT_SIGNATURE : CERTENROLLLib.X509KeySpec.XCN_AT_KEYEXCHANGE;
                privateKey.KeyUsage = CERTENROLLLib.X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
                // The key is exportable only when key_exportable is exactly "1"; otherwise the
                // default export policy stays.
                if (export_key)
                    privateKey.ExportPolicy = CERTENROLLLib.X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
                // The key is created in the machine store, matching the
                // ContextAdministratorForceMachine request context below.
                privateKey.MachineContext = true;
                privateKey.CspInformations = providers;
                privateKey.Create();

                request.InitializeFromPrivateKey(CERTENROLLLib.X509CertificateEnrollmentContext.ContextAdministratorForceMachine, privateKey, "");
                // The CRLF flag matches the line-separated subject built above; with no quoting
                // and no plus, commas or plus signs inside values are not read as separators.
                dn.Encode(subject, CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_NO_PLUS_FLAG | CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_NO_QUOTING_FLAG | CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_CRLF_FLAG);
                request.Subject = dn;
                if (alt != null)
                {
                    CERTENROLLLib.CAlternativeName altname = null;
                    CERTENROLLLib.CAlternativeNames altnames = new CERTENROLLLib.CAlternativeNames();
                    CERTENROLLLib.CX509ExtensionAlternativeNames ext = new CERTENROLLLib.CX509ExtensionAlternativeNames();
                    foreach (String dns_name in alt) {
                        if (dns_name.Length == 0) { continue; }
                        altname = new CERTENROLLLib.CAlternativeName();
                        altname.InitializeFromString(CERTENROLLLib.AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, dns_name);
                        altnames.Add(altname);
                    }
                    // The SAN extension is added only if at least one non-empty DNS name was
                    // collected.
                    if(altnames.Count != 0)
                    {
                        ext.InitializeEncode(altnames);
                        request.X509Extensions.Add((CERTENROLLLib.CX509Extension)ext);
                    }
                }
                console.WriteLine("X509Extensions.Count: " + request.X509Extensions.Count);
                enroll.InitializeFromRequest(request);
                csr = enroll.CreateRequest(CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64);
                csr_ret = "-----BEGIN NEW CERTIFICATE REQUEST-----" + "\n" + csr + "\n" + "-----END NEW CERTIFICATE REQUEST-----";
            }catch(Exception e)
            {
                console.WriteLine("generateCSR error: " + e.Message);
            }
            return csr_ret;
        }

        /// <summary>
        /// Looks up the thumbprint in the My store, opened with OpenExistingOnly, and returns false
        /// when nothing matches; otherwise it binds by the first match's hash.
        /// </summary>
        public static bool bind_cert_to_site(string domain, string bind, string thumbprint)
        {
            X509Store store = Others.getX509Store("My");
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            console.WriteLine("Find in store: " + thumbprint);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            store.Close();
            if (found.Count == 0)
                return false;
            var cert = found[0];
            console.WriteLine("-------------" + cert.Thumbprint + " " + cert.HasPrivateKey);
            return bind_cert_to_site(domain, bind, cert.GetCertHash());
        }

        /// <summary>
        /// Binds a certificate hash to the named site on the local server only. "no-domain" returns
        /// true with no change, and '+' in domain stands for a space in the site name. A missing
        /// site or any IIS error is logged and returns false. The ServerManager is disposed in
        /// finally on every path.
        /// </summary>
        public static bool bind_cert_to_site(string domain, string bind, byte[] certHash)
        {
            console.WriteLine("Find site " + domain + " - " + bind);
            ServerManager serverMgr = new ServerManager(); // local
            try
            {
                if ("no-domain".Equals(domain)) return true;
                Site webSite = serverMgr.Sites[domain.Replace("+", " ")];

                console.WriteLine("Site Exisis " + domain + " " + webSite.Name);
                Binding https_binding = null;
                // Only an https binding whose BindingInformation equals bind exactly is reused.
                foreach (Binding binding in webSite.Bindings)
                {
                    if (binding.Protocol == "https")
                    {
                        if (bind.Equals(binding.BindingInformation)) {
                            console.WriteLine("Find: " + binding.BindingInformation);
                            https_binding = binding;
                            break;
                        }
                    }
                }
                if (https_binding != null)
                {
                    console.WriteLine("Binding Exisis");
                    https_binding.EndPoint.Address = new IPAddress(0);
                    https_binding.BindingInformation = bind;
                    // The existing binding keeps its BindingInformation, reset to bind, and only
                    // its certificate hash changes.
                    https_binding.CertificateHash = certHash;
                } else
                {
                    console.WriteLine("Add new binding ");
                    string binding_str = bind;
                    console.WriteLine(binding_str + " " + iis_ver);
                    // On IIS 8 and later, a bind with an empty host part gets the domain as host
                    // name: "*:443:" becomes "*:443:a.com".
                    if (iis_ver >= 8 && bind.EndsWith(":")) binding_str += domain;

                    (iis_ver >= 8 ? create_v8_binding(webSite, binding_str, certHash) : create_v7_binding(webSite, binding_str, certHash)).Protocol = "https";
                }
                console.WriteLine("CommitChanges");
                // Nothing made above, whether an updated hash or a new binding, reaches IIS until
                // this commit.
                serverMgr.CommitChanges();
                console.WriteLine("Certificate bound sucessfully.");
            }
            catch (Exception e)
            {
                console.WriteLine(e.Message);
                return false;
            }
            finally
            {
                serverMgr.Dispose();
            }
            return true;
        }
    }
}
