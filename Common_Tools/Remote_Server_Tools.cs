/*
 * Holds process-wide static state for finding and installing SSL certificates on the local
 * machine, on remote Windows hosts and on remote Unix hosts reached over SSH. Most members pick
 * their host from command_params: the calling thread's entry holds an "ip" value, which
 * remote_type, isLocalIp, user_home, SSHclient and get_thread_ip read, falling back to
 * local_ip_addresses[0]. Unix work runs through RunShellCommand on that thread's SshClient.
 * fillList parses Apache, nginx and Tomcat configs into 8-element lists (root, certificate, key,
 * chain, address, alias, config path, server kind). The install methods then build key stores and
 * move files using the caller-set CertTempFile and KeyFile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using Renci.SshNet;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Threading;
using System.IO.Compression;

namespace Common_Tools
{
    /// <summary>
    /// Every member is static, so all threads share this state; per-host separation comes only from
    /// dictionaries keyed by IP or by thread id.
    /// </summary>
    public class Remote_Server_Tools
    {
        #region vars and props

        /// <summary>
        /// One shared SFTP client that is not keyed by host; create_bundle and unpack_zip_file
        /// write through it, so it must be assigned to the right host before they run.
        /// </summary>
        public static SftpClient Sftpclient = null;
        /// <summary>
        /// Per-thread parameter tables keyed by Thread.ManagedThreadId; the "ip" entry decides
        /// which host the thread's SSH, home-directory and remote-type lookups use.
        /// </summary>
        public static Dictionary<int, Hashtable> command_params = new Dictionary<int, Hashtable>();
        /// <summary>
        /// SSH clients keyed by host IP. The SSHclient setter stores into this map, and the getter
        /// reconnects from it.
        /// </summary>
        public static Dictionary<String, SshClient> SSHclients = new Dictionary<String, SshClient>();
        public static Remote_Type remote_type
        {
            // Seeds remote_types with the first local address as Remote_Type.None the first time
            // it is read, so the fallback lookups below always find that key. An empty
            // local_ip_addresses makes this throw ArgumentOutOfRangeException.
            get
            {
                if (remote_types.Count == 0)
                {
                    remote_types.Add(local_ip_addresses[0], Remote_Type.None);
                }

                if (!command_params.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                        return remote_types[local_ip_addresses[0]];
                if (!command_params[Thread.CurrentThread.ManagedThreadId].ContainsKey("ip"))
                    return remote_types[local_ip_addresses[0]];
                
                // A thread IP that has no remote_types entry throws KeyNotFoundException here;
                // callers must register each host's type before running work for it.
                string ip = command_params[Thread.CurrentThread.ManagedThreadId]["ip"].ToString();
                return remote_types[ip];
            }

            set
            {
                // Without a thread "ip" entry, the value is written for the first local address;
                // the getter falls back to that same key, so the two stay symmetric.
                if (!command_params.ContainsKey(Thread.CurrentThread.ManagedThreadId) || !command_params[Thread.CurrentThread.ManagedThreadId].ContainsKey("ip"))
                {
                    remote_types[local_ip_addresses[0]] = value;
                    return;
                }

                // Uses "as string", so a non-string ip value becomes a null key and the dictionary
                // indexer throws ArgumentNullException.
                string ip = command_params[Thread.CurrentThread.ManagedThreadId]["ip"] as string;
                remote_types[ip] = value;
                
            }
        }
        public static bool isLocalIp
        {
            get
            {
                // A thread with no parameters, or with no "ip" entry, counts as local; only an
                // explicit IP missing from local_ip_addresses makes this false.
                if (!command_params.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    console.WriteLine("IsLocalIP SSHclient thread " + Thread.CurrentThread.ManagedThreadId + " params not found");
                    return true;
                }
                if (!command_params[Thread.CurrentThread.ManagedThreadId].ContainsKey("ip"))
                {
                    console.WriteLine("IsLocalIP SSHclient thread command_params " + Thread.CurrentThread.ManagedThreadId + " params doesn't contains ip param");
                    return true;
                }
                string ip = command_params[Thread.CurrentThread.ManagedThreadId]["ip"].ToString();
                bool retval = local_ip_addresses.Contains(ip);
                console.WriteLine("IsLocalIP " + ip + " " + retval);
                return retval;
            }
        }

        public static ConnectionInfo ConnNfo;
        /// <summary>
        /// Private SSH key bytes; ssh_generate_id assigns them. check_server_available only reports
        /// "please set SSH keys" when this is null and does not stop.
        /// </summary>
        public static byte[] key_data = null;
        /// <summary>
        /// UI list of servers; check_server_available finds the row whose Text equals the host and
        /// sets its icon and status text.
        /// </summary>
        public static ListView lv_servers = null;
        /// <summary>
        /// Connect timeout applied to the short-lived password clients in ssh_copy_id and
        /// ssh_generate_id.
        /// </summary>
        public static TimeSpan connection_timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Overwritten step by step inside fillList as it moves from one config directory to the
        /// next; it only tracks the directory currently being scanned.
        /// </summary>
        private static string workingdirectory = "/etc/apache2/sites-available";
        private static string User_home = "~";
        /// <summary>
        /// Derived by the user_home setter as the home path plus a fixed work subfolder.
        /// </summary>
        public static string linux_user_temp_dir = "";
        /// <summary>
        /// Base directory of the first Tomcat found; make_config_file_path resolves relative and
        /// ${catalina.base} paths against it.
        /// </summary>
        public static string catalina_base = "";
        /// <summary>
        /// Tomcat base directory per host IP, read back by fill_tomcat_domains before it parses
        /// server.xml.
        /// </summary>
        public static System.Collections.Generic.Dictionary<String, String> catalina_pathes = new System.Collections.Generic.Dictionary<String, String>();
        /// <summary>
        /// RSA modulus size in bits passed to "openssl req -newkey rsa:N" in
        /// generate_csr_on_remote_server.
        /// </summary>
        public static int key_length = 2048;
        /// <summary>
        /// Per-host alternative config roots: element 0 is an Apache root, where "~" is expanded to
        /// user_home, and element 1 is an nginx root. A null element skips that scan in fillList.
        /// </summary>
        public static Dictionary<string, string[]> server_alt_path = new Dictionary<string, string[]>();
        /// <summary>
        /// Home directory per host IP; check_server_available fills it for Unix hosts, and the
        /// user_home getter fills it lazily for Windows hosts.
        /// </summary>
        public static Hashtable user_homes = new Hashtable();
        public static List<string> local_ip_addresses = new List<string>();
        /// <summary>
        /// Extra data per domain_details key; Tomcat entries hold ["tomcat", copy of the connector
        /// attributes]. get_server_install_type and install_jks read it back.
        /// </summary>
        public static Dictionary<String, List<Object>> domain_extra_info = new Dictionary<String, List<Object>>();
        /// <summary>
        /// OS description per host, URI-escaped; check_server_available keeps an older value when a
        /// later probe returns an empty string.
        /// </summary>
        public static Hashtable computer_info = new Hashtable();
        /// <summary>
        /// Remote path of the uploaded certificate; unpack_zip_file writes it, and create_jks,
        /// check_md5 and place_certificate read it.
        /// </summary>
        public static string CertTempFile = "";
        /// <summary>
        /// Remote path of the private key that create_jks and check_md5 pair with CertTempFile.
        /// </summary>
        public static string KeyFile = "";
        /// <summary>
        /// Local keytool.exe path found by find_java; install_jks and the one-argument
        /// execute_shell_command run it.
        /// </summary>
        public static string keytool_path = "";
        /// <summary>
        /// Local Tomcat home found by find_tomcat; Tomcat entries in domain_details store
        /// tomcat_path + "\conf\server.xml" as their config path.
        /// </summary>
        public static string tomcat_path = "";
        public static string remoteMachineName = "";
        /// <summary>
        /// Connection kind per host IP: None for the local machine, Win for remote Windows, Unix
        /// for SSH hosts. check_server_available and remote_type branch on it.
        /// </summary>
        public static System.Collections.Generic.Dictionary<String, Remote_Type> remote_types = new System.Collections.Generic.Dictionary<String, Remote_Type>();
        
        /// <summary>
        /// Top-level nginx ssl_certificate of the file being parsed, outside any server block;
        /// parseServerEntry uses it when an ssl listen has no certificate of its own.
        /// </summary>
        private static string common_ssl_certificate;
        private static string common_ssl_certificate_key = "";
        /// <summary>
        /// Serialises the final bookkeeping in check_server_available so that concurrent host
        /// checks update computer_info and the list view one at a time.
        /// </summary>
        private static Object check_server_available_lock = new object();
        public static List<int> to_process = new List<int>();
        public static Object list_lock = new object();
        public static int cur_command_num = 100;

        private static Myconsole console_form = null;
        public static Myconsole console
        {
            get
            {
                return console_form;
            }
            set
            {
                // Setting the console also hands the same instance to Commands and IIS_Tools, so
                // every class logs to one window.
                console_form = value;
                Commands.console = IIS_Tools.console = value;
            }
        }

        #endregion


        #region user_home

        public static string user_home
        {
            get
            {
                try
                {
                    // Resolves the thread's host first, so two threads serving different hosts get
                    // different homes from the shared user_homes table.
                    string ip = get_thread_ip();
                    // Windows homes are fetched once through IIS_Tools.remote_get_desktop_path and
                    // cached; Unix homes must already be cached by check_server_available,
                    // otherwise the Hashtable yields null and this returns null.
                    if (!user_homes.Contains(ip) && remote_type == Remote_Type.Win)
                    {
                        user_homes[ip] = IIS_Tools.remote_get_desktop_path(ip);
                    }
                    return user_homes[ip] as string;
                }
                catch (Exception ex)
                {
                    // Any failure, such as an unknown host in remote_types, is logged and turned
                    // into an empty string rather than thrown.
                    console.WriteLine("get user_home error: " + ex.Message);
                    return "";
                }

            }
            set
            {
                try
                {
                    // Stores under the thread's host; linux_user_temp_dir is global, though, so
                    // the last setter call wins for all hosts.
                    user_homes[get_thread_ip()] = value;
                    linux_user_temp_dir = value + "/Pelrevo_AI/";
                }
                catch (Exception ex)
                {
                    console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!! set user_home error: " + ex.Message);
                }

            }
        }
        #endregion

        public static string tomcat_config_path = "";
        private static int tomcat_sites_counter = 1;


        private static string get_thread_ip()
        {
            // Starts from the first local address, so a thread without parameters works on the
            // local machine. If local_ip_addresses is empty, the indexer throws, the catch logs
            // it, and "" is returned.
            string ip = "";
            try
            {
                ip = local_ip_addresses[0];
                if (!command_params.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    console.WriteLine("Get thread params " + Thread.CurrentThread.ManagedThreadId + " failed.");
                    return ip;
                }
                if (!command_params[Thread.CurrentThread.ManagedThreadId].ContainsKey("ip"))
                {
                    console.WriteLine("Thread " + Thread.CurrentThread.ManagedThreadId + " command_params doesn't contain ip param");
                    return ip;
                }

                ip = command_params[Thread.CurrentThread.ManagedThreadId]["ip"].ToString();
            }
            catch (Exception ex)
            {
                console.WriteLine("get_thread_ip error: " + ex.Message);
            }
            return ip;
        }

        public static SshClient SSHclient
        {
            get
            {
                try
                {
                    // Looks up the cached client for the thread's host and reconnects it when the
                    // connection has dropped. The outcome is recorded as 1 or 0 in
                    // Commands.servers_available[host].
                    string host = get_thread_ip();
                    if (SSHclients.ContainsKey(host))
                    {
                        if (!SSHclients[host].IsConnected)
                        {
                            SSHclients[host].Connect();
                        }

                        if (SSHclients[host].IsConnected)
                        {
                            Commands.servers_available[host] = 1;
                            return SSHclients[host];
                        }
                        else
                        {
                            console.WriteLine("SSHclient " + host + " lost connection!!!!");
                            Commands.servers_available[host] = 0;
                            return null;
                        }
                    }
                    else
                    {
                        // An unknown host yields null rather than an exception; callers such as
                        // RunShellCommand then fail with a NullReferenceException when they
                        // dereference it.
                        console.WriteLine("Get SSHclient " + host + " doesn't exists!!!!");
                        return null;
                    }

                }
                catch (Exception ex)
                {
                    console.WriteLine("get SSH Client " + ex.Message);
                    return null;
                }
            }

            set
            {
                try
                {
                    // These checks only log; execution continues, so missing parameters throw
                    // KeyNotFoundException below, which the catch logs, and the client is not
                    // stored.
                    if (!command_params.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                    {
                        console.WriteLine("Get SSHclient thread " + Thread.CurrentThread.ManagedThreadId + " params not found");
                    }
                    if (!command_params[Thread.CurrentThread.ManagedThreadId].ContainsKey("ip"))
                    {
                        console.WriteLine("Get SSHclient thread command_params " + Thread.CurrentThread.ManagedThreadId + " params doesn't contains ip param");
                    }
                    string ip = command_params[Thread.CurrentThread.ManagedThreadId]["ip"].ToString();
                    console.WriteLine("Set SSHclient " + ip);
                    // Replaces any earlier client for the same IP and does not dispose the old
                    // one.
                    if (SSHclients.ContainsKey(ip))
                    {
                        SSHclients[ip] = value;
                    }
                    else
                    {
                        SSHclients.Add(ip, value);
                    }
                }
                catch (Exception ex)
                {
                    console.WriteLine("set SSH " + ex.Message);
                }

            }
        }


        /// <summary>
        /// Runs one command on the thread's SSH client and returns the SshCommand so that callers
        /// can read Result, Error and ExitStatus. Failures are logged together with the command
        /// text and then rethrown.
        /// </summary>
        public static SshCommand RunShellCommand(string command)
        {
            SshCommand cmd = null;
            try
            {
                cmd = SSHclient.RunCommand(command);
            }
            catch (Exception ex)
            {
                console.WriteLine("RunShellCommand error: " + ex.Message + "\r\n" + command);
                throw;
            }
            
            return cmd;
        }

        /// <summary>
        /// Logs the command and its stdout, plus the exit code and stderr when the code is
        /// non-zero, then returns the exit code. The SshCommand is disposed here.
        /// </summary>
        public static int ExecuteShellCommand(string command)
        {
            console.WriteLine(command);
            using (var cmd = RunShellCommand(command))
            {
                console.WriteLine("Result: " + cmd.Result);
                if (cmd.ExitStatus != 0)
                {
                    console.WriteLine("Command>" + cmd.CommandText);
                    console.WriteLine("Return Value = " + cmd.ExitStatus);
                    console.WriteLine("Error: " + cmd.Error);
                }
                return cmd.ExitStatus;
            }
        }

        public static string ExecuteShellCommand(string command, ref int status)
        {
            console.WriteLine(command);
            using (var cmd = RunShellCommand(command))
            {
                console.WriteLine("Result: " + cmd.Result);
                if (cmd.ExitStatus != 0)
                {
                    console.WriteLine("Command>" + cmd.CommandText);
                    console.WriteLine("Return Value = " + cmd.ExitStatus);
                    console.WriteLine("Error: " + cmd.Error);
                }
                status = cmd.ExitStatus;
                // Returns stderr only when the command failed and printed nothing to stdout;
                // otherwise it returns stdout. For example, "test -e x; echo $?;" exits 0 and
                // returns "1\n".
                return ((cmd.ExitStatus != 0) && "".Equals(cmd.Result)) ? cmd.Error : cmd.Result;
            }
        }

        /// <summary>
        /// Wraps a value in single quotes for a POSIX shell and turns each embedded quote into '\''
        /// (close, escaped quote, reopen). For example, it's becomes 'it'\''s', and null becomes
        /// ''.
        /// </summary>
        public static string quote_shell_argument(string value)
        {
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        #region code
        /// <summary>
        /// Lists the entries in a remote directory as full paths, or an empty array when find exits
        /// non-zero. The path is passed unquoted, so the remote shell expands globs.
        /// </summary>
        private static string[] list_directory(string path)
        {
            string real_path = path;

            console.WriteLine("Listing directory: " + path);
            // find prints the starting point as well, so one result is path plus its own last
            // component; every consumer in this class tests existence before reading a file.
            string command = "find " + path + " -maxdepth 1 -printf '%f\n'";
            SshCommand cmd = RunShellCommand(command);
            if (cmd.ExitStatus != 0)
            {
                return (new string[0]);
            }

            string[] files_arr = cmd.Result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (files_arr.Length != 0)
            {
                if (!check_is_dir(path))
                    real_path = get_dir_from_path(path);
            }
            for (int i = files_arr.Length - 1; i >= 0; i--)
            {

                files_arr[i] = real_path + "/" + files_arr[i];

            }
            Array.ForEach(files_arr, delegate(string element)
            {
                console.WriteLine("\tFile: " + element);
            });

            return files_arr;
        }

        /// <summary>
        /// Collects the files named by Include or IncludeOptional directives in an Apache config,
        /// resolved under base_dir with find. A missing config yields an empty list.
        /// </summary>
        public static List<string> get_includes(string config_path, string base_dir)
        {
            List<string> res = new List<string>();
            if (!check_remote_file_exists(config_path))
            {
                return res;
            }
            string command = "cat " + config_path;
            string out_text = RunShellCommand(command).Result;
            string[] lines_arr = out_text.Split(new char[] { '\n' });

            string new_stuff = "";
            foreach (string line_text in lines_arr)
            {
                if (line_text.Trim().StartsWith("#"))
                    continue;
                // Only uncommented lines containing "clude" are kept, and each is re-terminated
                // with "\n". The regex needs whitespace after the path, which the newline supplies
                // even on the last line.
                if (line_text.Contains("clude"))
                    new_stuff += line_text + "\n";
            }
            out_text = new_stuff;
            Regex reg_exp = new Regex("Include(Optional)?\\s*(?<path>[\\w-\\*\\./]*)\\s", RegexOptions.IgnoreCase);
            MatchCollection matches = reg_exp.Matches(out_text);
            if (matches.Count == 0)
            {
                return res;
            }

            foreach (Match m in matches)
            {

                command = "find " + base_dir + "/" + m.Groups["path"].Value;
                out_text = RunShellCommand(command).Result;

                lines_arr = out_text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                res.AddRange(lines_arr);
            }
            return res;

        }

        //добавляет в список пути сайтов
        public static bool fillList(ref Dictionary<String, List<String>> domain_details)
        {
            // SSHclient is dereferenced outside the try, so a missing or disconnected client
            // throws out of fillList instead of being logged.
            console.WriteLine("Fill " + SSHclient.ConnectionInfo.Host);
            try
            {
                // Scan order: Debian-style Apache, RHEL-style httpd, per-host alternative Apache
                // root, per-host alternative nginx root, standard nginx, then Tomcat. Every step
                // adds to the same domain_details map.
                workingdirectory = "/etc/apache2/sites-available";
                if (check_remote_file_exists("/etc/apache2"))
                {
                    console.WriteLine("Apache2 " + workingdirectory);
                    List<string> config_files = new List<string>();
                    config_files.Add("/etc/apache2/apache2.conf");
                    config_files.AddRange(list_directory(workingdirectory));
                    // Distinct keeps a file listed twice from being parsed twice; a second parse
                    // would try to add the same keys again and throw in get_vhosts.
                    foreach (string config_path in config_files.Distinct().ToList())
                    {
                        get_vhosts(config_path, ref domain_details);
                    }
                }

                if (check_remote_file_exists("/etc/httpd/"))
                {
                    workingdirectory = "/etc/httpd/conf.d";
                    console.WriteLine("HTTPD " + workingdirectory);
                    List<string> config_files = new List<string>();
                    config_files.AddRange(list_directory(workingdirectory));
                    config_files.Add("/etc/httpd/conf/httpd.conf");
                    config_files.Add("/etc/httpd/conf/ssl.conf");
                    foreach (string config_path in config_files.Distinct().ToList())
                    {
                        get_vhosts(config_path, ref domain_details);
                    }
                }
                // Element 0 of server_alt_path is an Apache root; "~" is replaced with the
                // thread's home because the path is later used unquoted in shell commands.
                if (server_alt_path.Keys.Contains(SSHclient.ConnectionInfo.Host) && server_alt_path[SSHclient.ConnectionInfo.Host][0] != null)
                {
                    workingdirectory = server_alt_path[SSHclient.ConnectionInfo.Host][0].Replace("~", user_home);
                    console.WriteLine("ALT Apapche " + workingdirectory);
                    if (check_remote_file_exists(workingdirectory))
                    {
                        List<string> config_files = new List<string>
							                        {
							                            workingdirectory + "/apache2.conf",
							                            workingdirectory + "/conf/httpd.conf",
							                            workingdirectory + "/conf/ssl.conf"
							                        };
                        // The standard Apache and httpd directories are scanned again alongside
                        // the alternative root, so keys already added earlier make get_vhosts log
                        // and skip those blocks.
                        config_files.AddRange(list_directory("/etc/apache2/sites-available"));
                        config_files.AddRange(list_directory("/etc/httpd/conf.d"));
                        foreach (string config_path in config_files.Distinct().ToList())
                        {
                            get_vhosts(config_path, ref domain_details);
                        }
                    }
                }

                if (server_alt_path.Keys.Contains(SSHclient.ConnectionInfo.Host) && server_alt_path[SSHclient.ConnectionInfo.Host][1] != null)
                {
                    workingdirectory = server_alt_path[SSHclient.ConnectionInfo.Host][1];
                    if (check_remote_file_exists(workingdirectory))
                    {
                        parse_nginx_config(workingdirectory + "/nginx.conf", ref domain_details);
                        parse_nginx_config(workingdirectory + "/ssl.conf", ref domain_details);
                        workingdirectory = server_alt_path[SSHclient.ConnectionInfo.Host][1] + "/conf.d";
                        
                        // Only *.conf files are taken from conf.d, matching nginx's usual include
                        // pattern, while every file in sites-available is parsed.
                        foreach (string config_path in list_directory(workingdirectory))
                        {
                            if(config_path.EndsWith(".conf"))
                                parse_nginx_config(config_path, ref domain_details);
                        }

                        workingdirectory = server_alt_path[SSHclient.ConnectionInfo.Host][1] + "/sites-available";
                        foreach (string config_path in list_directory(workingdirectory))
                        {
                            parse_nginx_config(config_path, ref domain_details);
                        }
                    }
                }

                if (check_remote_file_exists("/etc/nginx"))
                {
                    workingdirectory = "/etc/nginx/conf.d";
                    parse_nginx_config("/etc/nginx/nginx.conf", ref domain_details);
                    parse_nginx_config("/etc/nginx/ssl.conf", ref domain_details);

                    console.WriteLine("Listing directory: " + workingdirectory);
                    foreach (string config_path in list_directory(workingdirectory))
                    {
                        if(config_path.EndsWith(".conf"))
                            parse_nginx_config(config_path, ref domain_details);
                    }

                    workingdirectory = "/etc/nginx/sites-available";
                    console.WriteLine("Listing directory: " + workingdirectory);
                    foreach (string config_path in list_directory(workingdirectory))
                    {
                        parse_nginx_config(config_path, ref domain_details);
                    }
                }
                console.WriteLine("\n\nCount: " + domain_details.Keys.Count);
                foreach (string s in domain_details.Keys)
                    console.WriteLine(s);
                #region TOMCAT 
                console.WriteLine("-------------TOMCAT---------------");
                string[] search_dirs = new[] { "/opt", "~", "/var/lib", "/usr/share" };
                List<string> tomcat_config_paths = new List<string>();
                string result = "";
                if (!"".Equals(catalina_base))
                {
                    console.WriteLine("$CATALINA_HOME = " + catalina_base);
                    tomcat_config_paths.Add(catalina_base + "/conf/server.xml");
                }
                // The list is cleared straight after the CATALINA_HOME entry is added, so only
                // find results below are parsed; the logged value is informational.
                tomcat_config_paths.Clear();
                foreach (string search_dir in search_dirs)
                {
                    console.WriteLine("find " + search_dir + " -path '*/tomcat*/conf/server.xml'");
                    var cmd = RunShellCommand("find " + search_dir + " -path '*/tomcat*/conf/server.xml'");
                    console.WriteLine(result = cmd.Result.Trim());
                    if (!"".Equals(result))
                    {
                        // find output may hold several paths, one per line; each is parsed in
                        // turn.
                        tomcat_config_paths.AddRange(result.Split(new char[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }

                foreach (string tomcat_config_path in tomcat_config_paths)
                {
                    // catalina_base is static and only filled while it is empty, so the first
                    // server.xml found on the first host scanned stays the base; catalina_pathes
                    // records it per host.
                    if ("".Equals(catalina_base))
                    {
                        catalina_base = tomcat_config_path.Replace("/conf/server.xml", "");
                        catalina_pathes[SSHclient.ConnectionInfo.Host] = catalina_base;
                        console.WriteLine("Local catalina = " + catalina_base);
                    }
                    console.WriteLine("Tomcat config " + tomcat_config_path);
                    var cmd = RunShellCommand("cat " + tomcat_config_path);
                    string server_xml = cmd.Result;
                    if (!"".Equals(server_xml))
                    {
                        // An empty server.xml, for example one the user cannot read, is skipped
                        // instead of being handed to the XML parser.
                        fill_tomcat_domains(server_xml, ref domain_details);
                    }
                }


                #endregion
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
            console.WriteLine("End parsing config files\n\n");
            // Always reports success; a failure part-way through is logged and ends the scan with
            // whatever domains were found so far.
            return true;
        }

        /// <summary>
        /// Predicate for Array.FindAll: false for blank lines and for lines whose first non-space
        /// character is '#'.
        /// </summary>
        public static bool IsNotComment(string s)
        {
            s = s.Trim();
            return (!"".Equals(s) && s[0] != '#');
        }

        
        /// <summary>
        /// Reads one Apache config over SSH, strips comments, cuts out each &lt;VirtualHost&gt;
        /// block, and adds one domain_details entry per block, keyed "ServerName  address".
        /// </summary>
        private static void get_vhosts(string path, ref Dictionary<String, List<String>> domain_details)
        {
            #region read file
            console.WriteLine("Parsing config file " + path);
            char[] newline_symbols = new[] { '\n', '\r' };
            string host_name = "";
            int comment_position = -1;
            try
            {
                if (!check_remote_file_exists(path))
                {
                    console.WriteLine("File not found: " + path);
                    return;
                }
                string out_text = RunShellCommand("cat " + path).Result;
                String[] lines_arr = out_text.Split(new char[] { '\n' });

                String new_stuff = "";
                // Whole-line comments are dropped, and on other lines everything from the first
                // '#' on is removed; a '#' inside a quoted value is cut as well.
                foreach (String line_text in lines_arr)
                {
                    if (line_text.Trim().StartsWith("#"))
                        continue;
                    comment_position = line_text.IndexOf('#');
                    new_stuff += (comment_position == -1 ? line_text : line_text.Substring(0, comment_position)) + "\n";
                }
                out_text = new_stuff;
                // The lazy quantifier stops each match at the nearest closing </VirtualHost>, so
                // consecutive blocks become separate matches rather than one large one.
                Regex reg_exp = new Regex(@"<VirtualHost [\w\s-\W\S]*?[\s*[^#]]*</VirtualHost>", RegexOptions.IgnoreCase);
                MatchCollection matches = reg_exp.Matches(out_text);
                if (matches.Count == 0)
                {
                    return;
                }
                #endregion
                foreach (Match m in matches)
                {
                    Match conf_block = Regex.Match(m.Value, @"ServerName\s+([a-z0-9\.\*-]+)", RegexOptions.IgnoreCase);
                    try
                    {
                        if (conf_block.Groups.Count < 2)
                            continue;


                        host_name = conf_block.Groups[1].Value;
                        // Captures the address token of the opening tag, for example "*:443",
                        // which forms the second half of the key and fills index 4.
                        conf_block = Regex.Match(m.Value, @"<VirtualHost\s+([a-z0-9_\.\*:-]+)>", RegexOptions.IgnoreCase);
                        // Dictionary.Add throws ArgumentException when the same name and address
                        // were already added from another file; the catch below logs it and moves
                        // on to the next block.
                        domain_details.Add(host_name + "  " + conf_block.Groups[1].Value, new List<string>());
                        var file_list = domain_details[host_name + "  " + conf_block.Groups[1].Value];
                        // Pads the list to six blanks so that fixed indices can be written: 0
                        // document root, 1 certificate, 2 key, 3 chain, 4 address, 5 alias. The
                        // config path and "Apache" are appended as 6 and 7.
                        file_list.AddRange(new[] { "", "", "", "", "", "" });
                        file_list[4] = conf_block.Groups[1].Value;
                        file_list.Add(path);
                        file_list.Add("Apache");
                        // Each remaining line of the block is tested against every directive
                        // pattern. Quotes are trimmed from the capture, along with a trailing '/'
                        // so that directory paths compare consistently.
                        foreach (string conf_line in Array.FindAll<string>(m.Value.Split(newline_symbols, StringSplitOptions.RemoveEmptyEntries), IsNotComment))
                        {
                            conf_block = Regex.Match(conf_line, "DocumentRoot\\s+([/_\"a-z0-9\\.-]+)", RegexOptions.IgnoreCase);
                            if (conf_block.Groups.Count == 2)
                                file_list[0] = conf_block.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });

                            conf_block = Regex.Match(conf_line, @"SSLCertificateFile\s+([/_""a-z0-9\.-]+)", RegexOptions.IgnoreCase);
                            if (conf_block.Groups.Count == 2)
                                file_list[1] = conf_block.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });

                            conf_block = Regex.Match(conf_line, @"SSLCertificateKeyFile\s+([/_""a-z0-9\.-]+)", RegexOptions.IgnoreCase);
                            if (conf_block.Groups.Count == 2)
                                file_list[2] = conf_block.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });

                            conf_block = Regex.Match(conf_line, @"SSLCertificateChainFile\s+([/_""a-z0-9\.-]+)", RegexOptions.IgnoreCase);
                            if (conf_block.Groups.Count == 2)
                                file_list[3] = conf_block.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });
                            
                            // ServerAlias captures only its first name, because the character
                            // class excludes spaces.
                            conf_block = Regex.Match(conf_line, @"ServerAlias\s+([/_""a-z0-9\.-]+)", RegexOptions.IgnoreCase);
                            if (conf_block.Groups.Count == 2)
                                file_list[5] = conf_block.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });
                        }

                    }
                    catch (Exception ex)
                    {
                        console.WriteLine("\t!!!!!!!!!!!!" + ex.Message + " " + host_name + " " + conf_block.Groups[1].Value);
                        continue;
                    }
                }

            }
            catch (Exception ex)
            {
                console.WriteLine("\t!!!!!!!!!!!!" + ex.Message);
            }
        }

        /// <summary>
        /// Turns one nginx server block, with lines joined by "\r\n", into one domain_details entry
        /// per listen directive. Blocks without server_name are ignored.
        /// </summary>
        private static void parseServerEntry(string entry, ref Dictionary<string, List<string>> domain_details)
        {
            try
            {
                string[] lines = entry.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                    return;
                string[] input_array= Array.FindAll(lines, s => s.Contains("server_name"));
                if (input_array.Length == 0)
                    return;
                string server_name;
                string optional_server_alias = "";
                server_name = get_nginx_config_value(lines, "server_name");
                // "server_name a.com b.com" becomes name "a.com" and alias "b.com"; any further
                // names are dropped.
                if (server_name.Contains(' '))
                {
                    string[] aliases = server_name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    server_name = aliases[0];
                    if (aliases.Length > 1)
                        optional_server_alias = aliases[1];
                }
                // When the first server_name line held a single name, the value of a second
                // server_name line, if any, becomes the alias.
                if ("".Equals(optional_server_alias) && input_array.Length > 1)
                    optional_server_alias = input_array[1].Replace("server_name", "").Trim().Trim(new char[] { ';' });


                foreach (string els in Array.FindAll(lines, el => el.Contains("listen")))
                {
                    // Lines arrive with ';' already trimmed and spaces collapsed by
                    // get_config_lines, so splitting on ' ' gives ["listen", "443", "ssl"] for
                    // "listen 443 ssl". Token 1 is the address used in the key and at index 4.
                    string[] params_arr = els.TrimEnd(new char[] { ';' }).Split(new char[] { ' ' });
                    // An 8-slot list with "Nginx" as the kind; the config-path slot stays empty
                    // for nginx entries. A duplicate key throws, and the outer catch stops the
                    // remaining listens of this block.
                    domain_details.Add(server_name + "  " + params_arr[1].TrimEnd(new char[] { ';' }), new List<string>() { "", "", "", "", "", "", "", "Nginx" });
                    var l = domain_details.Values.Last();
                    l[0] = get_nginx_config_value(lines, "root");
                    l[4] = params_arr[1].TrimEnd(new char[] { ';' });
                    // Certificate, key and alias are filled only for listens carrying an "ssl"
                    // token (any case); plain listens keep those slots empty.
                    if (Array.FindIndex(params_arr, p => String.Equals(p, "ssl", StringComparison.CurrentCultureIgnoreCase)) != (-1))
                    {
                        l[1] = get_nginx_config_value(lines, "ssl_certificate");
                        // An ssl listen without its own certificate falls back to the top-level
                        // values that parse_nginx_config read from the same file.
                        if (l[1] == "")
                            l[1] = common_ssl_certificate;
                        l[2] = get_nginx_config_value(lines, "ssl_certificate_key");
                        if (l[2] == "")
                            l[2] = common_ssl_certificate_key;
                        if (optional_server_alias != "")
                            l[5] = optional_server_alias;
                    }

                    console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!\r\n" + String.Join("\r\n-", lines) + "\r\n" + String.Join(" - ", l));
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the value of the first line that starts with name (case-insensitive), with name
        /// removed and ';' trimmed, or "" when no line matches. For example, "root /var/www/html"
        /// gives "/var/www/html".
        /// </summary>
        private static string get_nginx_config_value(string[] lines, string name)
        {
            string line = Array.Find(lines, p => p.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            if (line != null)
                return line.Replace(name, "").Trim().Trim(new char[] { ';' });
            return "";
        }
      
        /// <summary>
        /// Reads a remote nginx file and normalises it to one directive per entry. A missing file
        /// yields an empty list, so callers simply find no blocks.
        /// </summary>
        private static List<string> get_config_lines(string path)
        {
            List<string> result = new List<string>();
            string[] lines;
            if (!check_remote_file_exists(path))
            {
                console.WriteLine("\r\nFile not found: " + path);
                return result;
            }
            console.WriteLine("\r\nParsing nginx config file: " + path);
            string out_text = RunShellCommand("cat " + path).Result;
            lines = out_text.Split(new char[] { '\n' });

            foreach (string line in lines)
            {
                string l = line.Trim();
                if (l.StartsWith("#") || l == "")
                    continue;
                // Tabs become spaces, and double spaces are collapsed until none remain, so later
                // code can split on single spaces. For example, "\tlisten   443 ssl;" ends as
                // "listen 443 ssl".
                l = l.Replace("\t", " ");
                while (l.IndexOf("  ") != (-1))
                {
                    l = l.Replace("  ", " ");
                }
                int comment_position = l.IndexOf("#");
                if (comment_position != (-1))
                    l = l.Substring(0, comment_position);
                result.Add(l.TrimEnd(new char[] { ';' }));
            }

            return result;
        }
        /// <summary>
        /// Parses an nginx file into server blocks. It inlines include targets, narrows the text to
        /// the http block when there is one, cuts out every server block, and reads top-level ssl
        /// defaults from what is left.
        /// </summary>
        private static void parse_nginx_config(string path, ref Dictionary<string, List<string>> domain_details)
        {
            List<string> lines = get_config_lines(path);
            List<string> entries = new List<string>();
            // Drops leading lines until the first one that mentions http or server, such as global
            // settings before the http block.
            while (lines.Count > 0 && !lines[0].Contains("http") && !lines[0].Contains("server"))
            {
                lines.RemoveAt(0);
            }
            int i = 0;
            while (i < lines.Count)
            {
                // The include target is listed with list_directory and each file's lines are
                // inserted before the include line. The loop then walks the inserted lines too, so
                // nested includes are expanded.
                if (lines[i].Contains("include "))
                {
                    string included_path = lines[i].Substring(lines[i].IndexOf("include ") + 8).Trim(new char[] { ';' });
                    string[] included_files = list_directory(included_path);
                    foreach (string included_file in included_files)
                    {
                        List<string> included_lines = get_config_lines(included_file);
                        // Rewriting "inc" in the original include line stops "include " from
                        // matching again once the loop reaches it after the inserted lines.
                        lines[i] = lines[i].Replace("inc", "!!!");
                        lines.InsertRange(i, included_lines);
                    }
                }
                ++i;
            }
            string text = "";
            // cycle counts open braces; it starts at 1 because scanning begins just after an
            // opening '{'.
            text = String.Join("\r\n", lines);
            int cycle = 1;
            if (text.Contains("http"))
            {

                int http_start = text.IndexOf("http", 0);
                char[] forbidden_symbols = new char[] { ' ', '\t', '\n' };
                while (http_start != (-1))
                {
                    http_start += 4;
                    // Skips spaces, tabs and newlines after "http"; only a following '{' marks the
                    // block. Words such as "http2" or "https" fail the test, and the search moves
                    // to the next occurrence.
                    while (Array.Exists(forbidden_symbols, el => el == text[http_start]))
                        ++http_start;

                    if (text[http_start] == '{')
                        break;
                    http_start = text.IndexOf("http", http_start);

                    if (http_start == (-1))
                    {
                        console.WriteLine("http block not found");
                        return;
                    }
                }

                for (++http_start; http_start < text.Length; ++http_start)
                {
                    if (text[http_start] == '{')
                        ++cycle;
                    else if (text[http_start] == '}')
                        --cycle;

                    if (cycle == 0)
                    {
                        // Cuts the text just after the '}' that balances the http block. Text
                        // before the block is kept, so top-level lines outside any server block
                        // remain for the ssl defaults.
                        text = text.Substring(0, http_start + 1);
                        break;
                    }
                }
                console.WriteLine("http block: " + text + "\r\n--------------\r\n");
            }
            // The first "server" is searched before server_name lines can be reached, because
            // whole server blocks are removed from text as they are taken.
            int server_position = text.IndexOf("server");
            if (server_position == (-1))
            {
                console.WriteLine("server block not found");
                return;
            }
            do
            {
                int server_block_start = text.IndexOf('{', server_position);
                if (server_block_start == (-1))
                {
                    console.WriteLine("server { not found");
                    return;
                }
                cycle = 1;

                for (++server_block_start; server_block_start < text.Length; ++server_block_start)
                {
                    if (text[server_block_start] == '{')
                        ++cycle;
                    else if (text[server_block_start] == '}')
                        --cycle;

                    if (cycle == 0)
                    {
                        // Takes the text from "server" through its balancing '}' as one entry and
                        // removes it from text, so the next IndexOf finds the following block. For
                        // example, "server {\r\nlisten 443 ssl\r\n}" is one entry.
                        entries.Add(text.Substring(server_position, server_block_start - server_position + 1));
                        text = text.Remove(server_position, server_block_start - server_position + 1);
                        server_position = text.IndexOf("server");
                        break;
                    }
                }
            } while (server_position != (-1));

            string[] input_array = text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // What remains outside the server blocks supplies the shared certificate and key;
            // these static fields are overwritten for each file before its entries are parsed.
            common_ssl_certificate = get_nginx_config_value(input_array, "ssl_certificate");
            common_ssl_certificate_key = get_nginx_config_value(input_array, "ssl_certificate_key");

            foreach (string entry in entries)
            {
                parseServerEntry(entry, ref domain_details);
            }
        }

        #region other methods

        /// <summary>
        /// Decides whether a path can receive files. "host:port"-shaped values count as writable,
        /// locally only the parent directory's existence is tested, and for Unix hosts the stat
        /// permission bits are checked against the SSH user.
        /// </summary>
        public static bool check_dir_writable(string path, bool file_path)
        {
            if (Regex.Match(path, @".*?:\d+").Success)
                return true;
            if (file_path)
                path = get_dir_from_path(path);
            if (isLocalIp)
            {
                // Special name used for the local IIS certificate store instead of a file path.
                if (path.Equals("Default IIS certificate storage"))
                    return true;
                try
                {
                    // FileInfo(path).Directory is the parent of path, so for a directory path
                    // without a trailing slash its parent is what gets checked.
                    DirectoryInfo dir = (new FileInfo(path)).Directory;
                    return (new DirectoryInfo(dir.FullName)).Exists;
                }
                catch
                {
                    if (Regex.Match(path, @".*?:\d+").Success)
                        return true;
                    return false;
                }
            }
            else
            {
                if (remote_type == Remote_Type.Unix)
                {
                    int status = 0;
                    // stat prints mode, owner and group, for example "drwxrwxr-x www www". Mode
                    // index 2 is owner write, 5 is group write and 8 is other write.
                    string rights = Remote_Server_Tools.ExecuteShellCommand("stat -c \"%A %U %G\" " + path, ref status).Trim();
                    if (status != 0)
                        return false;
                    if (rights[0] != 'd')
                        return false;
                    string[] array = rights.Split(' ');
                    if (array[0][0] != 'd')
                        return false;
                    if (array[0][8] == 'w')
                        return true;
                    // Owner write counts only when the stat owner equals the SSH user name.
                    if ((array[1] == Remote_Server_Tools.SSHclient.ConnectionInfo.Username) && (array[0][2] == 'w'))
                        return true;
                    if (array[0][5] != 'w')
                        return false;
                    // With group write set, the user must appear in the output of "groups"; for
                    // "deploy : deploy www" and group "www" the result is true.
                    string[] groups_array = ExecuteShellCommand("groups  " + SSHclient.ConnectionInfo.Username, ref status).Trim().Split(' ');
                    if (Array.Exists(groups_array, element => element == array[2]))
                        return true;
                    return false;
                }
                // Remote Windows hosts are not checked here and are always reported writable.
                return true;
            }
        }

        

        /// <summary>
        /// Probes one host according to its remote_types entry, records a home directory and
        /// optional OS text, and reflects the result in Commands.servers_available and in the list
        /// view. A host missing from remote_types throws before any try block.
        /// </summary>
        public static bool check_server_available(string host, bool osinfo)
        {
            bool b_res = false;
            string error_Message = "";
            string computer_os_info = "";
            // Marked unavailable up front so that a failure anywhere below leaves 0 in the shared
            // availability table.
            Commands.servers_available[host] = 0;
            if (key_data == null)
            {
                error_Message = "please set SSH keys";
            }
            console.WriteLine("Check connection ON " + host);
            if (remote_types[host] == Remote_Type.None)
            {
                console.WriteLine("Check connection LOCAL " + host);
                return true;
            }
            if (remote_types[host] == Remote_Type.Win)
            {
                console.WriteLine("Check connection WINDOWS " + host);
                if (!IIS_Tools.iis_ver_major.Keys.Contains(host))
                    IIS_Tools.get_IIS_ver(host);
                b_res = true;
                try
                {
                    // Opens the remote machine's registry over the network; only the presence of a
                    // fixed helper-service key is tested, and its absence is reported as a
                    // message, not a failure.
                    using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "\\\\" + host))
                    using (RegistryKey regKey = baseKey.OpenSubKey(@"System\CurrentControlSet\Services\Pelrevo S3 Helper"))
                    {
                        if (regKey == null)
                            error_Message = "Remote Windows. Helper service not found.";
                        else
                        {
                            error_Message = "Remote Windows. Service installed.";
                            regKey.Close();
                        }
                    }
                    // OS details are gathered only for a host not yet in computer_info, and only
                    // while both registry reads succeed.
                    if (!computer_info.Contains(host))
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "\\\\" + host))
                        using (RegistryKey regKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        {
                            if (regKey != null)
                            {
                                string os_ver = regKey.GetValue("CurrentVersion", "can't get version") as string;
                                computer_os_info = (regKey.GetValue("ProductName", "can't get product name") as string) + ". ver: " + os_ver;
                                regKey.Close();
                                computer_os_info += Get45PlusFromRegistry();
                                computer_os_info += " IIS ver: " + IIS_Tools.iis_ver_major[host] + "." + IIS_Tools.iis_ver_minor[host];
                                // URI-escaped so that the text can be embedded in query-style
                                // result strings later.
                                computer_os_info = Uri.EscapeDataString(computer_os_info);
                                console.WriteLine(host + " osinfo: " + computer_os_info);
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    console.WriteLine(ex.Message);
                    error_Message += "Error. " + ex.Message;
                    b_res = false;
                }
            }
            else
            {

                try
                {
                    error_Message = "Remote Linux";
                    // A Unix host without a registered SshClient returns false immediately,
                    // skipping the list-view update below.
                    if (!SSHclients.ContainsKey(host))
                    {
                        return false;
                    }
                    string port = SSHclients[host].ConnectionInfo.Port.ToString();
                    console.WriteLine("Checking " + host + " " + port);
                    // Local addresses need no SSH probe and count as available.
                    if (!local_ip_addresses.Contains(host))
                    {
                        SshClient ssh_client = SSHclients[host];
                        if (!ssh_client.IsConnected)
                        {
                            ssh_client.Connect();
                        }
                        if (ssh_client.IsConnected)
                        {
                            // The shell expands ~$USER to the login user's home, which is cached
                            // for later user_home reads on this host.
                            using (var cmd = ssh_client.CreateCommand("eval echo ~$USER"))
                            {
                                cmd.Execute();
                                user_homes[host] = cmd.Result.Trim();
                            }
                            b_res = true;
                            Commands.servers_available[host] = 1;
                            if (osinfo)
                            {
                                using (var cmd = ssh_client.CreateCommand("cat /etc/*-release"))
                                {
                                    cmd.Execute();
                                    computer_os_info = Uri.EscapeDataString(cmd.Result.Trim());
                                }
                            }
                        }
                    }
                    else
                    {
                        b_res = true;
                    }
                }
                catch (Exception ex)
                {
                    console.WriteLine(host + " Check server available exception: " + ex.Message + "host: " + host);
                    error_Message = ex.Message;
                }
            }

            lock (check_server_available_lock)
            {
                try
                {
                    console.WriteLine("lock in trid " + Thread.CurrentThread.ManagedThreadId);
                    // Existing OS text is replaced only by a non-empty probe, so a later check
                    // without osinfo keeps earlier details.
                    if (!computer_info.Contains(host) || !"".Equals(computer_os_info))
                    {
                        computer_info[host] = computer_os_info;
                    }
                    console.WriteLine("Check server available: " + host + " " + user_home);
                    Commands.servers_available[host] = (b_res ? 1 : 0);

                    // Image index 1 marks success and 0 failure. The row's second column and
                    // tooltip show the status message.
                    foreach (ListViewItem item in lv_servers.Items)
                    {
                        console.WriteLine(item.Text);
                        if (item.Text == host)
                        {
                            item.ImageIndex = (b_res ? 1 : 0);
                            item.SubItems[1].Text = error_Message;
                            item.ToolTipText = error_Message;
                            if(!error_Message.Equals("Available"))
                                console.WriteToLog(error_Message);
                            console.WriteLine("Check connection " + host + ". success = " + b_res + ". image = " + item.ImageIndex + ". error = " + error_Message);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    console.WriteLine("Fill lv " + ex.Message);
                }
                console.WriteLine("lock out trid " + Thread.CurrentThread.ManagedThreadId);
            }
            console.WriteLine("Check connection " + host + ". Ready");
            return b_res;
        }

        /// <summary>
        /// Logs in with a password, then makes sure the public key stored in the current user's
        /// registry is present in the remote ~/.ssh/authorized_keys. Returns true when the key is
        /// already there or was written.
        /// </summary>
        public static bool ssh_copy_id(string host, int port, string user, string pass)
        {
            console.WriteLine("SSH copy id");
            var result = false;
            SftpClient sftpClient = null;
            SshClient sshClient = null;
            try
            {
                console.WriteLine("Connecting to host " + host);
                sftpClient = new SftpClient(host, port, user, pass) { ConnectionInfo = { Timeout = connection_timeout } };
                sshClient = new SshClient(host, port, user, pass) { ConnectionInfo = { Timeout = connection_timeout } };
                sshClient.Connect();
                console.WriteLine("ssh connected");
                sftpClient.Connect(); console.WriteLine("sftp connected");
                if (sftpClient.IsConnected)
                {
                    string user_home = sshClient.RunCommand("eval echo ~$USER").Result.Trim();
                    console.WriteLine("User home: " + user_home);
                    string auth_keys_path = user_home + "/.ssh/authorized_keys";
                    console.WriteLine("Path: " + auth_keys_path);
                    string command = "mkdir -p " + user_home + "/.ssh";
                    sshClient.RunCommand(command);
                    byte[] key = null;
                    // CreateSubKey opens the key or creates it when missing; a missing
                    // "ssh-public" value ends the method with false, and the finally block still
                    // disposes both clients.
                    RegistryKey sshkeys = Registry.CurrentUser.CreateSubKey("Software\\Pelrevo\\Agent");
                    if (sshkeys != null)
                    {
                        key = (Byte[])sshkeys.GetValue("ssh-public", null);
                        sshkeys.Close();
                    }
                    if (key == null)
                    {
                        return false;
                    }

                    if (sftpClient.Exists(auth_keys_path))
                    {
                        console.WriteToLog(auth_keys_path + " file exists");
                        byte[] auth_keys = sftpClient.ReadAllBytes(auth_keys_path);
                        // Byte-for-byte search of the whole file, so a key already listed on any
                        // line is recognised and nothing is appended.
                        int offset = SearchBytes(auth_keys, key);
                        if (offset != (-1))
                        {
                            console.WriteToLog("Public key exists.");
                            sftpClient.Disconnect();
                            sshClient.Disconnect();
                            return true;
                        }
                        // The existing file is copied to a timestamped backup before anything is
                        // appended to it.
                        string backup_name = "~/.ssh/authorized_keys" + ".bak_" + DateTime.Now.ToString("_yyyyMMdd-HH-mm-ss_");
                        console.WriteToLog("backup to " + backup_name);
                        sshClient.RunCommand("cp ~/.ssh/authorized_keys " + backup_name);

                        console.WriteToLog("Append key");
                        StreamWriter sw = sftpClient.AppendText(auth_keys_path);
                        if (sw != null)
                        {
                            // The key bytes are decoded as ASCII, one char per byte, so key.Length
                            // chars cover the whole key.
                            sw.Write(System.Text.Encoding.ASCII.GetString(key).ToCharArray(), 0, key.Length);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                    else
                    {
                        console.WriteToLog("Create new file " + auth_keys_path);
                        // A new file is created with the key and given permissions 600, and the
                        // .ssh directory 700.
                        sftpClient.WriteAllBytes(auth_keys_path, key);
                        sftpClient.ChangePermissions(auth_keys_path, 600);
                        sftpClient.ChangePermissions(user_home + "/.ssh", 700);
                    }
                    sftpClient.Disconnect();
                    sshClient.Disconnect();
                    result = true;
                }
                else
                {
                    console.WriteToLog("ssh copy id can't connect to " + host + ":" + port);
                }

            }
            catch (Exception ex)
            {
                console.WriteToLog("ssh copy id error: " + ex.Message);
            }
            finally
            {
                if (sftpClient != null)
                    sftpClient.Dispose();
                if (sshClient != null)
                    sshClient.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Creates a 2048-bit RSA key pair on the remote host with ssh-keygen, copies both files
        /// over SFTP into the current user's registry, and makes the private key the active
        /// key_data.
        /// </summary>
        public static bool ssh_generate_id(string host, int port, string user, string pass)
        {
            console.WriteLine("SSH generate id");
            var result = false;
            // The timestamp suffix gives each run distinct key file names, so ssh-keygen never
            // meets existing files.
            string unique = DateTime.Now.ToString("_yyyyMMdd-HH-mm-ss_");
            SftpClient sftpClient = null;
            SshClient sshClient = null;
            try
            {
                console.WriteLine("Connecting to host " + host);
                sftpClient = new SftpClient(host, port, user, pass) { ConnectionInfo = { Timeout = connection_timeout } };
                sshClient = new SshClient(host, port, user, pass) { ConnectionInfo = { Timeout = connection_timeout } };
                sshClient.Connect();
                console.WriteLine("ssh connected");
                sftpClient.Connect();
                console.WriteLine("sftp connected");
                if (sftpClient.IsConnected && sshClient.IsConnected)
                {
                    console.WriteLine("connected");
                    string tempdir = "~/Pelrevo_AI/tmp";
                    console.WriteLine(sshClient.RunCommand("mkdir -p " + tempdir).Error);
                    console.WriteLine("dir");
                    console.WriteLine(sshClient.RunCommand("ssh-keygen -b 2048 -t rsa -f ~/Pelrevo_AI/tmp/agent_sshkey" + unique + " -q -N \"\"").Error);
                    console.WriteLine("files");
                    string user_home = sshClient.RunCommand("eval echo ~$USER").Result.Trim() + "/Pelrevo_AI/tmp/";
                    RegistryKey sshkeys = Registry.CurrentUser.CreateSubKey("Software\\Pelrevo\\Agent");
                    // Both files are read only if the registry key opened and ssh-keygen produced
                    // both the private and the .pub file; otherwise result stays false.
                    if ((sshkeys != null) && sftpClient.Exists(user_home + "agent_sshkey" + unique) && sftpClient.Exists(user_home + "agent_sshkey" + unique + ".pub"))
                    {
                        console.WriteLine("Writing...");
                        byte[] data = sftpClient.ReadAllBytes(user_home + "agent_sshkey" + unique + ".pub");
                        sshkeys.SetValue("ssh-public", data, RegistryValueKind.Binary);
                        data = sftpClient.ReadAllBytes(user_home + "agent_sshkey" + unique);
                        sshkeys.SetValue("ssh-id", data, RegistryValueKind.Binary);
                        key_data = data;
                        result = true;
                        console.WriteToLog("ssh generate id: success");
                    }
                    if (sshkeys != null)
                        sshkeys.Close();
                    sftpClient.Disconnect();
                    sshClient.Disconnect();
                }
                else
                {
                    console.WriteToLog("ssh generate id: can't connect to host " + host + ":" + port);
                }
            }
            catch (Exception ex)
            {
                console.WriteToLog("ssh generate id: " + ex.Message);
            }
            finally
            {
                if (sftpClient != null)
                    sftpClient.Dispose();
                if (sshClient != null)
                    sshClient.Dispose();
            }
            console.WriteLine(result);
            return result;
        }

        /// <summary>
        /// Generates a key and CSR on the remote host with openssl and returns the CSR text. It
        /// returns "" when the openssl config or the CSR file is missing, and null when reading the
        /// CSR fails or an exception occurs.
        /// </summary>
        public static string generate_csr_on_remote_server(string subject, string order, string domainName, string alt)
        {
            // "*" is not usable in file names, so "*.example.com" becomes "STAR.example.com" for
            // the working folder and file names.
            domainName = domainName.Replace("*", "STAR");
            console.WriteLine("generate_csr_on_remote_server ");
            string res = null;
            try
            {
                string working_dir = user_home + "/Pelrevo_AI/" + domainName + "/key/";
                console.WriteLine(working_dir);
                if (!check_remote_file_exists(working_dir))
                    RunShellCommand("mkdir -p " + working_dir);
                string command;

                // OpenSSL expects emailAddress in -subj, so an /E= component is rewritten.
                string keysubject = subject.Replace("/E=", "/emailAddress=");

                string config_path = "/etc/ssl/openssl.cnf";

                // Files get order plus "_temp" as suffix, for example
                // STAR.example.com.csr123_temp; rename_csr_key_files later drops "_temp".
                command = "openssl" + " req -new -nodes -keyout " + working_dir + domainName + ".key" + order + "_temp" + " -out " + working_dir + domainName + ".csr" + order + "_temp" + " -newkey rsa:" + key_length + " -subj " + quote_shell_argument(keysubject);
                console.WriteLine(command);
                // SANs are passed through an extra config section built on the fly with process
                // substitution <(...). That needs a bash-like remote shell and a base openssl.cnf
                // in one of two standard locations.
                if (alt != "")
                {
                    if (!check_remote_file_exists(config_path))
                    {
                        config_path = "/etc/pki/tls/openssl.cnf";
                    }
                    if (!check_remote_file_exists(config_path))
                    {
                        MessageBox.Show("Can't find ssl config file. Exiting.");
                        return "";
                    }
                    command += " -reqexts PelrevoAI -config <(cat " + config_path + " <(printf '[PelrevoAI]\\nsubjectAltName=%s' " + quote_shell_argument(alt) + "))";
                }
                var status = ExecuteShellCommand(command);
                if (status != 0)
                {
                    console.WriteLine("We have some errors while creating CSR file.\r\n" + command);
                }
                // The exit status alone is not trusted; the CSR file's existence decides success.
                if (!check_remote_file_exists(working_dir + domainName + ".csr" + order + "_temp"))
                {
                    console.WriteLine("We have some errors while creating CSR file.\r\nFile Not found\r\n");
                    return "";
                }
                console.WriteLine("Files was placed to " + working_dir + domainName);
                SshCommand cmd = RunShellCommand("cat " + working_dir + domainName + ".csr" + order + "_temp");
                if (cmd.ExitStatus == 0)
                    res = cmd.Result;
                console.WriteLine(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Same order for source and target, so this only removes the "_temp" suffix.
        /// </summary>
        public static int rename_csr_key_files(string domain, string order)
        {
            return rename_csr_key_files(domain, order, order);
        }

        /// <summary>
        /// Moves the "_temp" key and CSR written by generate_csr_on_remote_server to their final
        /// names. It returns 0 on success, otherwise the first non-zero mv status, or 1 when the
        /// target directory cannot be made.
        /// </summary>
        public static int rename_csr_key_files(string domain, string order, string order_old)
        {
            domain = domain.Replace("*", "STAR");
            string path = user_home + "/Pelrevo_AI/" + domain + "/key/";
            string csr_path = path + domain + ".csr" + order;
            string key_path = path + domain + ".key" + order;

            string csr_path_temp = path + domain + ".csr" + order_old;
            string key_path_temp = path + domain + ".key" + order_old;

            int status = 1;
            // The literal "-999999" together with a MultiDomain_ domain selects a separate layout:
            // the files come from the MultiDomain_-999999 folder and go to a MultiDomain_<order>
            // folder.
            if (order_old.Equals("-999999") && domain.StartsWith("MultiDomain_"))
            {
                path = user_home + "/Pelrevo_AI/MultiDomain_" + order_old + "/key/";
                csr_path = path + "MultiDomain_" + order + ".csr" + order;
                key_path = path + "MultiDomain_" + order + ".key" + order;

                csr_path_temp = path + "MultiDomain_-999999.csr" + order_old;
                key_path_temp = path + "MultiDomain_-999999.key" + order_old;
                console.WriteLine("MultiDomain");
                string path0 = user_home + "/Pelrevo_AI/MultiDomain_" + order + "/key/";
                string csr_path0 = path0 + domain + ".csr" + order;
                string key_path0 = path0 + domain + ".key" + order;
                status = ensure_dir_exists(path0) ? 0 : 1;
                if (status == 0)
                    status = ExecuteShellCommand("mv " + key_path_temp + "_temp " + key_path0);
                if (status == 0)
                    status = ExecuteShellCommand("mv " + csr_path_temp + "_temp " + csr_path0);
                return status;
            }

            // Normal case, for example with order "55":
            // .../STAR.example.com/key/STAR.example.com.csr55_temp becomes ...csr55, and the key
            // is moved only if the CSR move succeeded.
            status = ExecuteShellCommand("mv " + csr_path_temp + "_temp " + csr_path);
            if (status == 0)
                status = ExecuteShellCommand("mv " + key_path_temp + "_temp " + key_path);

            return status;
        }

        /// <summary>
        /// Returns the prefix up to and including the last '/', or the last '\' when there is no
        /// '/'. For example, "/etc/nginx/nginx.conf" gives "/etc/nginx/". A path whose only
        /// separator is at index 0, such as "/etc", comes back unchanged.
        /// </summary>
        public static string get_dir_from_path(string path)
        {
            int i = path.LastIndexOf("/") + 1;
            if (i == 0)
            {
                i = path.LastIndexOf("\\") + 1;
            }


            if (i > 1)
            {
                return path.Substring(0, i);
            }
            return path;
        }

        /// <summary>
        /// Writes a domain-validation text file named after md5 into path, holding sha1 and a fixed
        /// second line. Returns "0" on success and "1" or an errorMessage query string on failure.
        /// </summary>
        public static string create_dcv_file(string path, string md5, string sha1)
        {
            try
            {
                console.WriteLine(path + " ~ " + path.StartsWith("~").ToString());
                if (path.StartsWith("~"))
                {
                    path = path.Replace("~", user_home);
                }

                if (path.EndsWith("/"))
                {
                    path = path.TrimEnd(new[] { '/' });
                }

                if (!ensure_dir_exists(path))
                {
                    // Error strings use '+' for spaces because they are sent on as query-style
                    // parameters.
                    return "256&&errorMessage=Can't+create+dir+" + path;
                }

                if (!check_dir_writable(path, false))
                {
                    return "256&&errorMessage=Permission+denied";
                }
                console.WriteLine(path + " is writable");

                if (!check_remote_file_exists(path))
                {
                    console.WriteLine("Creating dir " + path);
                    if (ExecuteShellCommand("mkdir -p " + path) != 0)
                    {
                        console.WriteLine("Can't create dir " + path);
                        return "1&errorMessage=Can't+create+dir";
                    }
                }

                if (!path.EndsWith("/")) path += "/";

                string DCV_file_name = path + md5 + ".txt";
                // Both echo commands run in one shell call, so the file is created with the first
                // line and the second is appended.
                if (ExecuteShellCommand("echo '" + sha1 + "' > '" + DCV_file_name + "'; " +
                                        "echo 'comodoca.com' >> '" + DCV_file_name + "'") == 0)
                {
                    return "0";
                }
                return "1";
            }
            catch (Exception ex)
            {
                console.WriteLine("Creating dcv error: " + ex.Message);
                return "1";
            }
        }

        public static bool check_remote_file_exists(string path)
        {
            int exitstat = -1;
            // The test's result is read from "echo $?" output rather than the exit code, so only
            // the exact text "0\n" means the path exists. The path goes in unquoted.
            string res = ExecuteShellCommand("test -e " + path + "; echo $?;", ref exitstat);
            return ("0\n".Equals(res));
        }

        public static bool check_remote_file_writable(string path)
        {
            int exitstat = -1;
            string res = ExecuteShellCommand("test -w " + path + "; echo $?;", ref exitstat);
            return ("0\n".Equals(res));
        }

        public static bool check_is_dir(string path)
        {
            int exitstat = -1;
            // Echoes 0 for a directory and 1 otherwise; as above, only "0\n" counts as true.
            string res = ExecuteShellCommand("[ -d " + path + " ] && echo '0' || echo '1'", ref exitstat);
            return ("0\n".Equals(res));
        }

        /// <summary>
        /// Copies a remote file to a timestamped ".bak_" sibling. Returns 0 when the file does not
        /// exist (nothing to back up), -1 when it is not writable, otherwise cp's exit status.
        /// </summary>
        public static int make_file_backup(string file_path)
        {
            // Every "~" is replaced with the thread's home because the path is quoted below, and
            // the shell does not expand "~" inside quotes.
            file_path = file_path.Replace("~", user_home);
            string backup_path = file_path + ".bak_" + DateTime.Now.ToString("_yyyyMMdd-HH-mm-ss_");

            if (!check_remote_file_exists(quote_shell_argument(file_path)))
                return 0;

            if (!check_remote_file_writable(quote_shell_argument(file_path)))
            {
                console.WriteLine("File isn't writable");
                return (-1);
            }
            console.WriteLine("backup " + file_path + " " + backup_path);
            return ExecuteShellCommand("cp " + quote_shell_argument(file_path) + " " + quote_shell_argument(backup_path));
        }

        /// <summary>
        /// Hashes the RSA modulus with md5sum; file_type 1 reads a certificate, any other value a
        /// private key, optionally with a passphrase. Equal outputs mean the key belongs to the
        /// certificate. Returns "" on a non-zero status.
        /// </summary>
        public static string get_remote_ssl_md5(string file_path, int file_type, string pass)
        {
            console.WriteLine("Calc md5 " + file_path);
            string command;
            if (file_type == 1)
            {
                command = "openssl x509 -noout -modulus -in " + file_path + " | md5sum ";
            }
            else
            {
                command = "openssl rsa -noout -modulus " + (pass == "" ? "" : (" -passin pass:" + pass)) + " -in " + file_path + " | md5sum ";
            }
            int stat = -1;
            string out_res = ExecuteShellCommand(command, ref stat);
            if (stat != 0)
            {
                return "";
            }

            return out_res;
        }
        /// <summary>
        /// Naive search that returns the first index where needle occurs in haystack, or -1. An
        /// empty needle matches at 0, and a needle longer than haystack makes limit negative, so
        /// the result is -1.
        /// </summary>
        static int SearchBytes(byte[] haystack, byte[] needle)
        {
            int len = needle.Length;
            int limit = haystack.Length - len;
            for (int i = 0; i <= limit; i++)
            {
                int k;
                for (k = 0; k < len; k++)
                {
                    if (needle[k] != haystack[i + k])
                    {
                        break;
                    }
                }
                if (k == len)
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion
        #endregion

        #region tomcat
        /// <summary>
        /// Walks a Tomcat Connector subtree and gathers the listed SSL attributes (names
        /// lowercased) from outer to inner elements. At each SSLHostConfig, or at a Connector
        /// without children, it emits one domain entry from what has been gathered.
        /// </summary>
        private static void get_all_child_attributes(ref Dictionary<string, string> attributes, XmlNode el, ref Dictionary<string, List<string>> domain_details)
        {
            string[] specials = new[] { "port", "sslenabled", "address", "hostname", "defaultsslhostconfigname", "keystorefile", "certificatekeystorefile", "certificatekeyalias", 
                "certificatekeystorepassword", "keystorepass", "certificatekeypassword", "sslcertificatefile", "certificatefile", "certificatechainfile", "sslcertificatechainfile", "sslcertificatekeyfile",
                "certificatekeyfile", "certificatekeystoretype" };
            // Snapshot taken before this element adds anything, used below to drop this element's
            // attributes so that sibling SSLHostConfig elements do not inherit them.
            var parent_attributes = new Dictionary<string, string>(attributes);
            if (el.Attributes != null)
            {
                foreach (XmlAttribute attribute in el.Attributes)
                {
                    try
                    {
                        // First throws InvalidOperationException for names not in specials, and
                        // Add throws for a name already gathered; the empty catch skips both, so
                        // the outermost value of a repeated attribute wins.
                        if (specials.First(x => x.Equals(attribute.Name.ToLower())) != null)
                            attributes.Add(attribute.Name.ToLower(), attribute.Value);
                    }
                    catch { };
                }
            }
            if (el.HasChildNodes)
            {
                foreach (XmlNode el_child in el.ChildNodes)
                {
                    get_all_child_attributes(ref attributes, el_child, ref domain_details);
                }
            }
            if (el.Name.ToLower() == "sslhostconfig" || (el.Name.ToLower() == "connector" && !el.HasChildNodes))
            {
                // Address defaults to "*", so port 8443 with no address gives "*:8443". A missing
                // port throws KeyNotFoundException, which reaches fill_tomcat_domains' catch.
                string res_addres = (attributes.Keys.Contains("address") ? attributes["address"] : "*") + ":" + attributes["port"];
                string hostname = "";
                if (attributes.Keys.Contains("defaultsslhostconfigname"))
                {
                    hostname = attributes["defaultsslhostconfigname"];
                }
                // hostName overrides defaultSSLHostConfigName; with neither, a numbered
                // "TomcatSite<n>" name is used, and fill_tomcat_domains resets that counter for
                // each server.xml.
                if (attributes.Keys.Contains("hostname"))
                {
                    hostname = attributes["hostname"];
                }
                string res = (!("".Equals(hostname)) ? hostname : ("TomcatSite" + tomcat_sites_counter++)) + "  " + res_addres;
                string cert_file_path = "";
                string key_file_path = "";
                string chain_file_path = "";
                // Later checks override earlier ones, so the certificate path priority is
                // certificateKeystoreFile, then keystoreFile, then SSLCertificateFile, then
                // certificateFile.
                if (attributes.ContainsKey("certificatefile") && attributes["certificatefile"] != null)
                {
                    cert_file_path = attributes["certificatefile"];
                }
                if (attributes.ContainsKey("sslcertificatefile") && attributes["sslcertificatefile"] != null)
                {
                    cert_file_path = attributes["sslcertificatefile"];
                }
                if (attributes.ContainsKey("keystorefile") && attributes["keystorefile"] != null)
                {
                    cert_file_path = attributes["keystorefile"];
                }
                if (attributes.ContainsKey("certificatekeystorefile") && attributes["certificatekeystorefile"] != null)
                {
                    cert_file_path = attributes["certificatekeystorefile"];
                }
                if (attributes.ContainsKey("certificatekeyfile") && attributes["certificatekeyfile"] != null)
                {
                    key_file_path = attributes["certificatekeyfile"];
                }
                if (attributes.ContainsKey("sslcertificatekeyfile") && attributes["sslcertificatekeyfile"] != null)
                {
                    key_file_path = attributes["sslcertificatekeyfile"];
                }
                if (attributes.ContainsKey("certificatechainfile") && attributes["certificatechainfile"] != null)
                {
                    chain_file_path = attributes["certificatechainfile"];
                }
                if (attributes.ContainsKey("sslcertificatechainfile") && attributes["sslcertificatechainfile"] != null)
                {
                    chain_file_path = attributes["sslcertificatechainfile"];
                }
                // Without a chain file, the chain slot holds the address string instead of a path.
                if ("".Equals(chain_file_path))
                {
                    chain_file_path = res_addres;
                }

                // For example, "conf/ks.jks" with catalina_base "/opt/tomcat" becomes
                // "/opt/tomcat/conf/ks.jks".
                cert_file_path = make_config_file_path(cert_file_path);
                key_file_path = make_config_file_path(key_file_path);
                chain_file_path = make_config_file_path(chain_file_path);

                if (!domain_details.Keys.Contains(res))
                {
                    // Tomcat entries replace existing ones with the same key, unlike the Apache
                    // and nginx parsers, which throw on duplicates.
                    domain_details.Add(res, new List<string>() { "", cert_file_path, key_file_path, chain_file_path, res_addres, "", tomcat_path + "\\conf\\server.xml", "Tomcat" });
                }
                else
                {
                    domain_details[res] = new List<string>() { "", cert_file_path, key_file_path, chain_file_path, res_addres, "", tomcat_path + "\\conf\\server.xml", "Tomcat" };
                }
                
                if (!domain_extra_info.Keys.Contains(res))
                {
                    domain_extra_info.Add(res, new List<Object> { "tomcat", new Dictionary<string, string>(attributes) });
                }
                else
                {
                    domain_extra_info[res] = new List<Object> { "tomcat", new Dictionary<string, string>(attributes) };
                }
                // Because attributes is passed by ref, this resets the caller's dictionary too;
                // the parent then continues with only what it gathered before descending.
                attributes = new Dictionary<string, string>(parent_attributes);
            }
        }

        /// <summary>
        /// Resolves a Tomcat-style path to one usable on the target host. It substitutes
        /// ${catalina.base} and ${user.home}, keeps "~", "/" and drive-letter paths as they are,
        /// and joins anything else to catalina_base.
        /// </summary>
        private static string make_config_file_path(string path)
        {
            try
            {
                if ("".Equals(path))
                {
                    return path;
                }
                path = path.Replace(@"${catalina.base}", catalina_base);
                path = path.Replace(@"${user.home}", "~");
                // A one-character relative path makes path[1] throw IndexOutOfRangeException; the
                // catch returns the path unchanged.
                if (path[0] == '~' || path[0] == '/' || path[1] == ':')
                {
                    return path;
                }
                if (path.StartsWith("./"))
                {
                    return path.Replace("./", catalina_base + "/");
                }

                return catalina_base + '/' + path;
            }
            catch (Exception ex)
            {
                console.WriteLine(path + " error: " + ex.Message);
                return path;
            }
        }

        /// <summary>
        /// Parses server.xml text and adds one domain entry per SSL host found in its connectors,
        /// using the Tomcat base recorded for the current host.
        /// </summary>
        public static void fill_tomcat_domains(string xml, ref Dictionary<String, List<String>> domain_details)
        {
            tomcat_sites_counter = 1;
            try
            {
                // Local runs use the first local address as key and remote runs the SSH host. A
                // missing entry is logged, and the previous catalina_base is kept.
                catalina_base = catalina_pathes[isLocalIp ? local_ip_addresses[0] : SSHclient.ConnectionInfo.Host];
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
            console.WriteLine("***************Tomcat domains**************");
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver keeps the parser from fetching external DTDs or entities
                // while loading the file.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                Dictionary<string, string> host_attributes = new Dictionary<string, string>();
                foreach (XmlNode node in doc.GetElementsByTagName("Connector"))
                {
                    // Connectors carrying a redirectPort attribute are skipped; only the others
                    // are walked for SSL settings.
                    if (node.Attributes["redirectPort"] == null)
                    {
                        get_all_child_attributes(ref host_attributes, node, ref domain_details);
                        host_attributes.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                console.WriteLine("fill_tomcat_domains: " + ex.Message);
            }
        }
        #endregion

        #region install_methods
        /// <summary>
        /// Creates a directory on whichever kind of host the thread targets and returns whether it
        /// exists afterwards.
        /// </summary>
        public static bool ensure_dir_exists(string dir_path)
        {
            if (remote_type == Remote_Type.None)
            {
                if (!Directory.Exists(dir_path))
                    Directory.CreateDirectory(dir_path);
                return Directory.Exists(dir_path);
            }
            if (remote_type == Remote_Type.Win)
            {
                dir_path = @"\\" + get_thread_ip() + @"\" + dir_path.Replace(':', '$').Replace('/', '\\');
                console.WriteLine("ensure_dir_exists " + dir_path);
                if (!Directory.Exists(dir_path))
                    Directory.CreateDirectory(dir_path);
                return Directory.Exists(dir_path);
            }
            if (!check_remote_file_exists(dir_path))
            {
                console.WriteLine("mkdir " + dir_path);
                ExecuteShellCommand("mkdir -p " + dir_path);
            }

            return check_remote_file_exists(dir_path);
        }

        /// <summary>
        /// Concatenates the two oldest files in a local temp folder into one bundle and uploads it
        /// through the shared Sftpclient. Fewer than two files makes the indexing below throw out
        /// of this method.
        /// </summary>
        public static bool create_bundle(string temp_dir, string bundle)
        {
            console.WriteLine("create_bundle " + bundle);
            string[] cert_files = Directory.GetFiles(temp_dir);
            foreach (string file in cert_files)
            {
                console.WriteLine(file + " " + File.GetCreationTime(file));
            }
            // Sorting by creation time puts the first extracted file first; only the first two are
            // joined, and a third is only logged.
            Array.Sort(cert_files, delegate(string x, string y) { return DateTime.Compare(File.GetCreationTime(x), File.GetCreationTime(y)); });
            console.WriteLine(File.GetCreationTime(cert_files[0]));
            byte[] a1 = File.ReadAllBytes(cert_files[0]);
            console.WriteLine(File.GetCreationTime(cert_files[1]));
            byte[] a2 = File.ReadAllBytes(cert_files[1]);
            if (cert_files.Length > 2)
                console.WriteLine(File.GetCreationTime(cert_files[2]));
            byte[] bundle_res = new byte[a1.Length + a2.Length];
            Buffer.BlockCopy(a1, 0, bundle_res, 0, a1.Length);
            Buffer.BlockCopy(a2, 0, bundle_res, a1.Length, a2.Length);
            if (!ensure_dir_exists(Remote_Server_Tools.get_dir_from_path(bundle)))
            {
                return false;
            }
            console.WriteLine("Chain " + bundle);
            try
            {
                // "*." in the target name becomes "STAR." so that a wildcard domain yields a valid
                // file name.
                Remote_Server_Tools.Sftpclient.WriteAllBytes(bundle.Replace("*.", "STAR."), bundle_res);
            }
            catch (Exception ex)
            {
                console.WriteLine("WriteAllBytes" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decodes a base64 ZIP from the response table, extracts it into temp_dir, picks the
        /// certificate file and uploads it to CertTempFile. Returns "OK" or an error query string.
        /// </summary>
        public static string unpack_zip_file(string CN, string sOrder, Hashtable sasp_resp, string temp_dir)
        {
            console.WriteLine("\r\n\tUnpacking certificate...");
            string temp_file = System.IO.Path.GetTempPath() + sasp_resp["fileName"];
            console.WriteLine("temp path: " + temp_file);

            string file_path = "";
            try
            {
                byte[] data = Convert.FromBase64String(sasp_resp["fileContent"].ToString());
                System.IO.File.WriteAllBytes(temp_file, data);
                console.WriteLine("temp_dir: " + temp_dir);
                System.IO.Directory.CreateDirectory(temp_dir);
                console.WriteLine("Temp dir exisis: " + System.IO.Directory.Exists(temp_dir));
                // ExtractToDirectory throws when a file already exists in temp_dir; the catch
                // turns that into the unzip error result.
                System.IO.Compression.ZipFile.ExtractToDirectory(temp_file, temp_dir);
                System.IO.File.Delete(temp_file);
                foreach (String file in System.IO.Directory.GetFiles(temp_dir))
                {
                    console.WriteLine("Check file: " + file);
                    // A file matches on the order number with '#' replaced by '_' followed by
                    // ".crt", or on the CN with dots as underscores. For example, "*.example.com"
                    // is tried as "*_example_com" and as "STAR_example_com".
                    if (file.Contains(sOrder.Replace('#', '_') + ".crt") || file.Contains(CN.Replace('.', '_')) || file.Contains(CN.Replace('.', '_').Replace("*", "STAR")))
                    {
                        file_path = file;
                        break;
                    }

                }
                if ("".Equals(file_path))
                {
                    return "command=5&errorCode=1&errorMessage=Certificate+file+not+found";
                }
                console.WriteLine(CertTempFile + " - " + file_path);
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
                return "command=5&errorCode=1&errorMessage=Can't+unzip+sertificate+file";
            }
            try
            {
                if (!Sftpclient.IsConnected)
                    Sftpclient.Connect();
                Sftpclient.WriteAllBytes(CertTempFile, System.IO.File.ReadAllBytes(file_path));
            }
            catch (Exception ex)
            {
                console.WriteLine("WriteAllBytes. " + ex.Message);
                return "command=5&errorCode=1&errorMessage=" + ex.Message.Replace(" ", "+");
            }
            return "OK";
        }

        /// <summary>
        /// Builds temp.p12 from CertTempFile and KeyFile with openssl on the remote host and, for
        /// Jks, converts it to temp.jks with keytool. Returns 0 on success and 1 on any failure.
        /// place_certificate later moves these files.
        /// </summary>
        public static int create_jks(InstallationType iType, Dictionary<string, string> install_server_attributes)
        {
            console.WriteLine("Tomcat");
            if (install_server_attributes == null)
            {
                return 1;
            }
            int status = 1;
            console.WriteLine("CREATE p12");
            string keystorePass = getKeyStorePass(install_server_attributes);
            string dest_alias = getDestinationAlias(install_server_attributes);
            if ("".Equals(dest_alias))
            {
                // With no alias configured, the "cn" attribute is used; a dictionary without "cn"
                // throws KeyNotFoundException.
                dest_alias = install_server_attributes["cn"];
            }
            // Password and alias are shell-quoted; temp.p12 is written relative to the remote
            // command's working directory, as are the files in place_certificate.
            string command = "openssl pkcs12 -export -in " + CertTempFile + " -inkey " + KeyFile + " -password pass:" + quote_shell_argument(keystorePass) + " -name " + quote_shell_argument(dest_alias) + " > temp.p12";
            string output = Remote_Server_Tools.ExecuteShellCommand(command, ref status);
            console.WriteLine(output);
            if (status != 0)
            {
                return 1;
            }
            if (iType == InstallationType.Jks)
            {
                console.WriteLine("CREATE jks");
                Remote_Server_Tools.ExecuteShellCommand("keytool -v -importkeystore -noprompt" + " -srckeystore temp.p12 -srcstoretype PKCS12 -destkeystore temp.jks -deststoretype JKS" + " -deststorepass " + quote_shell_argument(keystorePass) + " -srcstorepass " + quote_shell_argument(keystorePass), ref status);
                if (status != 0)
                {
                    return 1;
                }

                // Listing the new keystore with the same password checks that it opens; a non-zero
                // status is reported as failure.
                Remote_Server_Tools.ExecuteShellCommand("keytool -list -v -keystore temp.jks -storepass " + quote_shell_argument(keystorePass), ref status);
                if (status != 0)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// keyAlias overrides certificateKeyAlias when both are present; returns "" when neither
        /// is.
        /// </summary>
        public static string getDestinationAlias(Dictionary<string, string> attr)
        {
            string alias = "";
            if (attr.Keys.Contains("certificatekeyalias") && attr["certificatekeyalias"] != null)
            {
                alias = attr["certificatekeyalias"];
            }

            if (attr.Keys.Contains("keyalias") && attr["keyalias"] != null)
            {
                alias = attr["keyalias"];
            }
            console.WriteLine("dest_alias " + alias);
            return alias;
        }

        /// <summary>
        /// Takes the first present password attribute in the order certificatekeystorepassword,
        /// keystorepass, certificatekeypassword, keypass, and falls back to keytool's default
        /// "changeit".
        /// </summary>
        public static string getKeyStorePass(Dictionary<string, string> attr)
        {
            string keystorePass = "";
            if ("".Equals(keystorePass) && attr.Keys.Contains("certificatekeystorepassword") && attr["certificatekeystorepassword"] != null)
            {
                keystorePass = attr["certificatekeystorepassword"];
            }
            else if ("".Equals(keystorePass) && attr.Keys.Contains("keystorepass") && attr["keystorepass"] != null)
            {
                keystorePass = attr["keystorepass"];
            }
            else if ("".Equals(keystorePass) && attr.Keys.Contains("certificatekeypassword") && attr["certificatekeypassword"] != null)
            {
                keystorePass = attr["certificatekeypassword"];
            }
            else if ("".Equals(keystorePass) && attr.Keys.Contains("keypass") && attr["keypass"] != null)
            {
                keystorePass = attr["keypass"];
            }
            
            if ("".Equals(keystorePass))
            {
                keystorePass = "changeit";
            }
            
            // The password itself is masked in the log.
            console.WriteLine("keystorePass ********");
            return keystorePass;
        }

        /// <summary>
        /// Compares modulus digests of CertTempFile and KeyFile; the key is hashed only when the
        /// certificate digest is non-empty. Returns "OK" on a match, otherwise an error string
        /// naming both paths.
        /// </summary>
        public static string check_md5()
        {
            string CertMd5 = "";
            string KeyMd5 = "";

            CertMd5 = Remote_Server_Tools.get_remote_ssl_md5(Remote_Server_Tools.CertTempFile, 1, "");
            if (!"".Equals(CertMd5))
            {
                KeyMd5 = Remote_Server_Tools.get_remote_ssl_md5(Remote_Server_Tools.KeyFile, 0, "");
            }
            console.WriteLine("cert: " + CertMd5 + "key: " + KeyMd5);
            if ("".Equals(CertMd5) || !CertMd5.Equals(KeyMd5))
            {
                return "command=5&errorCode=254&errorMessage=Private+key+'" + Remote_Server_Tools.KeyFile + "'+doesn't+match+certificate+'" + Remote_Server_Tools.CertTempFile + "'";
            }
            else if (CertMd5.Equals(KeyMd5))
            {
                console.WriteLine("Cert md5 MATCH key md5");
            }
            else
            {
                return "command=5&errorCode=254";
            }

            return "OK";
        }

        /// <summary>
        /// Moves the prepared file to CertSaveFile after making sure its directory exists: the
        /// certificate itself for KeyPlusCert, or the temp.p12 or temp.jks from create_jks.
        /// </summary>
        public static string place_certificate(InstallationType iType, string CertSaveFile)
        {
            console.WriteLine("Place Cert " + CertSaveFile);
            if (!ensure_dir_exists(get_dir_from_path(CertSaveFile)))
            {
                return "command=5&errorCode=1&errorMessage=Certificate+dir+doesn't+exists";
            }
            switch (iType)
            {
                case InstallationType.KeyPlusCert:
                    if ((CertSaveFile != CertTempFile) && (ExecuteShellCommand("mv " + CertTempFile + " " + CertSaveFile) != 0))
                    {
                        return "command=5&errorCode=1&errorMessage=can't+copy+certificate+file";
                    }
                    break;
                case InstallationType.Pkcs12:
                    if (Remote_Server_Tools.ExecuteShellCommand("mv temp.p12 " + CertSaveFile) != 0)
                    {
                        return "command=5&errorCode=1&errorMessage=can't+copy+pkcs12+file";
                    }
                    break;
                case InstallationType.Jks:
                    if (Remote_Server_Tools.ExecuteShellCommand("mv temp.jks " + CertSaveFile) != 0)
                    {
                        return "command=5&errorCode=1&errorMessage=can't+copy+jks+file";
                    }
                    break;

            }
            try
            {
                // Exit status is ignored; for KeyPlusCert the temp file has already been moved, so
                // the rm has nothing to remove.
                if (CertSaveFile != CertTempFile)
                    Remote_Server_Tools.ExecuteShellCommand("rm " + Remote_Server_Tools.CertTempFile);
            }
            catch { };
            return "OK";
        }

        /// <summary>
        /// Chooses server kind and install format for a domain key. Tomcat entries default to Jks,
        /// become Pkcs12 when the keystore type is pkcs12, and become KeyPlusCert when both a
        /// certificate file and a key file are configured. Other keys get KeyPlusCert with IIS
        /// locally or ApacheNginx remotely.
        /// </summary>
        public static Dictionary<string, string> get_server_install_type(string key, ref ServerType server_type, ref InstallationType iType)
        {
            Dictionary<string, string> install_server_attributes = null;
            if (domain_extra_info.ContainsKey(key))
            {
                console.WriteLine("Tomcat binding");
                List<Object> lst = domain_extra_info[key];
                // server_type is left as the caller passed it when the first element is not
                // "tomcat".
                if ("tomcat".Equals(lst[0]))
                {
                    server_type = ServerType.Tomcat;
                }
                install_server_attributes = domain_extra_info[key][1] as Dictionary<string, string>;
                foreach (string attr_name in install_server_attributes.Keys) console.WriteLine(attr_name + "=" + install_server_attributes[attr_name]);
                iType = InstallationType.Jks;
                if ((install_server_attributes.Keys.Contains("certificatekeystoretype")) && "pkcs12".Equals(install_server_attributes["certificatekeystoretype"].ToLower()))
                {
                    iType = InstallationType.Pkcs12;
                }
                if ((install_server_attributes.Keys.Contains("sslcertificatefile") || install_server_attributes.Keys.Contains("certificatefile"))
                    && (install_server_attributes.Keys.Contains("sslcertificatekeyfile") || install_server_attributes.Keys.Contains("certificatekeyfile")))
                {
                    iType = InstallationType.KeyPlusCert;
                }

            }
            else
            {
                // Non-Tomcat keys get an empty attribute dictionary rather than null, so callers
                // can read it without a null check.
                install_server_attributes = new Dictionary<string, string>();
                console.WriteLine("extra attr list not found");
                iType = InstallationType.KeyPlusCert;
                if (isLocalIp)
                {
                    server_type = ServerType.IIS;
                }
                else
                {
                    server_type = ServerType.ApacheNginx;
                }
            }

            console.WriteLine("server type: " + server_type +
                              "\r\niType: " + iType);
            return install_server_attributes;
        }

        /// <summary>
        /// Deletes each file and then the folder recursively; any error is logged and the rest is
        /// left in place.
        /// </summary>
        public static void remove_temp_files(string temp_dir)
        {
            console.WriteLine("remove_temp_files");
            try
            {
                foreach (string file in Directory.GetFiles(temp_dir))
                {
                    File.Delete(file);
                }
                Directory.Delete(temp_dir, true);
            }
            catch (Exception ex)
            {
                console.WriteLine("Error while deleting temporary files. \r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Runs keytool_path with the given arguments and discards the output.
        /// </summary>
        private static bool execute_shell_command(string command)
        {
            string output = "";
            return execute_shell_command(keytool_path, command, out output);
        }
        /// <summary>
        /// Starts a local process with stdout redirected and returns true only for exit code 0.
        /// stdout is read to the end before WaitForExit, so a full pipe cannot block the child.
        /// </summary>
        public static bool execute_shell_command(string path, string command, out string res)
        {
            res = "";
            console.WriteLine("execute_shell_command: " + path + " " + command);
            var startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.Arguments = command;
            startInfo.FileName = path;
            startInfo.WorkingDirectory = System.Diagnostics.Process.GetCurrentProcess().StartInfo.WorkingDirectory;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                Process p = Process.Start(startInfo);
                StreamReader reader = p.StandardOutput;
                res = reader.ReadToEnd();
                reader.Close();
                p.WaitForExit();
                int retCode = p.ExitCode;
                console.WriteLine("retCode = " + retCode + "\r\n\r\n");
                console.WriteLine(res);
                if (retCode != 0)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Installs a certificate into a local Tomcat keystore described by domain_extra_info[key].
        /// PKCS12 stores are replaced by the exported PFX, and JKS stores are rebuilt from it with
        /// keytool. Existing stores are renamed to timestamped backups first.
        /// </summary>
        public static void install_jks(string key, X509Certificate2 cert)
        {
            string dest_alias = "";
            string src_alias = "";
            string store = "";
            string storePass = "";
            string certTemp = "temp.pfx";
            StoreType keystore_type = StoreType.JKS;
            // The indexer throws KeyNotFoundException for an unknown key, so the key must come
            // from a Tomcat entry made by fill_tomcat_domains.
            List<Object> lst = domain_extra_info[key];
            if (lst != null)
            {
                Dictionary<string, string> install_server_attributes = lst[1] as Dictionary<string, string>;
                foreach (string attr_name in install_server_attributes.Keys) console.WriteLine(attr_name + "=" + install_server_attributes[attr_name]);
                if ((install_server_attributes.Keys.Contains("certificatekeystoretype")) && install_server_attributes["certificatekeystoretype"].ToLower() == "pkcs12")
                {
                    keystore_type = StoreType.PKCS12;
                }

                storePass = getKeyStorePass(install_server_attributes);

                // keystoreFile wins over certificateKeystoreFile, which is used only when the
                // first is absent.
                if (install_server_attributes.Keys.Contains("keystorefile") && install_server_attributes["keystorefile"] != null)
                {
                    store = install_server_attributes["keystorefile"];
                }
                if ("".Equals(store) && install_server_attributes.Keys.Contains("certificatekeystorefile") && install_server_attributes["certificatekeystorefile"] != null)
                {
                    store = install_server_attributes["certificatekeystorefile"];
                }
                store = make_config_file_path(store);

                dest_alias = getDestinationAlias(install_server_attributes);
            }

            // The PFX is protected with the store password so that keytool can open it with the
            // same value as source and destination password.
            byte[] data = cert.Export(X509ContentType.Pfx, storePass);
            File.WriteAllBytes(certTemp, data);

            if (keystore_type == StoreType.PKCS12)
            {
                console.WriteLine("PKCS12");
                if (File.Exists(store))
                {
                    console.WriteLine("Backup " + store);
                    File.Move(store, store + ".bak_" + DateTime.Now.ToString("_yyyyMMdd-HH-mm-ss_"));
                }
                else
                {
                    console.WriteLine("new file " + store);
                }
                File.Move(certTemp, store);
                return;
            }
            console.WriteLine("JKS");
            {

                string out_res = "";
                execute_shell_command(keytool_path, "-v -list -storetype pkcs12 -keystore \"" + certTemp + "\"  -storepass \"" + storePass + "\"", out out_res);
                // Takes the first "Alias name:" entry from keytool's listing, allowing a braced
                // alias, so the import below can pick that entry by name.
                Match m = Regex.Match(out_res, "Alias name:\\s(?<alias>\\{?[-a-zA-Z0-9_]*\\}?)\\s");
                if (m.Success)
                {
                    src_alias = m.Groups["alias"].Value;
                    console.WriteLine("+++++ " + m.Groups["alias"].Value);
                }
                foreach (string line in out_res.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.Contains("Alias name:"))
                    {
                        console.WriteLine("!!!!!!!!!!!!" + line);
                    }
                }
                if (File.Exists(store))
                {
                    console.WriteLine("Backup " + store);
                    File.Move(store, store + ".bak_" + DateTime.Now.ToString("_yyyyMMdd-HH-mm-ss_"));
                }
                else
                {
                    console.WriteLine("new file " + store);
                }
                // The source alias is passed when one was found and the configured destination
                // alias when one is set; keytool's exit code is not checked.
                execute_shell_command(keytool_path, "-v -importkeystore -noprompt -srckeystore \"" + certTemp + "\" -srcstoretype PKCS12 -destkeystore \"" + store + "\" -deststoretype JKS" + " -deststorepass " + storePass + " -srcstorepass " + storePass + ("".Equals(src_alias) ? "" : (" -srcalias " + src_alias)) + ("".Equals(dest_alias) ? "" : (" -destalias " + dest_alias)), out out_res);
                execute_shell_command(keytool_path, "-list -v -keystore \"" + store + "\" -storepass " + storePass, out out_res);
            }

        }

        /// <summary>
        /// Locates a local Tomcat home and stores it in tomcat_path. It tries, in order, a Windows
        /// service whose name contains "tomcat", the CATALINA_HOME environment variable, and a
        /// running process with "tomcat" in its name.
        /// </summary>
        public static bool find_tomcat()
        {
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    if (sc.ServiceName.ToLower().Contains("tomcat"))
                    {
                        string serviceImagePath = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + sc.ServiceName).GetValue("ImagePath") as string;

                        // ImagePath may hold a quoted executable followed by arguments; the regex
                        // keeps only the quoted part, for example C:\Tomcat\bin\tomcat9.exe.
                        if (serviceImagePath.Contains('"'))
                        {
                            var quoted_path = new Regex("\\\"(.*?)\\\"");
                            Match m = quoted_path.Match(serviceImagePath);
                            if (m.Success)
                            {
                                serviceImagePath = m.Groups[1].Value;
                            }

                        }
                        if (serviceImagePath != null)
                        {
                            console.WriteLine(serviceImagePath);
                            tomcat_path = Path.GetDirectoryName(serviceImagePath);
                            // The service binary sits in bin, so C:\Tomcat\bin becomes the Tomcat
                            // home C:\Tomcat. A service without ImagePath throws before this
                            // point, and the catch moves on to the next strategy.
                            if (tomcat_path.EndsWith(@"\bin"))
                                tomcat_path = tomcat_path.Remove(tomcat_path.IndexOf(@"\bin"));
                            console.WriteLine(sc.ServiceName + " " + tomcat_path);
                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                console.WriteLine("find_tomcat: " + ex.Message);
            }


            try
            {
                console.WriteLine("\r\nVAR\r\n");
                string environment_variable = Environment.GetEnvironmentVariable("CATALINA_HOME");
                if (environment_variable != null)
                {
                    tomcat_path = environment_variable;
                    console.WriteLine("CATALINA_HOME = " + environment_variable);
                    return true;
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }

            try
            {
                console.WriteLine("\r\nPROCESS\r\n");
                Process[] tomcats = Process.GetProcesses().Where(c => c.ProcessName.ToLower().Contains("tomcat")).ToArray();
                if (tomcats.Length > 0)
                {
                    try
                    {
                        foreach (Process p in tomcats)
                        {
                            console.WriteLine(" PID: " + p.Id);
                        }
                        // Reading MainModule of another process can throw, for example across
                        // bitness or without rights; that case is logged and the method returns
                        // false.
                        tomcat_path = Path.GetDirectoryName(tomcats[0].MainModule.FileName);
                        console.WriteLine(tomcat_path);
                        return true;
                    }
                    catch (Exception localByNameEx)
                    {
                        console.WriteLine("localByName: " + localByNameEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Searches recursively for keytool.exe, first under Program Files, then under Program
        /// Files (x86), then the whole C: drive, and stores the first hit in keytool_path.
        /// </summary>
        public static string find_java()
        {

            List<string> keytool = new List<string>();

            try
            {
                // Directory.GetFiles with AllDirectories throws on the first folder it cannot
                // enter, so that root contributes nothing and the next root is tried.
                keytool.AddRange(Directory.GetFiles(Environment.GetEnvironmentVariable("ProgramFiles"), "keytool.exe", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
            if (keytool.Count == 0)
            {
                try
                {
                    keytool.AddRange(Directory.GetFiles(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "keytool.exe", SearchOption.AllDirectories));
                }
                catch (Exception ex)
                {
                    console.WriteLine(ex.Message);
                }
            }

            if (keytool.Count == 0)
            {
                try
                {
                    keytool.AddRange(Directory.GetFiles(@"C:\", "keytool.exe", SearchOption.AllDirectories));
                }
                catch (Exception ex)
                {
                    console.WriteLine(ex.Message);
                }
            }
            if (keytool.Count > 0)
            {
                keytool_path = keytool[0];
            }
            return keytool.Count > 0 ? keytool[0] : "";
        }

        /// <summary>
        /// Reads the .NET Framework 4.x Release value through the 32-bit view of the local
        /// machine's registry and turns it into a version label for the OS info string.
        /// </summary>
        private static string Get45PlusFromRegistry()
        {
            string res = " NET Framework Version: ";
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subkey))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    // For example, a Release value of 394802 gives " NET Framework Version:
                    // 4.6.2(394802)".
                    res += CheckFor45PlusVersion((int)ndpKey.GetValue("Release")) + "(" + ndpKey.GetValue("Release") + ")";
                }
                else
                {
                    res = ".NET Framework Version 4.5 or later is not detected.";
                }
                console.WriteLine(res);
            }

            return res;
        }

        private static string CheckFor45PlusVersion(int releaseKey)
        {
            // Thresholds are checked from highest to lowest, so the first one the value reaches is
            // the newest matching version.
            if (releaseKey >= 461808)
                return "4.7.2 or later";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }
        #endregion
    }
}
