/*
 * Answers numbered commands, each given as a Hashtable of request fields, with an
 * ampersand-separated key=value string that starts with the command number and carries an
 * errorCode, where "0" means success. The targets are the local machine, remote Windows IIS
 * servers reached through admin shares or remote ServerManager, and Linux servers reached over SSH
 * and SFTP. readServerList fills the shared static tables of servers, ports and availability, and
 * process_ip_param sets per-target state before a command runs. Site listings are cached per IP in
 * servers_domains_map under "site  binding" keys. Certificate scans set server_cert_list to "+" so
 * that ValidateServerCertficate stores each certificate presented during a TLS handshake in the
 * certificates table.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Threading;
using System.Security.Principal;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Xml;
using CERTENROLLLib;
using Microsoft.Win32;
using System.Linq;
using System.IO.Compression;
using System.ServiceProcess;
using Microsoft.Web.Administration;

namespace Common_Tools
{
    public class Commands
    {
        public static int mode = 0;

        /// <summary>
        /// Static field initializers run once, when the class is first initialized, so this copies
        /// whatever Remote_Server_Tools.console held at that moment. It is not refreshed if that
        /// field is assigned again later.
        /// </summary>
        public static Myconsole console = Remote_Server_Tools.console;
        /// <summary>
        /// Sent as the suffix of the User-Agent header in getCert and command12, and reported as
        /// agentver by command14.
        /// </summary>
        private static string agent_ver = "1.2";

        /// <summary>
        /// Maps each configured IP to the SSH user name from servers.conf for Linux entries, to ""
        /// for Windows entries, or to "auto" for the local entry that readServerList adds. For
        /// Linux servers the value becomes the user name of the SshClient.
        /// </summary>
        public static Hashtable servers = new Hashtable();
        /// <summary>
        /// SSH port per Linux IP, kept as text: the third field of a servers.conf line, or "22"
        /// when the line has only two fields. readServerList converts it with Convert.ToInt32 when
        /// it creates the client.
        /// </summary>
        public static Dictionary<string, string> ports = new Dictionary<string, string>();

        /// <summary>
        /// Availability code per IP that command1 reports. readServerList sets every loaded entry
        /// to -1 and the local entry to 1; any other value is written outside this class.
        /// </summary>
        public static Dictionary<string, int> servers_available = new Dictionary<string, int>();

        /// <summary>
        /// IP to a Dictionary keyed "site  binding" (two spaces), whose list holds the document
        /// root at index 0, the certificate, key and chain files at 1 to 3, the domain name at 5
        /// and the server kind at 7. command3 reads indexes 0 to 3 and command2 reads index 5, so
        /// every list must have at least six items.
        /// </summary>
        public static Hashtable servers_domains_map = new Hashtable();

        public static int configuration_changed = 1;

        /// <summary>
        /// Host, or host:port, mapped to a PEM string or to null. A null entry means the host was
        /// registered for capture but no certificate has arrived yet; ValidateServerCertficate only
        /// fills keys that already exist.
        /// </summary>
        private static Hashtable certificates = new Hashtable();
        /// <summary>
        /// Holds "+" while a scan is running, which switches on certificate capture in
        /// ValidateServerCertficate. Afterwards it is rebuilt as the "ip,0|1;" list or cleared.
        /// </summary>
        private static string server_cert_list = "";

        public static bool show_console = false;

        /// <summary>
        /// Set by --dev, --qa or "--e dev|qa". While true, ValidateServerCertficate logs
        /// certificate policy errors but still accepts the certificate.
        /// </summary>
        public static bool dev = false;

        /// <summary>
        /// server_type and iType are written by reference in command5 through
        /// get_server_install_type. Being static, they keep the last values between commands, and
        /// completeRequest reads server_type to choose between IIS and Tomcat binding.
        /// </summary>
        private static ServerType server_type = ServerType.IIS;
        private static InstallationType iType = InstallationType.Jks;
        private static Dictionary<string, string> install_server_attributes = null;

        /// <summary>
        /// Scans the command line for flags in any order. Each value-taking flag (--e, --s,
        /// --key_length) must be followed by its value, because args[i + 1] is read directly and a
        /// flag given as the last argument throws.
        /// </summary>
        public static void parse_args(string[] args)
        {
            // The index of --e is tested against "dev" first and "qa" second, so --dev takes
            // priority over --qa, and "--e" with any other value changes nothing.
            int i = Array.IndexOf(args, "--e");
            if (Array.IndexOf(args, "--dev") != -1 || (i != -1 && args[i + 1].Equals("dev")))
            {
                dev = true;
                SSL_Tools.sasp_url = "https://devel7.secure.vendor.example";
            }
            else if (Array.IndexOf(args, "--qa") != -1 || (i != -1 && args[i + 1].Equals("qa")))
            {
                dev = true;
                SSL_Tools.sasp_url = "https://qa.secure.vendor.example";
            }

            i = Array.IndexOf(args, "--s");
            if (i != -1)
            {
                SSL_Tools.ccp_url = "https://" + args[i + 1];
            }

            i = Array.IndexOf(args, "--console");
            if (i != -1)
            {
                show_console = true;
            }

            i = Array.IndexOf(args, "--key_length");
            // Only the exact text "4096" switches the CSR key length; any other value leaves the
            // default in IIS_Tools unchanged.
            if (i != -1 && args[i + 1].Equals("4096"))
            {
                IIS_Tools.key_length = 4096;
            }
        }

        public static string command1(Hashtable resp_map)
        {
            string res = "";

            List<Task> tasklist = new List<Task>();
            try
            {
                foreach (string ip in servers.Keys)
                {
                    // Local addresses are not probed; readServerList already marked the local
                    // entry available with 1.
                    if (!Remote_Server_Tools.local_ip_addresses.Contains(ip))
                    {
                        // The foreach variable is scoped to each iteration in C# 5 and later, so
                        // each task checks its own ip and not the last one.
                        tasklist.Add(Task.Factory.StartNew(() => check_server_enabled(ip)));
                    }
                } 
                // check_server_enabled catches its own exceptions, so WaitAll returns normally
                // even when a probe fails, and the listing below still runs.
                Task.WaitAll(tasklist.ToArray());
                console.WriteLine("All threads complete");
                foreach (string ip in servers.Keys)
                {
                    // A missing servers_available or remote_types entry throws
                    // KeyNotFoundException here, and the whole reply becomes errorCode=1 with no
                    // list. Local IPs get kind "1", because getLocalIp marks them
                    // Remote_Type.None.
                    res = res + ip + "," + servers_available[ip] + "," + (Remote_Server_Tools.remote_types[ip] == Remote_Type.Lin ? "0" : "1") + ";";
                }
                console.WriteLine("********* " + res);
            }

            catch (Exception ex)
            {
                console.WriteLine("command 1. Error: " + ex.Message);
                return "command=1&errorCode=1";
            }

            return "command=1&errorCode=0" + "&list=" + res + (Remote_Server_Tools.key_data == null ? "&ssh_keys=0" : "");
        }

        /// <summary>
        /// Lists the sites of one server as "site,binding,domain;" items and caches the full
        /// details in servers_domains_map. The source is chosen from Remote_Server_Tools.isLocalIp
        /// and remote_type, the current-target state, not from the ip field, so that state must
        /// already describe this ip.
        /// </summary>
        public static string command2(Hashtable resp_map)
        {
            Dictionary<string, List<string>> domain_details = new Dictionary<string, List<string>>();

            char[] charSeparator = new char[] { ' ' };

            string res = "command=2&errorCode=0";
            res = res + "&sites=";

            try
            {
                string ip = resp_map["ip"].ToString();

                if (Remote_Server_Tools.isLocalIp)
                {
                    fill_local_domains(ref domain_details);
                }
                else if (Remote_Type.Win == Remote_Server_Tools.remote_type)
                {
                    fill_remote_iis_domains(ip, ref domain_details);
                }
                else if (Remote_Server_Tools.remote_type == Remote_Type.Lin && Remote_Server_Tools.SSHclient != null)
                {
                    Remote_Server_Tools.fillList(ref domain_details);
                }

                // The cache entry is replaced on every call. If none of the branches ran, for
                // example a Linux target without an SSH client, an empty dictionary is stored and
                // later lookups find no sites.
                servers_domains_map[ip] = domain_details;

                foreach (KeyValuePair<string, List<string>> entry in domain_details)
                {
                    // Keys have the form "site  binding" and site names carry "+" in place of
                    // spaces, so splitting on spaces gives name and binding. For example,
                    // "Default+Web+Site  *:443:shop.example.com" with index 5 "shop.example.com"
                    // yields "Default+Web+Site,*:443:shop.example.com,shop.example.com;". A key
                    // with fewer than two parts, or a list shorter than six items, throws and
                    // turns the reply into errorCode=1.
                    string[] site = entry.Key.Split(charSeparator, StringSplitOptions.RemoveEmptyEntries);

                    res = res + site[0] + "," + site[1] + "," + entry.Value[5] + ";";
                }
            }

            catch (Exception ex)
            {
                console.WriteLine("command 2. Error: " + ex.Message);
                res = "command=2&errorCode=1";
            }
           
            return res;
        }
        /// <summary>
        /// Reports the document root, certificate, key and chain paths of one site binding, each
        /// followed by 1 or 0 from check_dir_writable. The domain listing is built and cached first
        /// if this ip has none yet.
        /// </summary>
        public static string command3(Hashtable resp_map)
        {
            string res = "command=3&errorCode=1";

            // The same two-space "site  binding" form used by the fill routines, so the domain
            // field must carry the "+"-for-space site name that command2 returned.
            string key = resp_map["domain"] + "  " + resp_map["binding"];
            console.WriteLine("Key: " + key);

            try
            {
                string ip = resp_map["ip"].ToString();
                if (!servers_domains_map.Contains(ip))
                {
                    Dictionary<string, List<string>> domain_details = new Dictionary<string, List<string>>();
                    if (Remote_Server_Tools.isLocalIp)
                    {
                        fill_local_domains(ref domain_details);
                    }
                    else if (Remote_Type.Win == Remote_Server_Tools.remote_type)
                    {
                        fill_remote_iis_domains(ip, ref domain_details);
                    }
                    else if (Remote_Server_Tools.remote_type == Remote_Type.Lin && Remote_Server_Tools.SSHclient != null)
                    {
                        Remote_Server_Tools.fillList(ref domain_details);
                    }

                    servers_domains_map[ip] = domain_details;
                }

                if (!servers_domains_map.Contains(ip))
                {
                    return "command=3&errorCode=1&errorMessage=IP+not+found";
                }

                console.WriteLine("Commands.servers_domains_map keys count:" + servers_domains_map.Keys.Count);

                foreach (string skey in servers_domains_map.Keys)
                {
                    console.WriteLine(skey);
                }

                Dictionary<string, List<string>> server_domains = (Dictionary<string, List<string>>)servers_domains_map[ip];
                // For IIS entries, index 3 holds the binding text, so the binding is reported as
                // SSLCertificateChainFile. It later returns to command5 as chainpath, where it
                // forms this same key.
                if (server_domains.Keys.Contains(key))
                {
                    List<string> parts = server_domains[key];

                    res = "command=3&errorCode=0&list=";

                    // Empty paths are left out. The document root is checked with false and the
                    // three certificate paths with true; for example, a non-empty root "/var/www"
                    // that passes the check adds "DocumentRoot,/var/www,1;".
                    if (!"".Equals(parts[0]))
                        res = res + "DocumentRoot," + parts[0] + (Remote_Server_Tools.check_dir_writable(parts[0], false) ? ",1;" : ",0;");
                    if (!"".Equals(parts[1]))
                        res = res + "SSLCertificateFile," + parts[1] + (Remote_Server_Tools.check_dir_writable(parts[1], true) ? ",1;" : ",0;");
                    if (!"".Equals(parts[2]))
                        res = res + "SSLCertificateKeyFile," + parts[2] + (Remote_Server_Tools.check_dir_writable(parts[2], true) ? ",1;" : ",0;");
                    if (!"".Equals(parts[3]))
                        res = res + "SSLCertificateChainFile," + parts[3] + (Remote_Server_Tools.check_dir_writable(parts[3], true) ? ",1;" : ",0;");
                }
                else
                {
                    // errorCode 9 echoes the requested domain and binding, and the log prints
                    // every known key to help match the expected spelling.
                    res = "command=3&errorCode=9&errorMessage=domain+" + resp_map["domain"] + "+with+binding+" + resp_map["binding"] + "+not+found";
                    console.WriteLine("IP " + key + " didn't find in the list. Domain details keys count:" + server_domains.Keys.Count);
                    foreach (string skey in server_domains.Keys)
                    {
                        console.WriteLine(skey);
                    }
                }
            }

            catch (Exception ex)
            {
                // Any exception leaves res at its initial errorCode=1 value.
                console.WriteLine("command 3. Error: " + ex.Message);
            }

            return res;
        }



        /// <summary>
        /// Generates a CSR on the target: locally through IIS_Tools, on Linux from the raw subject,
        /// order, domain and alternative names, or on remote Windows after converting the subject
        /// to one field per line. A non-empty result without "errorCode" is returned URL-escaped;
        /// otherwise its error code is passed through.
        /// </summary>
        public static string command4(Hashtable resp_map)
        {
            string csr = "";
            string res = "command=4&errorCode=1";
            try
            {
                Remote_Server_Tools.console.WriteToLog("Generate CSR\r\n" + resp_map["subject"]);

                if (Remote_Server_Tools.isLocalIp)
                {
                    csr = IIS_Tools.generateCSR(resp_map);
                }
                else if (Remote_Server_Tools.remote_type == Remote_Type.Lin)
                {
                    // A missing altNames field is passed as "", while the Windows branch below
                    // uses null.
                    csr = Remote_Server_Tools.generate_csr_on_remote_server(resp_map["subject"].ToString(), resp_map["order"].ToString(), resp_map["domain"].ToString(),
                   resp_map["altNames"] == null ? "" : resp_map["altNames"].ToString());
                }
                else if (Remote_Type.Win == Remote_Server_Tools.remote_type)
                {
                    string altNames = resp_map.ContainsKey("altNames") ? resp_map["altNames"].ToString() : null;
                    string subject = resp_map["subject"].ToString();

                    if (altNames != null)
                    {
                        // Converts the OpenSSL list into space-separated names:
                        // "DNS:a.com,DNS:b.com" first becomes "DNS:a.com b.com", then "a.com
                        // b.com".
                        altNames = altNames.Replace(",DNS:", " ").Replace("DNS:", "");
                    }
                    int pos;
                    int offset = 0;
                    // Replaces each unescaped "/" with CRLF. Positions 0 and 1 are never replaced,
                    // and a slash preceded by a backslash is kept. Because offset = pos + 1 points
                    // at the inserted "\n", the next search continues after the replacement.
                    while ((pos = subject.IndexOf("/", offset)) != -1)
                    {
                        if (pos > 1 && subject[pos - 1] != '\\')
                        {
                            subject = subject.Remove(pos, 1);
                            subject = subject.Insert(pos, "\r\n");
                        }
                        offset = pos + 1;
                    }
                    // Removes the escapes left in place, renames emailAddress to E and drops the
                    // first character, the leading "/". Traced: "/CN=a.com/O=A\/B" becomes
                    // "/CN=a.com\r\nO=A\/B" in the loop, then "CN=a.com\r\nO=A/B" here.
                    subject = subject.Replace("\\/", "/").Replace("\\, ", "/").Replace("\\\"", "\"").Replace("\\'", "'").Replace("\\&", "&").Replace("emailAddress", "E").Substring(1);
                    console.WriteLine("subject: " + subject);
                    csr = IIS_Tools.remote_generate_CSR(resp_map["ip"].ToString(),
                    subject, altNames);
                }


                // A helper that fails returns newline-separated key=value text containing
                // errorCode instead of a CSR, so that text is recognised here and parsed rather
                // than sent back as a CSR.
                if (!string.IsNullOrEmpty(csr) && !csr.Contains("errorCode"))
                {
                    res = "command=4&errorCode=0&csr=" + Uri.EscapeDataString(csr);
                    Remote_Server_Tools.console.WriteToLog("Successfully");
                }
                else
                {
                    Remote_Server_Tools.console.WriteToLog("Fail");

                    if (string.IsNullOrEmpty(csr))
                    {
                        return "command=4&errorCode=1";
                    }
                    else
                    {
                        Hashtable outdata = new Hashtable();
                        // Newlines are turned into "&" so parseResponce receives the same
                        // query-like form as server replies. Only errorCode and an optional
                        // errorMessage are forwarded.
                        SSL_Tools.parseResponce(csr.Replace('\n', '&'), outdata);

                        return "command=4&errorCode=" + outdata["errorCode"] + (outdata.Contains("errorMessage") ? "&errorMessage=" + outdata["errorMessage"] : "");
                    }
                }
            }

            catch (Exception ex)
            {
                console.WriteLine("command 4. Error: " + ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Installs an issued certificate on the selected server. It makes sure the domain listing
        /// is cached, resolves the install type for the "domain  chainpath" key, then hands off to
        /// completeRequest for the local machine, runs the SFTP unpack-and-place sequence for
        /// Linux, or delegates to IIS_Tools for remote Windows.
        /// </summary>
        public static string command5(Hashtable resp_map)
        {
            // The chainpath field takes the binding's place in the key, matching the IIS entries,
            // whose index 3 holds the binding that command3 reported as the chain file.
            string key = resp_map["domain"] + "  " + resp_map["chainpath"];

            console.WriteLine("key=" + key);
            string ip = resp_map["ip"].ToString();
            string res = "";

            try
            {
                // Unlike command2, any target that is neither local nor Linux is treated as remote
                // Windows when the listing is built.
                if (!servers_domains_map.Contains(ip))
                {
                    Dictionary<string, List<string>> domain_details = new Dictionary<string, List<string>>();
                    if (Remote_Server_Tools.isLocalIp)
                    {
                        fill_local_domains(ref domain_details);
                    }
                    else if (Remote_Server_Tools.remote_type == Remote_Type.Lin)
                    {
                        Remote_Server_Tools.fillList(ref domain_details);
                    }

                    else
                    {
                        fill_remote_iis_domains(ip, ref domain_details);
                    }

                    servers_domains_map[ip] = domain_details;
                }

                // Sets server_type and iType by reference from the key. The returned attribute
                // dictionary is later filled with cn, order and domain for create_jks.
                install_server_attributes = Remote_Server_Tools.get_server_install_type(key, ref server_type, ref iType);
                // The field must be present, but an empty value is allowed: the Linux branch then
                // falls back to the default certificate location.
                if (!resp_map.ContainsKey("certpath"))
                {
                    return "command=5&errorCode=3&errorMessage=certpath+required";
                }
                if (Remote_Server_Tools.isLocalIp)
                {
                    // A local Tomcat target that needs separate certificate and key files is
                    // refused; local installs only go through the Windows certificate store in
                    // completeRequest.
                    if (server_type == ServerType.Tomcat && iType == InstallationType.Crt)
                    {
                        return "command=5&errorCode=3&errorMessage=can't+install+cert+and+key+on+Windows";
                    }

                    return completeRequest(resp_map);
                }
                else if (Remote_Server_Tools.remote_types[ip] == Remote_Type.Lin)
                {
                    console.WriteLine("//// REMOTE SERVER LINUX////");
                    // The certificate package is downloaded before any connection check. A reply
                    // whose errorCode is not the string "0" is passed back as errorCode 5, with
                    // the service's code placed in errorMessage.
                    Hashtable certdata = SSL_Tools.PostRequest("&responseType=3&SID=" +
                       resp_map["sid"] +
                        "&orderNumber=" +
                       resp_map["order"],
                        SSL_Tools.sasp_url + "/products/download/AIApiGetCertificate");
                    if (!"0".Equals(certdata["errorCode"]))
                    {
                        res = "command=5&errorCode=5&errorMessage=" + certdata["errorCode"];
                        return res;
                    }

                    // Refused only when the ip differs from the SSH client's host and that client
                    // is also disconnected; a connected client to another host passes this check.
                    if (!resp_map["ip"].Equals(Remote_Server_Tools.SSHclient.ConnectionInfo.Host) && !Remote_Server_Tools.SSHclient.IsConnected)
                    {
                        res = "command=5&errorCode=1&errorMessage=Can't+connect+to+host+" + resp_map["ip"];
                        return res;
                    }

                    // The IIS default does not apply to a Linux host, so it is replaced with
                    // ApacheNginx before the install type is used.
                    if (server_type == ServerType.IIS) server_type = ServerType.ApacheNginx;

                    string CN = resp_map["cn"] as string;
                    // Order numbers may contain '#', which is replaced with '_' because the value
                    // becomes part of file names below.
                    string order_number = (resp_map["order"].ToString()).Replace("#", "_");
                    string certpath = resp_map["certpath"] as string;
                    string domain = resp_map["domain"] as string;

                    install_server_attributes["cn"] = CN;
                    install_server_attributes["order"] = order_number;
                    install_server_attributes["domain"] = domain;

                    console.WriteLine("server_type " + server_type);

                    Remote_Server_Tools.ensure_dir_exists(Remote_Server_Tools.user_home + "/Pelrevo_AI/temp");
                    Remote_Server_Tools.CertTempFile = Remote_Server_Tools.user_home + "/Pelrevo_AI/temp/" + CN + "_" + order_number + ".crt";
                    // The key file is looked up as <CN>.key<order> under the CN's key folder in
                    // the agent's working folder in the remote home. When the order contains a
                    // lowercase letter, only its leading digits are used: "12345a" gives suffix
                    // "12345", and an order starting with a letter gives an empty suffix.
                    string keypath = "~/Pelrevo_AI/" + CN + "/key/" + CN + ".key" + order_number;
                    if (Regex.IsMatch(order_number, "[a-z]"))
                    {
                        Match m = Regex.Match(order_number, @"(?<order>\d*)[a-z]");
                        keypath = "~/Pelrevo_AI/" + CN + "/key/" + CN + ".key" + m.Groups["order"].Value;
                    }
                    // An empty certpath means the default location, <domain>/<order>.crt in the
                    // working folder.
                    string certlocation = "".Equals(certpath) ? "~/Pelrevo_AI/" + domain + "/" + order_number + ".crt" : certpath;

                    // The existence check uses the path still beginning with "~", before it is
                    // expanded below.
                    if (!Remote_Server_Tools.check_remote_file_exists(keypath))
                    {
                        console.WriteLine("Key file " + keypath + " not found!\n");
                        res = "command=5&errorCode=255&errorMessage=Key+file+" + keypath + "+not+found!";
                        return res;
                    }
                    else
                        console.WriteLine("Key file " + keypath + " exists");


                    // String.Replace swaps every "~" in the path for user_home, not only the
                    // leading one.
                    if (certlocation.StartsWith("~"))
                        certlocation = certlocation.Replace("~", Remote_Server_Tools.user_home);
                    certpath = certlocation;

                    if (keypath.StartsWith("~"))
                        keypath = keypath.Replace("~", Remote_Server_Tools.user_home);
                    Remote_Server_Tools.KeyFile = keypath;

                    console.WriteLine("unpacking");
                    // Only a zip package is handled; with any other content type this branch is
                    // skipped and the method ends by returning res, which is still "".
                    if ("zip" == certdata["contentType"].ToString())
                    {
                        // A new SFTP client is opened over the same connection info as the SSH
                        // client and stored in the shared Sftpclient field.
                        Remote_Server_Tools.Sftpclient = new Renci.SshNet.SftpClient(Remote_Server_Tools.SSHclient.ConnectionInfo);
                        Remote_Server_Tools.Sftpclient.Connect();
                        if (!Remote_Server_Tools.Sftpclient.IsConnected)
                        {
                            console.WriteLine("Can't connect using SFTP");
                            res = "command=5&errorCode=1&errorMessage=Can't+connect+using+SFTP";
                            return res;
                        }

                        // A timestamped working folder on the local desktop, in "ddMMyyhhmmss"
                        // format with a 12-hour clock, receives the unpacked files.
                        string tmp_dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Pelrevo_AI\\temp\\" + DateTime.Now.ToString("ddMMyyhhmmss");

                        try
                        {
                            // The steps run in order: unpack, MD5 check, backups, optional
                            // keystore, certificate placement, then for plain certificate files
                            // the key copy and the chain bundle. Each failing step returns its own
                            // reply, and later steps do not run.
                            string result = Remote_Server_Tools.unpack_zip_file(CN, order_number, certdata, tmp_dir);
                            if (result != "OK")
                            {
                                return result;
                            }

                            result = Remote_Server_Tools.check_md5();
                            if (result != "OK")
                            {
                                return result;
                            }
                            console.WriteLine("Make backups");
                            string[] parts = { "cert", "key", "chain" };
                            int retCode = 0;

                            foreach (string part in parts)
                            {
                                // Paths that look like "host:port", meaning they contain a colon
                                // followed by digits such as the binding "*:443:", are not files,
                                // so they get no backup.
                                if (resp_map.ContainsKey(part + "path") && !Regex.Match(resp_map[part + "path"].ToString(), @".*?:\d+").Success)
                                {
                                    retCode = Remote_Server_Tools.make_file_backup(resp_map[part + "path"].ToString());
                                    if (retCode != 0)
                                    {
                                        // A return code of -1 means the existing file could not be
                                        // replaced; any other non-zero code is reported as an
                                        // extended backup error.
                                        if (retCode == -1)
                                            res = "command=5&errorCode=1&errorMessage=Can't+replace+" + part + "+file";
                                        else
                                            res = "command=5&errorCode=1&errorMessage=Backup+" + part + "+file+error.+Extended+error+code=" + retCode;
                                        return res;
                                    }
                                }
                            }

                            // Every install type except separate certificate files builds a
                            // keystore first, using the attributes completed above with cn, order
                            // and domain.
                            if (iType != InstallationType.Crt)
                            {
                                if (Remote_Server_Tools.create_jks(InstallationType.Jks, install_server_attributes) != 0)
                                {
                                    return "command=5&errorCode=1";
                                }
                            }

                            result = Remote_Server_Tools.place_certificate(iType, certpath);
                            if (result != "OK")
                            {
                                return result;
                            }

                            if (iType == InstallationType.Crt)
                            {
                                if (resp_map.ContainsKey("keypath") && !"".Equals(resp_map["keypath"]))
                                {
                                    console.WriteLine("Copy Key to " + resp_map["keypath"]);
                                    // The key is copied only when the requested path differs from
                                    // where the key already is. Both arguments are shell-quoted,
                                    // and "~" in the target is expanded to user_home.
                                    if (!keypath.Equals(resp_map["keypath"]))
                                    {
                                        if (Remote_Server_Tools.ExecuteShellCommand("cp " + Remote_Server_Tools.quote_shell_argument(keypath) + " " + Remote_Server_Tools.quote_shell_argument(resp_map["keypath"].ToString().Replace("~", Remote_Server_Tools.user_home))) != 0)
                                        {
                                            return "command=5&errorCode=1&errorMessage=can't+place+key+file";
                                        }
                                    }
                                }
                                // The same "host:port" filter as for backups: a chainpath holding
                                // a binding does not produce a bundle file.
                                if (resp_map.ContainsKey("chainpath") && !Regex.Match(resp_map["chainpath"].ToString(), @".*?:\d+").Success)
                                {
                                    if (!Remote_Server_Tools.create_bundle(tmp_dir, resp_map["chainpath"].ToString().Replace("~", Remote_Server_Tools.user_home)))
                                    {
                                        return "command=5&errorCode=1&errorMessage=Bundle+file+creating+error";
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            console.WriteLine(ex.Message);
                            return "command=5&errorCode=1";
                        }

                        // Reached only after every step above succeeded, just before the success
                        // reply.
                        Remote_Server_Tools.remove_temp_files(tmp_dir);

                        return "command=5&errorCode=0";
                    }
                }
                else if (Remote_Server_Tools.remote_types[ip] == Remote_Type.Win)
                {
                    console.WriteLine("//// REMOTE SERVER WINDOWS ////");
                    // Remote Windows installs are carried out by IIS_Tools. Its newline-separated
                    // reply is parsed the same way as in command4.
                    string remote_result = IIS_Tools.remote_complete_request(ip, resp_map);
                    Remote_Server_Tools.console.WriteLine(". Response: " + remote_result);
                   
                    Hashtable outdata = new Hashtable();
                    SSL_Tools.parseResponce(remote_result.Replace('\n', '&'), outdata);

                    // If the reply has no errorCode, outdata["errorCode"] is null, Equals throws,
                    // and the outer catch returns errorCode=1.
                    if (!outdata["errorCode"].Equals("0"))
                    {
                        return "command=5&errorCode=" + outdata["errorCode"] + "&errorMessage=" + outdata["errorMessage"];
                    }
                    return "command=5&errorCode=0";
                }
            }
            catch (Exception ex)
            {
                console.WriteLine("command 5. Error: " + ex.Message);
                return "command=5&errorCode=1";
            }
            return res;
        }


        /// <summary>
        /// Writes a validation file named after the upper-cased md5 value plus ".txt", containing
        /// the sha1 value and a fixed second line. It is written directly for the local machine,
        /// through the remote admin share for Windows, and through create_dcv_file for Linux, whose
        /// return code becomes the errorCode.
        /// </summary>
        public static string command7(Hashtable resp_map)
        {

            string res = "command=7&errorCode=0";

            try
            {
                string d_path = resp_map["path"].ToString();

                string ip = resp_map["ip"].ToString();
                console.WriteLine("Connand 7. on " + ip + " " + Remote_Server_Tools.remote_types[ip]);

                if (Remote_Server_Tools.remote_types[ip] == Remote_Type.None)
                {
                    // Environment variables are expanded first, then a path starting with the
                    // working folder under "~" is moved to the local desktop.
                    d_path = Environment.ExpandEnvironmentVariables(d_path);
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                    if (d_path.StartsWith("~/Pelrevo_AI"))
                        d_path = d_path.Replace("~", desktop);

                    console.WriteLine(d_path);
                    if (!Remote_Server_Tools.ensure_dir_exists(Remote_Server_Tools.get_dir_from_path(d_path)))
                    {
                        return "command=7&errorCode=1&errorMessage=Can't+create+dir";
                    }
                    // d_path is used as a folder here; the file name is appended with a backslash.
                    System.IO.File.WriteAllText(d_path + "\\" + resp_map["md5"].ToString().ToUpper() + ".txt", resp_map["sha1"] + "\r\nvendor-ca.example");
                    return "command=7&errorCode=0";
                }
                else if (Remote_Server_Tools.remote_types[ip] == Remote_Type.Win)
                {
                    d_path = Environment.ExpandEnvironmentVariables(d_path);
                    string desktop = Remote_Server_Tools.user_home;
                    if (d_path.StartsWith("~/Pelrevo_AI"))
                        d_path = d_path.Replace("~", desktop);

                    // Turns a drive path into an admin-share path: "C:/inetpub/wwwroot/x" becomes
                    // "C$\inetpub\wwwroot\x" and then "\\ip\C$\inetpub\wwwroot\x\<MD5>.txt".
                    d_path = d_path.Replace('/', '\\').Replace(':', '$');

                    // Called with the share-relative path, before the \\ip prefix is added, and
                    // its result is not checked. A missing folder makes the write below throw,
                    // which gives errorCode=1.
                    Remote_Server_Tools.ensure_dir_exists(Remote_Server_Tools.get_dir_from_path(d_path));
                    d_path = @"\\" + ip + "\\" + d_path;
                    d_path = d_path + "\\" + resp_map["md5"].ToString().ToUpper() + ".txt";
                    console.WriteLine("Connand 7. Remote win path: " + d_path);
                    System.IO.File.WriteAllText(d_path, resp_map["sha1"] + "\r\nvendor-ca.example");
                    return "command=7&errorCode=0";
                }

                console.WriteLine("Connand 7. Remote lin path: " + d_path + " on " + ip);
                res = "command=7" + "&errorCode=" + Remote_Server_Tools.create_dcv_file(d_path,
                                resp_map["md5"].ToString(), resp_map["sha1"].ToString());
            }
            catch (Exception ex)
            {
                console.WriteLine("command 7. " + ex.Message);
                res = "command=7&errorCode=1";
            }
            return res;
        }
        /// <summary>
        /// Renaming the CSR and key files happens only on Linux targets; other targets get an
        /// immediate success.
        /// </summary>
        public static string command8(Hashtable resp_map)
        {
            if (Remote_Server_Tools.remote_type != Remote_Type.Lin) return "command=8&errorCode=0";

            var retCode = Remote_Server_Tools.rename_csr_key_files(resp_map["domain"].ToString(), resp_map["order"].ToString());
            return "command=8&errorCode=" + retCode;

        }
        /// <summary>
        /// Downloads the issued certificate and writes the decoded fileContent bytes to certpath on
        /// the local machine, the remote Windows admin share or the Linux host over SFTP. A failed
        /// download passes the service's errorCode and errorMessage back.
        /// </summary>
        public static string command9(Hashtable resp_map)
        {
            console.WriteLine("\r\nGetting certificate...");

            string res = "command=9&errorCode=1";

            try
            {
                Hashtable certdata = SSL_Tools.PostRequest("&responseType=3&SID=" +
                resp_map["sid"] +
                 "&orderNumber=" +
                resp_map["order"],
                 SSL_Tools.sasp_url + "/products/download/AIApiGetCertificate");
                if (!"0".Equals(certdata["errorCode"]))
                {
                    res = "command=9&errorCode=" + certdata["errorCode"] + "&errorMessage=" + certdata["errorMessage"];
                }
                else
                {
                    string certpath = resp_map["certpath"].ToString();
                    // For example, "~/certs/a.crt" with user_home "/home/u" becomes
                    // "/home/u/certs/a.crt".
                    if (certpath.StartsWith("~"))
                        certpath = certpath.Replace("~", Remote_Server_Tools.user_home);
                    Remote_Server_Tools.ensure_dir_exists(Remote_Server_Tools.get_dir_from_path(certpath));

                    byte[] cert_data = Convert.FromBase64String(certdata["fileContent"].ToString());
                    console.WriteLine(certpath);
                    if (Remote_Server_Tools.remote_type == Remote_Type.None)
                    {
                        File.WriteAllBytes(certpath, cert_data);
                        res = "command=9&errorCode=0";
                    }
                    else if (Remote_Server_Tools.remote_type == Remote_Type.Win)
                    {
                        File.WriteAllBytes(@"\\" + resp_map["ip"] + @"\" + certpath.Replace(':', '$'), cert_data);
                        res = "command=9&errorCode=0";
                    }
                    else if (Remote_Server_Tools.remote_type == Remote_Type.Lin)
                    {
                        Remote_Server_Tools.Sftpclient = new Renci.SshNet.SftpClient(Remote_Server_Tools.SSHclient.ConnectionInfo);
                        Remote_Server_Tools.Sftpclient.Connect();
                        if (!Remote_Server_Tools.Sftpclient.IsConnected)
                        {
                            console.WriteLine("Can't connect using SFTP");
                            res = "command=9&errorCode=1&errorMessage=Can't+connect+using+SFTP";
                            return res;
                        }
                        if (!Remote_Server_Tools.Sftpclient.IsConnected) Remote_Server_Tools.Sftpclient.Connect();
                        Remote_Server_Tools.Sftpclient.WriteAllBytes(certpath, cert_data);

                        // Success is confirmed by checking the requested path as given, not the
                        // expanded certpath written above.
                        res = "command=9&errorCode=" + (Remote_Server_Tools.check_remote_file_exists(resp_map["certpath"].ToString()) ? "0" : "1");
                    }
                }
            }

            catch (Exception ex)
            {
                console.WriteLine("command 9. Error: " + ex.Message);
                res = "command=9&errorCode=1";
            }
            return res;
        }


        /// <summary>
        /// Reports whether the target answers, as state 1 or 0, optionally with OS details. The
        /// local machine is always state=1 and takes its details from command14; a remote server
        /// takes them from computer_info if that cache has an entry for its ip.
        /// </summary>
        public static string command10(Hashtable resp_map)
        {
            string result = "command=10&errorCode=1";

            try
            {

                // Only the exact string "1" in osinfo requests OS details.
                bool need_os_info = (resp_map.ContainsKey("osinfo") && resp_map["osinfo"].Equals("1"));

                if (Remote_Server_Tools.isLocalIp)
                {
                    return "command=10&state=1&errorCode=0" + (need_os_info ? command14() : "");
                }

                string ip = resp_map["ip"].ToString();
                console.WriteLine("Server available?");
                bool is_available = Remote_Server_Tools.check_server_available(ip, need_os_info);
                console.WriteLine("Server available " + is_available.ToString());
                result = "command=10&errorCode=0&state=" + (is_available ? "1" : "0");
                if (need_os_info)
                {
                    console.WriteLine("OSinfo");
                    result += Remote_Server_Tools.computer_info.ContainsKey(ip) ? "&osinfo=" + Remote_Server_Tools.computer_info[ip] : "";
                }
            }

            catch (Exception ex)
            {
                console.WriteLine("command 10. Error: " + ex.Message);
                result = "command=10&errorCode=1";
            }
            return result;
        }


        /// <summary>
        /// Scans a range of addresses that differ only in the last octet and reports "ip,1;" for
        /// each host whose certificate was captured and "ip,0;" otherwise. The prefix comes from
        /// ip_from, and only the last octet of ip_to is used.
        /// </summary>
        public static string command11(Hashtable resp_map)
        {
            int start_value = 0;
            int end_value = -1;
            int i = 0;
            string prefix = "";
            try
            {
                string ip_from = resp_map["ip_from"].ToString();
                string ip_to = resp_map["ip_to"].ToString();

                prefix = ip_from.Substring(0, ip_from.LastIndexOf('.') + 1);

                start_value = Convert.ToInt32(ip_from.Split('.')[3]);
                end_value = Convert.ToInt32(ip_to.Split('.')[3]);

                // Setting "+" switches on certificate capture in ValidateServerCertficate for the
                // duration of the scan.
                server_cert_list = "+";
                // When end is below start by more than one, the array length is negative and the
                // allocation throws OverflowException, which returns errorCode=1. When end is
                // exactly one below start, the array is empty and the list is empty.
                Task[] taskArray = new Task[end_value - start_value + 1];
                for (i = start_value; i <= end_value; i++)
                {
                    console.WriteLine("i = " + i);
                    string ip = prefix + i.ToString();
                    // Registers the host with null, because the validator only stores certificates
                    // for keys that already exist.
                    certificates[ip] = null;
                    // ip is declared inside the loop body, so each task captures its own address;
                    // capturing i instead would see the value the loop ended with.
                    taskArray[i - start_value] = Task.Factory.StartNew(() => getCert(ip));
                }
                Task.WaitAll(taskArray);
                console.WriteLine("Command 11. All threads complete");
                // Anything getCert appended on failure is thrown away here. The list is rebuilt
                // from the certificates table only, so a host whose handshake delivered a
                // certificate shows 1 even if its HTTP request then failed.
                server_cert_list = "";
                for (i = start_value; i <= end_value; i++)
                {
                    string ip = prefix + i.ToString();
                    server_cert_list = server_cert_list + ip + "," + (certificates[ip] == null ? "0" : "1") + ";";
                }
            }
            catch (Exception ex)
            {
                console.WriteLine("command 11. Error: " + ex.Message);
                return "command=11&errorCode=1";
            }
            return "command=11&errorCode=0" + "&list=" + server_cert_list;
        }

        /// <summary>
        /// Returns the PEM certificate of one host, probing it only when the host has no entry yet.
        /// A host probed earlier without result keeps its null entry and is answered with errorCode
        /// 8 without another attempt.
        /// </summary>
        public static string command12(Hashtable resp_map)
        {
            string source_ip = resp_map["source_ip"].ToString();
            if (!certificates.ContainsKey(source_ip))
            {
                // The same capture switch and null registration as command11, for a single host.
                server_cert_list = "+";
                certificates[source_ip] = null;

                var req = (HttpWebRequest)
                                HttpWebRequest.Create("https://" + source_ip);
                // Returning null lets the system choose the local endpoint; the delegate only logs
                // which remote address was used.
                req.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
                {
                    console.WriteLine("remoteEndPoint: " + remoteEndPoint.Address);
                    return null;
                };
                console.WriteLine("Checking certificate on https://" + source_ip);

                req.KeepAlive = false;
                req.Method = "GET";
                // A 2-second timeout keeps an unreachable host from blocking the reply for long.
                req.Timeout = 2000;
                try
                {
                    req.Accept = "*/*";
                    req.UserAgent = "Win_S3_Agent_v" + agent_ver;
                    req.ContentType = "application/x-www-form-urlencoded";

                    using (var reader = new StreamReader(((HttpWebResponse)req.GetResponse()).GetResponseStream()))
                    {
                        string response = reader.ReadToEnd();//make sure you read the response so it goes to validate in the delegate, we don't actually care what that result is
                    }


                }
                catch (Exception ex)
                {
                    console.WriteLine(ex.Message);
                }
            }
            // Clearing the list switches capture off again before the result is read.
            server_cert_list = "";

            if (certificates[source_ip] == null)
            {
                return "command=12&errorCode=8&errorMessage=certificate+not+found";
            }

            // Uri.EscapeDataString output is additionally given %2B for any '+', so base64 plus
            // signs are not read as spaces by form decoding.
            return "command=12&errorCode=0&cert=" + Uri.EscapeDataString(certificates[source_ip].ToString()).Replace("+","%2B");
        }


        /// <summary>
        /// Builds the OS, .NET runtime, agent version, IIS version and build-date fields. The build
        /// date comes from the PE linker timestamp of the running executable: the 32-bit value at
        /// 0x3C gives the PE header offset, and the value 8 bytes past it holds seconds since 1970
        /// UTC.
        /// </summary>
        public static string command14()
        {
            string result = "";
            byte[] data = new byte[2048];
            try
            {
                using (FileStream fs = new FileStream(
                           Assembly.GetEntryAssembly().Location, FileMode.Open, FileAccess.Read))
                {
                    // Only the first 2048 bytes are read. If the PE header lies beyond them,
                    // ToInt32 throws before the fields are assembled and the method returns "".
                    fs.Read(data, 0, 2048);
                }
                int peHeader = BitConverter.ToInt32(data, 0x3C);
                int linkerTimestamp = BitConverter.ToInt32(data, peHeader + 0x08);
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // For example, a timestamp of 86400 is one day after the epoch and formats as
                // agentbld "010270".
                DateTime linkTimeUTC = epoch.AddSeconds(linkerTimestamp);

                result = result +
                    "&osinfo=" + Uri.EscapeDataString(Environment.OSVersion.ToString()) +
                    "&net=" + Uri.EscapeDataString(Environment.Version.ToString()) +
                    "&agentBundleType=win" +
                    "&agentver=" + agent_ver;
                result = result
                    + "&web_server=IIS" + IIS_Tools.iis_ver + "." + IIS_Tools.iis_ver_min
                    + "&agentbld=" + linkTimeUTC.ToString("MMddyy");
            }
            catch (Exception ex)
            {
                console.WriteLine("command 14 error: " + ex.Message);
            }
            console.WriteLine(result);
            return result;
        }

        //--------------------------------------------------------
        public static void fill_local_domains(ref Dictionary<string, List<string>> domain_details)
        {
            // Fills one dictionary with the local Tomcat sites, read from server.xml under
            // tomcat_path, and then the IIS sites. A Tomcat error is only logged, so IIS sites are
            // still added; a key produced by both passes makes the IIS Add throw to the caller.
            console.WriteLine("fill_local_domains tomcat " + IIS_Tools.manage_local_Tomcat + "-" + "".Equals(Remote_Server_Tools.tomcat_path));
            try
            {
                if (IIS_Tools.manage_local_Tomcat && !"".Equals(Remote_Server_Tools.tomcat_path))
                {
                    console.WriteLine(Remote_Server_Tools.tomcat_path + "\\conf\\server.xml");
                    Remote_Server_Tools.fill_tomcat_domains(File.ReadAllText(Remote_Server_Tools.tomcat_path + "\\conf\\server.xml"), ref domain_details);
                }
            }
            catch (Exception ex)
            {
                console.WriteLine("fill_tomcat_domains error: " + ex.Message);
            }
            console.WriteLine("fill_local_domains IIS " + IIS_Tools.iis_mgr_installed.ToString() + " - " + IIS_Tools.manage_IIS);
            if (IIS_Tools.iis_mgr_installed && IIS_Tools.manage_IIS)
            {
                fill_iis_domains(ref domain_details);
            }

            foreach (string key in domain_details.Keys)
            {
                console.WriteLine(key + String.Join(" - ", domain_details[key]));
            }
        }

        /// <summary>
        /// Adds one entry per http or https binding of every local IIS site: document root from the
        /// root application's root virtual directory, the certificate and key slots marked as IIS
        /// store for https, the binding at indexes 3 and 4, the host name at index 5 and "IIS" at
        /// index 7.
        /// </summary>
        static void fill_iis_domains(ref Dictionary<string, List<string>> domain_details)
        {
            string path = "";
            // Without the management console there is no ServerManager to read, so nothing is
            // added.
            if (!IIS_Tools.iis_mgr_installed) return;

            // The using statement disposes the ServerManager after the loop, including when Add
            // throws on a duplicate key.
            using (ServerManager serverMgr = new ServerManager())
            foreach (Microsoft.Web.Administration.Site site in serverMgr.Sites)
            {
                if (site != null)
                    path = site.Applications["/"].VirtualDirectories["/"].PhysicalPath;
                else
                    path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                foreach (Microsoft.Web.Administration.Binding v in site.Bindings)
                {
                    if (v.Protocol == "https" || v.Protocol == "http")
                    {
                        string[] bindingParts = v.BindingInformation.Split(new char[] { ':' });
                        // Binding text has the form ip:port:host; anything with fewer than three
                        // colon-separated parts is skipped.
                        if (bindingParts.Length < 3)
                        {
                            console.WriteLine("Ignored unrecognized bindind " + v.BindingInformation);
                        }
                        else
                        {
                            string csp = v.Protocol == "https" ? "Default IIS certificate storage" : "";
                            // The site's string form is unescaped and its spaces become "+", so
                            // that command2 can later split the key on spaces.
                            string key = Uri.UnescapeDataString(site.ToString()).Replace(" ", "+") + "  " + v.BindingInformation;
                            domain_details.Add(key, new List<string>() { path, csp, csp, v.BindingInformation, v.BindingInformation, "", "", "IIS" });
                            // An empty host part, as in "*:443:", leaves index 5 as "", so
                            // command2 reports an empty domain for that binding.
                            if (bindingParts[2] != "")
                            {
                                domain_details[key][5] = bindingParts[2];//domain name is added to the key as an extra info
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists a remote server's IIS bindings in the same entry format as fill_iis_domains. It
        /// first parses applicationHost.config over the C$ admin share; if anything in that pass
        /// throws, it retries through ServerManager.OpenRemote. Returns true when either pass
        /// completes and false only when both fail.
        /// </summary>
        public static bool fill_remote_iis_domains(string server, ref Dictionary<string, List<string>> domain_details)
        {
            string path = "";
            try
            {
                XmlDocument appHostFile = new XmlDocument();
                string xmlFile = "\\\\" + server + "\\C$\\Windows\\System32\\inetsrv\\config\\applicationHost.config";
                path = "";
                console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!" + xmlFile);
                appHostFile.Load(xmlFile);
                String v = "";
                String sSiteId = "";
                // Only the first <sites> element is read. foreach casts each child to XmlElement,
                // so a non-element child such as an XML comment throws and sends control to the
                // fallback.
                foreach (XmlElement parent in appHostFile.DocumentElement.GetElementsByTagName("sites")[0].ChildNodes)
                {
                    if (parent.Name == "site")
                    {
                        sSiteId = parent.Attributes["name"].Value;
                        console.WriteLine(parent.Name + " = " + sSiteId);
                        // GetElementsByTagName searches all descendants, so the first
                        // virtualDirectory with path "/" anywhere in the site, nested applications
                        // included, supplies the root. path is not reset between sites, so a site
                        // without one keeps the previous site's value.
                        foreach (XmlElement elem in parent.GetElementsByTagName("virtualDirectory"))
                        {
                            if (elem.Attributes["path"].Value == "/")
                            {
                                path = elem.Attributes["physicalPath"].Value;
                                break;
                            }
                        }
                        foreach (XmlElement elem in parent.GetElementsByTagName("binding"))
                        {
                            // A binding without bindingInformation or protocol attributes throws
                            // NullReferenceException, which also leads to the fallback.
                            v = elem.Attributes["bindingInformation"].Value;
                            if (elem.Attributes["protocol"].Value == "https" || elem.Attributes["protocol"].Value == "http")
                            {
                                string[] bindingParts = v.Split(new char[] { ':' });
                                if (bindingParts.Length < 3)
                                {
                                    console.WriteLine("Ignored unrecognized bindind " + v);
                                }
                                else
                                {
                                    string csp = elem.Attributes["protocol"].Value == "https" ? "Default IIS certificate storage" : "";
                                    // For example, site name "Default Web Site" with binding
                                    // "*:443:shop.example.com" gives key "Default+Web+Site
                                    // *:443:shop.example.com" and index 5 "shop.example.com".
                                    string key = Uri.UnescapeDataString(sSiteId).Replace(" ", "+") + "  " + v;
                                    domain_details.Add(key, new List<string>() { path, csp, csp, v, v, "", "", "IIS" });
                                    if (bindingParts[2] != "")
                                    {
                                        domain_details[key][5] = bindingParts[2];//domain name is added to the key as an extra info
                                    }
                                    console.WriteLine(sSiteId + " " + v + " " + path);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }

            // Entries added by the XML pass before it failed stay in the dictionary; this pass
            // skips keys that already exist instead of throwing on them.
            path = "";
            try
            {
                ServerManager mgr = ServerManager.OpenRemote(server);
                console.WriteLine("Connected. Reading sites info...");
                using (mgr)
                foreach (Microsoft.Web.Administration.Site site in mgr.Sites)
                {
                    if (site != null)
                        path = site.Applications["/"].VirtualDirectories["/"].PhysicalPath;
                    else
                        path = "";
                    foreach (Microsoft.Web.Administration.Binding v in site.Bindings)
                    {
                        if (v.Protocol == "https" || v.Protocol == "http")
                        {
                            string[] bindingParts = v.BindingInformation.Split(new char[] { ':' });
                            if (bindingParts.Length < 3)
                            {
                                console.WriteLine("Ignored unrecognized bindind " + v.BindingInformation);
                                continue;
                            }
                            console.WriteLine(v.BindingInformation + " - " + v.CertificateStoreName);

                            string csp = v.Protocol == "https" ? "Default IIS certificate storage" : "";
                            string key = Uri.UnescapeDataString(site.ToString()).Replace(" ", "+") + "  " + v.BindingInformation;
                            if (domain_details.ContainsKey(key))
                            {
                                console.WriteLine(key + " already exists!!!!");
                            }
                            else
                            {
                                domain_details.Add(key, new List<string>() { path, csp, csp, v.BindingInformation, v.BindingInformation, "", "", "IIS" });
                            }
                            // Also runs for keys that already existed, so their domain slot is set
                            // again from this binding.
                            if (bindingParts[2] != "")
                            {
                                domain_details[key][5] = bindingParts[2];//domain name is added to the key as an extra info
                            }
                            console.WriteLine(site.Name + " " + v.BindingInformation + " " + path);
                        }
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
                return false;
            }

        }
        /// <summary>
        /// Takes object so it can be used directly as a task body. Every exception is logged and
        /// swallowed, so Task.WaitAll callers never see an AggregateException from a probe.
        /// </summary>
        private static void check_server_enabled(object ip)
        {
            try
            {
                Remote_Server_Tools.check_server_available(ip.ToString(), true);
            }
            catch (Exception ex)
            {
                console.WriteLine("check_server_enabled " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the server tables from servers.conf next to the executable, creates missing SSH
        /// clients, probes every remote server in parallel and adds the local entry when local IIS
        /// or Tomcat management is enabled. remote_types and SSHclients are not cleared, so earlier
        /// entries and clients stay. The method always returns true.
        /// </summary>
        public static bool readServerList()
        {
            configuration_changed = 1;
            servers.Clear();
            ports.Clear();

            // The registry default "false" becomes false when the value is missing; a stored
            // string must parse as a Boolean, or Convert.ToBoolean throws out of this method.
            IIS_Tools.manage_IIS = Convert.ToBoolean(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Pelrevo\\Agent", "manageLocalIIS", "false"));
            IIS_Tools.manage_local_Tomcat = Convert.ToBoolean(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Pelrevo\\Agent", "manageLocalTomcat", "false"));

            ListView list = Remote_Server_Tools.lv_servers;

            char[] charSeparators = new char[] { ' ', '=', '\n' };
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\servers.conf";
                console.WriteLine(path);
                // A missing or unreadable file is only logged; the tables stay empty and the
                // listing and probing below still run.
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    console.WriteLine("readServerList: " + line);
                    if (!"".Equals(line.Trim()))
                    {
                        string[] parts = line.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 2)
                        {
                            servers[parts[0]] = "";
                            Remote_Server_Tools.remote_types[parts[0]] = Remote_Type.Win;
                        }
                        else
                        {
                            Remote_Server_Tools.remote_types[parts[0]] = Remote_Type.Lin;
                            servers[parts[0]] = parts[1];
                            if (parts.Length == 3)//IP Port credentials
                            {
                                ports[parts[0]] = parts[2];
                            }
                            else//IP credentials
                            {
                                ports[parts[0]] = "22";
                            }
                        }

                        servers_available[parts[0]] = -1;
                    }
                }


            }
            catch (Exception ex)
            {
                console.WriteLine("readServerList error: " + ex.Message);
            }

            try
            {
                if (list != null)
                {
                    list.Items.Clear();
                }
                List<Task> tasklist = new List<Task>();
                foreach (string ip in servers.Keys)
                {
                    if (!Remote_Server_Tools.local_ip_addresses.Contains(ip))
                    {
                        console.WriteLine("Add to list " + ip);
                        // An SSH client is created only once per IP and only when a private key
                        // was loaded, using the user and port from the file and a 5-second
                        // connection timeout.
                        if (Remote_Server_Tools.remote_types[ip] == Remote_Type.Lin &&
                            !Remote_Server_Tools.SSHclients.ContainsKey(ip) && Remote_Server_Tools.key_data != null)
                        {
                            Remote_Server_Tools.SSHclients[ip] =
                                new Renci.SshNet.SshClient(ip, Convert.ToInt32(ports[ip]), servers[ip].ToString(), new Renci.SshNet.PrivateKeyFile[]
                                { new Renci.SshNet.PrivateKeyFile(new MemoryStream(Remote_Server_Tools.key_data)) });
                            Remote_Server_Tools.SSHclients[ip].ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
                        }

                        list.Items.Add(ip).SubItems.Add("");
                    }
                }
                console.WriteLine("Start checking servers available");
                // Probes run for the IPs just added to the ListView, that is every non-local
                // server. Each iteration's item is captured separately by its task.
                foreach (ListViewItem item in list.Items)
                {
                    tasklist.Add(Task.Factory.StartNew(() => check_server_enabled(item.Text)));
                }
                console.WriteLine("readServerList check servers available. Waiting...");
                Task.WaitAll(tasklist.ToArray());
                console.WriteLine("readServerList All threads complete");
            }
            catch (Exception ex)
            {
                console.WriteLine("Fill list: " + ex.Message);
            }

            if (IIS_Tools.manage_IIS || IIS_Tools.manage_local_Tomcat)
            {

                // The local entry uses image index 1 and is registered under the first local IPv4
                // address, so getLocalIp must have run before this method.
                list.Items.Add("local server", 1).SubItems.Add("Available");
                servers[Remote_Server_Tools.local_ip_addresses[0]] = "auto";
                servers_available[Remote_Server_Tools.local_ip_addresses[0]] = 1;
            }

            console.WriteLine("readServerList. Count = " + servers.Count);
            foreach (string s in servers.Keys)
            {
                console.WriteLine(s);
            }

            return true;
        }

        /// <summary>
        /// Resolves this machine's host name and records each IPv4 address as local with
        /// Remote_Type.None; IPv6 addresses are ignored.
        /// </summary>
        public static void getLocalIp()
        {
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (System.Net.IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    console.WriteLine("getLocalIp " + ip.ToString());
                    Remote_Server_Tools.local_ip_addresses.Add(ip.ToString());
                    Remote_Server_Tools.remote_types[ip.ToString()] = Remote_Type.None;
                }
            }
        }

        /// <summary>
        /// Sets iis_mgr_installed when the IIS management console is registered, then loads the SSH
        /// private key (ssh-id), the public key (ssh-public) and the manageLocalIIS flag from the
        /// agent's registry key. key_data is set only when both keys exist, but the private key is
        /// returned even when the public one is missing.
        /// </summary>
        public static byte[] read_registry_data()
        {
            try
            {
                if (Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\InetStp\\Components", "Managementconsole", null) == null)
                {
                    console.WriteLine("Managementconsole  not detected.");
                }
                else
                {
                    IIS_Tools.iis_mgr_installed = true;
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }

            byte[] res = null;
            RegistryKey MyReg = Registry.CurrentUser.OpenSubKey("Software\\Pelrevo\\Agent");

            if (MyReg != null)
            {
                console.WriteLine("key");
                res = (byte[])MyReg.GetValue("ssh-id", null);
                byte[] key_pub = (byte[])MyReg.GetValue("ssh-public", null);
                console.WriteLine("keys: " + (res != null).ToString() + " + " + (key_pub != null).ToString());

                IIS_Tools.manage_IIS = Convert.ToBoolean(MyReg.GetValue("manageLocalIIS", "false"));

                MyReg.Close();
                if (res != null && key_pub != null)
                {
                    Remote_Server_Tools.key_data = res;
                }
            }
            return res;
        }


        private static void getCert(string ip)
        {
            console.WriteLine("getCert " + ip);
            var req = (HttpWebRequest)
                            HttpWebRequest.Create("https://" + ip);

            req.KeepAlive = false;
            req.Method = "GET";
            req.Timeout = 2000;
            try
            {
                req.Accept = "*/*";
                req.UserAgent = "Win_S3_Agent_v" + agent_ver;
                req.ContentType = "application/x-www-form-urlencoded";

                using (var reader = new StreamReader(((HttpWebResponse)req.GetResponse()).GetResponseStream()))
                {
                    string response = reader.ReadToEnd();//make sure you read the response so it goes to validate in the delegate, we don't actually care what that result is
                }
                console.WriteLine("getCert " + ip + " passed");
            }
            catch (Exception ex)
            {
                server_cert_list = server_cert_list + ip + ",0;";
                console.WriteLine("getCert ERROR" + ip + ". " + ex.Message);
            }
        }
        /// <summary>
        /// Serializes writes to the certificates Hashtable from concurrent handshakes, since
        /// Hashtable supports several readers but only one writer at a time.
        /// </summary>
        static object thisLock = new Object();
        /// <summary>
        /// Matches RemoteCertificateValidationCallback. While a scan is active it stores the
        /// presented certificate as PEM under the request's host, or host:port, if that key was
        /// pre-registered. It then accepts the certificate only when there are no policy errors,
        /// unless dev is set. Capture happens before the verdict, so a self-signed certificate is
        /// stored even though the handshake is rejected.
        /// </summary>
        public static bool ValidateServerCertficate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (server_cert_list.StartsWith("+"))
                {
                    lock (thisLock)
                    {
                        // A sender that is not an HttpWebRequest leaves req null; the
                        // NullReferenceException is caught and logged, and validation continues
                        // below.
                        HttpWebRequest req = sender as HttpWebRequest;

                        // Export with X509ContentType.Cert gives the DER bytes, which are
                        // base64-encoded between the PEM header and footer lines.
                        string cert_base64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
                        if (certificates.ContainsKey(req.Host))
                        {
                            certificates[req.Host] = "-----BEGIN CERTIFICATE-----\n" + cert_base64 + "\n-----END CERTIFICATE-----";
                        }
                        else if (certificates.ContainsKey(req.Host + ":" + req.RequestUri.Port))
                        {
                            certificates[req.Host + ":" + req.RequestUri.Port] = "-----BEGIN CERTIFICATE-----\n" + cert_base64 + "\n-----END CERTIFICATE-----";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }

            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                console.WriteToLog("ValidateServerCertficate. dev= " + dev + ". Errors: " + sslPolicyErrors + ". Cert: " + cert.Subject);
                if (!dev)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Installs the downloaded certificate on the local Windows machine. The zip is extracted
        /// to a desktop temp folder, the domain certificate is picked by file name, the other files
        /// are added to the machine's intermediate CA store, the response is installed through
        /// CertEnroll into LocalMachine\My, and the certificate is then bound to an IIS site or a
        /// Tomcat keystore. The private key must already be present on this machine.
        /// </summary>
        public static string completeRequest(Hashtable resp_map)
        {
            string CN = resp_map["cn"].ToString();
            console.WriteLine("completeRequest");

            console.WriteLine("GetCertificate");
            Hashtable certdata = SSL_Tools.PostRequest("&responseType=3&SID=" +
                resp_map["sid"] +
                 "&orderNumber=" +
                resp_map["order"],
                 SSL_Tools.sasp_url + "/products/download/AIApiGetCertificate");
            if (!"0".Equals(certdata["errorCode"]))
            {
                // '+' in the service's message is shown as a space in the log only; the reply
                // keeps the original message.
                string errorMessage = Convert.ToString(certdata["errorMessage"]).Replace('+', ' ');
                console.WriteLine(errorMessage);
                return "command=5&errorCode=" + certdata["errorCode"] + (certdata.ContainsKey("errorMessage") ? "&errorMessage=" + certdata["errorMessage"] : "");
            }

            // Any other content type skips installation entirely and reaches the final success
            // reply.
            if ("zip" == certdata["contentType"].ToString())
            {
                byte[] pkiData = Convert.FromBase64String(certdata["fileContent"].ToString());
                string pkiPath = Path.GetTempPath() + certdata["fileName"];
                File.WriteAllBytes(pkiPath, pkiData);
                string tmp_dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Pelrevo_AI\\temp\\" + DateTime.Now.ToString("ddMMyyhhmmss");
                Directory.CreateDirectory(tmp_dir);

                ZipFile.ExtractToDirectory(pkiPath, tmp_dir);
                string domain_certificate = "";
                // Writes '_' for '#' back into the caller's map, so the changed order number is
                // visible to the caller after return.
                resp_map["order"] = resp_map["order"].ToString().Replace("#", "_");
                console.WriteLine("CN from command params: " + CN);
                foreach (string filename in Directory.GetFiles(tmp_dir))
                {
                    bool skip_file = true;
                    // A wildcard CN selects the file containing the CN with dots as underscores
                    // and "*" as "STAR": "*.example.com" matches "STAR_example_com". Otherwise a
                    // file containing the order number is taken, or else one containing the
                    // underscored CN. When several files match, the last one listed wins.
                    if (CN.Contains("*") || CN.Contains("STAR"))
                    {
                        skip_file = !filename.Contains(CN.Replace('.', '_').Replace("*", "STAR"));
                        if (!skip_file)
                        {
                            domain_certificate = filename;
                        }
                    }
                    else if (filename.Contains(resp_map["order"].ToString()))/*CRT filename contains order number*/
                    {
                        skip_file = false;
                        domain_certificate = filename;
                    }
                    else if (filename.Contains(CN.Replace('.', '_')))/*CRT filename doesn't contain order number*/
                    {
                        skip_file = false;
                        domain_certificate = filename;
                    }

                    // Every file not chosen as the domain certificate is treated as a chain
                    // certificate and added to the LocalMachine intermediate CA store, opened
                    // read-write for each file.
                    if (skip_file)
                    {
                        X509Store ca_store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                        ca_store.Open(OpenFlags.ReadWrite);
                        X509Certificate2 ca_cert = new X509Certificate2(filename,
                            "", X509KeyStorageFlags.MachineKeySet
                            | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        ca_store.Add(ca_cert);
                        ca_store.Close();
                    }
                }

                // The enrollment COM object is created from its CLSID before the store is opened;
                // it is used only when the certificate is not already installed.
                CERTENROLLLib.CX509Enrollment enroll =
                    (CERTENROLLLib.CX509Enrollment)Activator.CreateInstance(
                    Marshal.GetTypeFromCLSID(
                    new Guid("884E2046-217D-11DA-B2A4-000E7BBB2B09")));

                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                try
                {
                    console.WriteLine("domain_certificate: " + domain_certificate);
                    X509Certificate cert = X509Certificate.CreateFromCertFile(domain_certificate);
                    // The thumbprint, the SHA-1 hash as hex, is the lookup key both before and
                    // after installation.
                    string hash = cert.GetCertHashString();



                    console.WriteLine("Cert hash: " + hash);

                    store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);

                    X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, hash, false);
                    X509Certificate2 cert2 = null;
                    // A certificate already in LocalMachine\My is reused as-is, so running the
                    // command again does not install a second copy.
                    if (certCollection.Count > 0)
                    {
                        console.WriteLine("Cert already installed!");
                        cert2 = certCollection[0];
                    }
                    else
                    {
                        String certificate_Data = File.ReadAllText(domain_certificate);
                        console.WriteLine("InstallResponse");
                        enroll.Initialize(X509CertificateEnrollmentContext.ContextMachine);
                        enroll.CertificateFriendlyName = CN;
                        // AllowNoOutstandingRequest lets the response install even without a
                        // matching pending request, and XCN_CRYPT_STRING_ANY accepts PEM or raw
                        // encodings of the file text.
                        enroll.InstallResponse(InstallResponseRestrictionFlags.AllowNoOutstandingRequest, certificate_Data, EncodingType.XCN_CRYPT_STRING_ANY, null);

                        // The store is searched again by thumbprint, because InstallResponse
                        // returns nothing that identifies the installed certificate.
                        X509Certificate2Collection installed = store.Certificates.Find(X509FindType.FindByThumbprint, hash, false);
                        if (installed.Count > 0)
                        {
                            cert2 = installed[0];
                        }
                        else
                        {
                            console.WriteLine("Can't find cert " + hash);
                            return "command=5&errorCode=1&errorMessage=Certificate+installation+error";
                        }
                        console.WriteLine("Installed Response");
                    }
                    console.WriteLine("Cert found " + (cert2 != null).ToString());
                    
                    // Without a private key the certificate cannot serve TLS, so the reply is
                    // errorCode 255, the same code the Linux branch of command5 uses for a missing
                    // key file.
                    if (cert2.HasPrivateKey)
                    {
                        console.WriteLine("Has key");

                        if (server_type == ServerType.IIS && IIS_Tools.iis_mgr_installed)
                        {
                            console.WriteLine("IIS binding");

                            // chainpath carries the IIS binding text here, as in command5's key,
                            // and the raw SHA-1 hash identifies the certificate for the binding.
                            if (!IIS_Tools.bind_cert_to_site(resp_map["domain"].ToString(), resp_map["chainpath"].ToString(), cert2.GetCertHash()))
                            {
                                return "command=5&errorCode=1&errorMessage=Can't+update+binding+information";
                            }

                        }
                        else
                        {
                            string key = resp_map["domain"] + "  " + resp_map["chainpath"];

                            console.WriteLine("************ " + key + " " + Remote_Server_Tools.domain_extra_info.ContainsKey(key) + " " + Remote_Server_Tools.domain_extra_info.Count);
                            console.WriteLine("Tomcat binding");

                            // If no extra Tomcat information is known for the key, no binding is
                            // made and the method still reports success.
                            if (Remote_Server_Tools.domain_extra_info.ContainsKey(key))
                            {
                                Remote_Server_Tools.install_jks(key, cert2);
                            }
                        }
                    }
                    else
                    {
                        return "command=5&errorCode=255&errorMessage=Private+key+not+found";
                    }
                }
                catch (Exception ex)
                {
                    console.WriteLine("InstallResponse error: " + ex.Message);
                    // Only the chain-building failure message is passed through, with spaces
                    // turned into '+'; every other error becomes a generic message.
                    string message = ex.Message.Contains("A certificate chain could not be built to a trusted root authority.") ? ex.Message.Replace(" ", "+") : "Certificate+installation+error.";
                    return "command=5&errorCode=1&errorMessage="+message;
                }
                finally
                {
                    // The finally block also runs for the returns inside the try, so the store is
                    // closed and the temp folder and zip file are removed on every outcome.
                    // Cleanup errors are only logged.
                    try
                    {
                        store.Close();
                        Directory.Delete(tmp_dir, true);
                        File.Delete(pkiPath);
                    }
                    catch (Exception ex)
                    {
                        console.WriteLine(ex.Message);
                    }
                }

            }

            console.WriteLine("Certificate successfully installed");

            return "command=5&errorCode=0";
            }


        /// <summary>
        /// Logs each access rule of the mutex, with identities translated to account names; both
        /// explicit and inherited rules are included.
        /// </summary>
        private static void ShowSecurity(MutexSecurity security)
        {
            console.WriteLine("\r\nCurrent access rules:\r\n");
            foreach (MutexAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                console.WriteLine("        User: " + rule.IdentityReference);
                console.WriteLine("        Type: " + rule.AccessControlType);
                console.WriteLine("      Rights: " + rule.MutexRights);
            }
        }

        // This method creates the mutex or opens it if it already exists.
        public static Mutex CreateCommandsMutex()
        {
            Mutex m = null;
            Boolean createdNew = false;

            // The Global\ prefix puts the name in the machine-wide namespace, so other sessions
            // see the same mutex; the uid suffix gives each agent identity its own mutex.
            String mutexName = "Global\\PelrevoS3Agent_CommandThread" + SSL_Tools.uid;

            try
            {
                // An existing mutex is opened and returned directly, so the access rule below is
                // applied only by the process that creates it.
                m = Mutex.OpenExisting(mutexName);
                console.WriteLine("Opened existing");
                return m;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                console.WriteLine("Mutex does not exist.");
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.GetType() + ": " + ex.Message);
            }

            // Grants full control to the Everyone SID, so processes running under other accounts
            // can open the mutex by name.
            MutexAccessRule rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);

            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(rule);

            try
            {
                // Create a Mutex object that represents the system mutex named
                // according to the previously created MutexSecurity object
                m = new Mutex(false, mutexName,
                    out createdNew, mSec);

                if (createdNew)
                {
                    console.WriteLine("First command thread! ");
                }
                else
                {
                    console.WriteLine("Second command thread!");
                }
            }
            catch (Exception ex)
            {
                console.WriteLine("Mutex error: " + ex.GetType() + ". " + ex.Message);
            }

            // Returns null when both opening and creating failed, so callers must check for null
            // before waiting.
            return m;
        }

        /// <summary>
        /// Checks that the requested ip is a configured server and prepares target state before a
        /// command runs. An unknown ip, or a disconnected Linux client, sends an errorCode=2 reply
        /// through send_ccp_response and returns false. An exception returns false without sending
        /// any reply.
        /// </summary>
        public static bool process_ip_param(Hashtable resp_map)
        {
            console.WriteLine("process_ip_param: " + resp_map["ip"]);

            try
            {
                string command = resp_map["command"].ToString();
                // Only the trimmed value is used for the lookup; the map's ip field itself is left
                // untouched.
                string ip = resp_map["ip"].ToString().Trim();
                if (!servers.Contains(ip))
                {
                    console.WriteLine("Error. Unknown server |" + ip + "|");
                    foreach (string k in servers.Keys)
                    {
                        console.WriteLine("|" + k + "|");
                    }
                    SSL_Tools.send_ccp_response("&command=" + resp_map["command"] + "&errorCode=2&errorMessage=server%20not%20in%20the%20list%20" + ip);

                    return false;
                }
                else
                {
                    if (Remote_Server_Tools.local_ip_addresses.Contains(ip))
                    {
                        console.WriteLine(ip + " is local IP");
                        // A local target uses the local Tomcat folder as both its catalina path
                        // and the current catalina_base.
                        Remote_Server_Tools.catalina_pathes[ip] = Remote_Server_Tools.tomcat_path;
                        Remote_Server_Tools.catalina_base = Remote_Server_Tools.tomcat_path;
                        // For commands 3 and 5 with no cached listing for this ip, the fill
                        // routine for the server type runs before the command.
                        if (!servers_domains_map.Contains(ip) && ("3".Equals(command) || "5".Equals(command)))
                        {
                            Dictionary<string, List<string>> domain_details = new Dictionary<string, List<string>>();
                            fill_local_domains(ref domain_details);
                        }

                    }
                    else if (Remote_Server_Tools.remote_type == Remote_Type.Lin)
                    {
                        if (Remote_Server_Tools.SSHclient == null || !Remote_Server_Tools.SSHclient.IsConnected)
                        {
                            console.WriteLine(resp_map["ip"] + " lin server not available");
                            SSL_Tools.send_ccp_response("&command=" + resp_map["command"] + "&errorCode=2");
                            return false;
                        }
                        
                        console.WriteLine(resp_map["ip"] + " lin server available");

                        if (!servers_domains_map.Contains(ip) && ("3".Equals(command) || "5".Equals(command)))
                        {
                            Dictionary<string, List<string>> domain_details = new Dictionary<string, List<string>>();
                            Remote_Server_Tools.fillList(ref domain_details);
                        }
                    }
                    else if (Remote_Type.Win == Remote_Server_Tools.remote_type)
                    {
                        console.WriteLine(resp_map["ip"] + " remote win server");
                       if (!servers_domains_map.Contains(ip)) 
                        {
                            if (("3".Equals(command) || "5".Equals(command)))
                            {
                                Dictionary<string, List<string>> domain_details = new Dictionary<string, List<string>>();
                                fill_remote_iis_domains(ip, ref domain_details);
                            }
                        } 
                    }
                    // Switches user_home to this ip's home when one is known; otherwise the
                    // previous target's value remains.
                    if (Remote_Server_Tools.user_homes.Contains(ip))
                        Remote_Server_Tools.user_home = Remote_Server_Tools.user_homes[ip].ToString();
                }
            }
            catch (Exception ex)
            {
                console.WriteLine("Error process_ip_param: " + ex.Message);
                return false;
            }
            return true;
        }
    }
}
