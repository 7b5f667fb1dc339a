/*
 * These tests check the agent against this machine: IIS through the applicationHost.config that
 * the fixture wrote under Windir, Tomcat through CATALINA_HOME, and HTTPS hosts started on
 * loopback addresses. Commands are addressed to the first local IP. The private Run first ticks
 * both "Add local" menu entries so that address is served, and Tick clicks only when the state
 * differs, so calling it again does no harm. Some tests call IIS_Tools and Remote_Server_Tools
 * directly and restore the static fields they change.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Linq;
using Common_Tools;
using Xunit;

namespace Agent.Tests
{
    //this machine: IIS through the ServerManager and CertEnroll stand-ins, Tomcat through CATALINA_HOME, HTTPS hosts on loopback
    [Collection("Agent")]
    public class LocalTests
    {
        private AgentFixture agent;
        /// <summary>
        /// the first local address; commands for this machine are sent with it as ip
        /// </summary>
        private static string Ip { get { return Remote_Server_Tools.local_ip_addresses[0]; } }
        /// <summary>
        /// the tests expect a ~ path in a local command to resolve under this folder
        /// </summary>
        private static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.Desktop); } }

        public LocalTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        private bool Ticked(string item)
        {
            // Checked is read on the UI thread
            return (bool)agent.Form.Invoke((Func<bool>)(() => ((ToolStripMenuItem)agent.MenuItem("Server", item)).Checked));
        }

        private void Tick(string item, bool ticked)
        {
            // a click toggles the entry, so it is clicked only when the state differs
            if (Ticked(item) != ticked)
                agent.Form.Invoke((Action)(() => agent.MenuItem("Server", item).PerformClick()));
        }

        private bool LocalServerListed()
        {
            // this machine shows as a single row titled "local server"
            return (bool)agent.Form.Invoke((Func<bool>)(() => agent.Form.lv_servers.Items.Cast<ListViewItem>().Any(i => i.Text == "local server")));
        }

        private Hashtable Run(string command, params string[] pairs)
        {
            // both local servers are switched on before each command, whatever an earlier test
            // left
            Tick("Add local IIS", true);
            Tick("Add local Tomcat", true);
            string data = "command=" + command + "&ip=" + Ip;
            for (int i = 0; i < pairs.Length; i += 2)
                data += "&" + pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1]);
            return AgentFixture.Run(data);
        }

        [Fact]
        public void Local_IIS_and_Tomcat_add_and_remove_the_local_server_line()
        {
            Tick("Add local IIS", false);
            Tick("Add local Tomcat", false);
            // with neither entry ticked, the row is gone
            Assert.False(LocalServerListed());
            Tick("Add local IIS", true);
            Assert.True(LocalServerListed());
            // the IIS choice is stored in the registry as the string "True"
            Assert.Equal("True", Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "manageLocalIIS", null));
            Tick("Add local IIS", false);
            Tick("Add local Tomcat", true);
            // either entry alone keeps the row, and the local address stays in the server list
            Assert.True(LocalServerListed());
            Assert.True(Commands.servers.ContainsKey(Ip));
        }

        [Fact]
        public void Commands_2_and_3_give_the_iis_sites_and_tomcat_connectors_of_this_machine()
        {
            string sites = Run("2")["sites"].ToString();
            // the site name comes back url-encoded with + for spaces, and the alias is the host
            // name of the binding, empty for *:80:
            Assert.Contains("Default+Web+Site,*:443:www.local.example,www.local.example;", sites);
            Assert.Contains("Default+Web+Site,*:80:,;", sites);
            Assert.Contains("TomcatSite1,*:8443,;", sites);
            Assert.Contains("api.local.example,*:8444,;", sites);

            Hashtable answer = Run("3", "domain", "Default+Web+Site", "binding", "*:443:www.local.example");
            // for IIS the certificate and key are named by the certificate store instead of a
            // file, and the chain field carries the binding
            Assert.Equal("DocumentRoot," + AgentFixture.Windir + "/inetpub/wwwroot,1;SSLCertificateFile,Default IIS certificate storage,1;" +
                "SSLCertificateKeyFile,Default IIS certificate storage,1;SSLCertificateChainFile,*:443:www.local.example,1;", answer["list"]);
            // 9 for a binding the site doesn't have
            Assert.Equal("9", Run("3", "domain", "Default+Web+Site", "binding", "*:444:")["errorCode"]);
        }

        [Fact]
        public void Command_4_makes_the_csr_through_certenroll_with_alt_names_and_the_key_length()
        {
            // in the subject \/ is a slash inside a value, so the organization is Local/Branch and
            // not split at that slash
            Hashtable answer = Run("4", "domain", "www.local.example", "order", "4001", "subject", "/C=US/O=Local\\/Branch/CN=www.local.example",
                "altNames", "DNS:www.local.example,DNS:local.example");
            File.WriteAllText("/tmp/local.csr", answer["csr"].ToString());
            string text = AgentFixture.Shell("openssl req -noout -text -in /tmp/local.csr");
            Assert.Contains("O = Local/Branch", text);
            Assert.Contains("DNS:www.local.example, DNS:local.example", text);
            // 2048 bits when no key length was given
            Assert.Contains("(2048 bit)", text);

            // parse_args sets the key length for the next CSR; the finally block sets
            // IIS_Tools.key_length back to 2048 directly
            Commands.parse_args(new[] { "--key_length", "4096" });
            try
            {
                File.WriteAllText("/tmp/local.csr", Run("4", "domain", "www.local.example", "order", "4002", "subject", "/CN=www.local.example")["csr"].ToString());
                Assert.Contains("(4096 bit)", AgentFixture.Shell("openssl req -noout -text -in /tmp/local.csr"));
            }
            finally
            {
                IIS_Tools.key_length = 2048;
            }
        }

        [Fact]
        public void Certificate_is_bound_to_an_existing_https_binding_and_a_missing_one_is_created()
        {
            // the bytes AB CD EF are written to the config as the upper-case hex text ABCDEF
            byte[] hash = { 0xAB, 0xCD, 0xEF };
            Assert.True(IIS_Tools.bind_cert_to_site("Default+Web+Site", "*:443:www.local.example", hash));
            // no *:8443: binding exists, so one is created
            Assert.True(IIS_Tools.bind_cert_to_site("Default+Web+Site", "*:8443:", hash));
            var bindings = XDocument.Load(AgentFixture.Windir + "/System32/inetsrv/config/applicationHost.config").Descendants("binding").ToList();
            Assert.Equal("ABCDEF", (string)bindings.Single(b => (string)b.Attribute("bindingInformation") == "*:443:www.local.example").Attribute("certificateHash"));
            XElement created = bindings.Single(b => (string)b.Attribute("bindingInformation") == "*:8443:");
            // the created binding uses https
            Assert.Equal("https", (string)created.Attribute("protocol"));
            Assert.Equal("ABCDEF", (string)created.Attribute("certificateHash"));
            using (var store = new X509Store("My", StoreLocation.LocalMachine))
                store.Open(OpenFlags.ReadWrite); //the machine's store exists, as on Windows
            // a certificate hash given as text, 00FF, makes the call return false
            Assert.False(IIS_Tools.bind_cert_to_site("Default+Web+Site", "*:443:www.local.example", "00FF"));

            int local_iis = IIS_Tools.iis_ver_major["local"];
            IIS_Tools.iis_ver_major["local"] = 10; //IIS 10: host name and SNI on a port that is bound already
            try
            {
                // an empty host name on port 443, where a binding already exists
                Assert.True(IIS_Tools.bind_cert_to_site("Default+Web+Site", "*:443:", hash));
            }
            finally
            {
                IIS_Tools.iis_ver_major["local"] = local_iis;
            }
            created = XDocument.Load(AgentFixture.Windir + "/System32/inetsrv/config/applicationHost.config").Descendants("binding")
                .Single(b => (string)b.Attribute("bindingInformation") == "*:443:Default+Web+Site");
            Assert.Equal("1", (string)created.Attribute("sslFlags"));
        }

        //the local Tomcat's keytool listings: an output larger than the pipe is read whole, and a keytool that can't start is a failure
        [Fact]
        public void Long_output_of_a_local_tool_is_read_without_blocking()
        {
            string output = null;
            // seq 1 20000 prints 108,894 bytes; run on its own thread so a blocked read fails the
            // Join instead of hanging the test
            var run = new System.Threading.Thread(() => Remote_Server_Tools.execute_shell_command("seq", "1 20000", out output)) { IsBackground = true };
            run.Start();
            Assert.True(run.Join(30000), "execute_shell_command returned");
            // the output ends with the last number and its newline
            Assert.EndsWith("\n20000\n", output);
            // an empty program name can't be started, and the call returns false
            Assert.False(Remote_Server_Tools.execute_shell_command("", "-list", out output));
        }

        [Fact]
        public void Command_5_refuses_a_tomcat_certificate_and_key_connector_here()
        {
            Hashtable answer = Run("5", "domain", "api.local.example", "chainpath", "*:8444", "cn", "api.local.example", "order", "4003", "sid", "1");
            // 3 when no certpath is sent
            Assert.Equal("3", answer["errorCode"]);
            answer = Run("5", "domain", "api.local.example", "chainpath", "*:8444", "cn", "api.local.example", "order", "4003", "sid", "1", "certpath", "/tmp/x.crt");
            // with a certpath, a Tomcat connector that uses a certificate and key file is refused
            // on this machine; the message comes url-encoded, with + for spaces
            Assert.Equal("can't install cert and key on Windows", answer["errorMessage"].ToString().Replace('+', ' '));
        }

        [Fact]
        public void Commands_7_and_9_write_the_validation_file_and_the_certificate_on_this_machine()
        {
            Assert.Equal("0", Run("7", "path", "~/Pelrevo_AI/dcv/", "md5", "abc123", "sha1", "def456")["errorCode"]);
            // the lower-case md5 abc123 gives the file name ABC123.txt; here the lines are joined
            // with \r\n and the text has no final line break
            Assert.Equal("def456\r\nvendor-ca.example", File.ReadAllText(Desktop + "/Pelrevo_AI/dcv/ABC123.txt"));

            Run("4", "domain", "www.local.example", "order", "4004", "subject", "/CN=www.local.example");
            // deleted first, so the zip checked below is the one command 9 writes
            File.Delete(Desktop + "/Pelrevo_AI/local/4004.zip");
            Assert.Equal("0", Run("9", "sid", "1", "order", "4004", "certpath", "~/Pelrevo_AI/local/4004.zip")["errorCode"]);
            Assert.Contains("www_local_example.crt", AgentFixture.Shell("unzip -l " + Desktop + "/Pelrevo_AI/local/4004.zip"));
        }

        [Fact]
        public void Commands_11_and_12_read_the_certificates_of_https_hosts()
        {
            // a self-signed certificate valid for one day; openssl's progress output on stderr is
            // discarded
            AgentFixture.Shell("openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=host.local.example -keyout /tmp/host.key -out /tmp/host.crt 2> /dev/null");
            var servers = new[] { "127.0.0.2", "127.0.0.3" }.Select(ip => Process.Start(new ProcessStartInfo("openssl",
                "s_server -quiet -www -accept " + ip + ":443 -cert /tmp/host.crt -key /tmp/host.key") { UseShellExecute = false, RedirectStandardOutput = true })).ToList();
            try
            {
                // gives both servers time to start listening before the scan
                System.Threading.Thread.Sleep(1000);
                // command 11 scans from ip_from to ip_to inclusive; each entry is address,flag,
                // with 1 where a certificate was read
                Assert.Equal("127.0.0.2,1;127.0.0.3,1;127.0.0.4,0;", AgentFixture.Run("command=11&ip_from=127.0.0.2&ip_to=127.0.0.4")["list"]);
                Hashtable answer = AgentFixture.Run("command=12&source_ip=127.0.0.3");
                // compared with line breaks removed, so the answer's line breaks don't matter
                Assert.Equal(File.ReadAllText("/tmp/host.crt").Replace("\n", ""), answer["cert"].ToString().Replace("\n", ""));
                // 8 when no certificate can be read at the address
                Assert.Equal("8", AgentFixture.Run("command=12&source_ip=127.0.0.9")["errorCode"]);
            }
            finally
            {
                // the servers are killed even when an assertion fails, so their ports are free for
                // a later run
                servers.ForEach(p => p.Kill());
            }
        }
    }
}
