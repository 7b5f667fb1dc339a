using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Agent_App;
using Common_Tools;
using Microsoft.Win32;
using Xunit;

namespace Agent.Tests
{
    //the remote Linux server that .ci/linux_server.sh starts: OpenSSH on 127.0.0.1:2222 for s3test
    [Collection("Agent")]
    public class LinuxTests
    {
        private const string Host = "127.0.0.1";
        private const string Home = "/home/s3test";
        /// <summary>
        /// the one fixture shared by the collection; the form, registry and servers.conf persist
        /// from test to test
        /// </summary>
        private AgentFixture agent;

        public LinuxTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        //Server > Add remote server, as a user adds the Linux server
        private void Server()
        {
            // 1 is the available state, the same one Item(Host).ImageIndex shows
            if (Commands.servers_available.ContainsKey(Host) && Commands.servers_available[Host] == 1)
                return;
            // keys come from the control panel the first time only; later tests reuse key_data
            if (Remote_Server_Tools.key_data == null)
                agent.SetKeysFromS3();
            agent.ClickMenu("Server", "Add remote server");
            Connect("2222");
            // the agent confirms the added server with a message box, and its handler doesn't
            // finish until OK is clicked
            AgentFixture.AnswerMessageBox("OK");
            // the server shows available only after the connection is made
            AgentFixture.Wait(() => Commands.servers_available[Host] == 1, 30);
        }

        //the SSH connection dialog, answered with the test user
        private static void Connect(string port)
        {
            SSH_Connection_Form dialog = AgentFixture.WaitForm<SSH_Connection_Form>();
            // the fields are filled on the dialog's UI thread; OK is clicked afterwards in a
            // separate Invoke
            dialog.Invoke((Action)(() =>
            {
                dialog.tb_server.Text = Host;
                dialog.tB_port.Text = port;
                dialog.tb_user.Text = "s3test";
                dialog.tb_pass.Text = "s3test-pass";
            }));
            AgentFixture.Click(dialog, "OK");
        }

        //this process's SSH connections to the server
        private static int Connections()
        {
            // ss lists established TCP connections to port 2222 without a header, with their
            // processes, and grep -c counts those of this process; it prints 0 when there are
            // none, and int.Parse accepts the trailing newline
            return int.Parse(AgentFixture.Shell("ss -Htnp state established '( dport = :2222 )' | grep -c pid=" + System.Diagnostics.Process.GetCurrentProcess().Id));
        }

        private static Hashtable Run(string command, params string[] pairs)
        {
            string data = "command=" + command + "&ip=" + Host;
            for (int i = 0; i < pairs.Length; i += 2)
                data += "&" + pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1]);
            return AgentFixture.Run(data);
        }

        private ListViewItem Item(string server)
        {
            // the ListView is read on the UI thread; null when no row has this text
            return (ListViewItem)agent.Form.Invoke((Func<ListViewItem>)(() => agent.Form.lv_servers.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == server)));
        }

        //a CSR made and renamed on the server (commands 4 and 8): the stand-in issues its certificate for the order
        private static Hashtable Csr(string order, string domain = "www.example.com")
        {
            // the CSR names both hosts as DNS alternative names; command 8 must answer 0 before
            // the key can be used by command 5
            Hashtable answer = Run("4", "domain", domain, "order", order, "subject", "/C=US/O=Example/CN=" + domain,
                "altNames", "DNS:" + domain + ",DNS:example.com");
            Assert.Equal("0", Run("8", "domain", domain, "order", order)["errorCode"]);
            return answer;
        }

        [Fact]
        public void Linux_server_is_added_with_its_key_once_and_shows_available()
        {
            Server();
            // the public key as stored in the registry, trimmed so it compares with a line of
            // authorized_keys
            string pub = Encoding.ASCII.GetString((byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", null)).Trim();
            string authorized = File.ReadAllText(Home + "/.ssh/authorized_keys");
            // exactly one line, so adding a server doesn't append the same key twice
            Assert.Equal(1, authorized.Split('\n').Count(l => l.Trim() == pub));
            // servers.conf keeps one line per server: address, user and port
            Assert.Contains("127.0.0.1 s3test 2222", File.ReadAllText(Path.Combine(AgentFixture.AppDir, "servers.conf")));
            // image 1 is the available state
            Assert.Equal(1, Item(Host).ImageIndex);

            //the same server again: only the warning
            ToolStripItem add = agent.MenuItem("Server", "Add remote server");
            // set only after PerformClick returns, that is, once the whole add handler has
            // finished, including any message box it showed
            var added = new System.Threading.ManualResetEvent(false);
            agent.Form.BeginInvoke((Action)(() => { add.PerformClick(); added.Set(); }));
            SSH_Connection_Form again = AgentFixture.WaitForm<SSH_Connection_Form>();
            // only the address is filled; a server already listed is rejected before any
            // connection is tried
            again.Invoke((Action)(() => again.tb_server.Text = Host));
            AgentFixture.Click(again, "OK");
            AgentFixture.AnswerMessageBox("OK");
            // after the single warning is answered the handler must return; a second message box
            // would leave added unset until the timeout
            Assert.True(added.WaitOne(30000), "no other message");
            Assert.Equal(1, File.ReadAllLines(Path.Combine(AgentFixture.AppDir, "servers.conf")).Count(l => l.Trim() == "127.0.0.1 s3test 2222"));

            //no public key to copy: the clients that connected are let go
            object pub_key = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", null);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Pelrevo\Agent", true))
                key.DeleteValue("ssh-public");
            try
            {
                int before = Connections();
                // without a public key the copy fails, and the unchanged count shows the SSH
                // connections it opened were closed again
                Assert.False(Remote_Server_Tools.ssh_copy_id(Host, 2222, "s3test", "s3test-pass"));
                Assert.Equal(before, Connections());
            }
            finally
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", pub_key, RegistryValueKind.Binary);
            }
        }

        [Fact]
        public void Windows_server_is_added_not_reachable_here_and_removed_from_the_list()
        {
            // the local entry is set to 10 and checked afterwards, so adding a Windows server
            // can't overwrite this machine's IIS version
            int local_iis = IIS_Tools.iis_ver_major["local"];
            IIS_Tools.iis_ver_major["local"] = 10; //this machine's IIS keeps its version beside the remote server's
            try
            {
                agent.ClickMenu("Server", "Add remote server");
                SSH_Connection_Form dialog = AgentFixture.WaitForm<SSH_Connection_Form>();
                dialog.Invoke((Action)(() =>
                {
                    // the .invalid top-level domain is reserved and never resolves, so the server
                    // stays unreachable
                    dialog.tb_server.Text = "winserver.invalid";
                    ((RadioButton)dialog.Controls.Find("rb_win", true)[0]).Checked = true;
                }));
                AgentFixture.Click(dialog, "OK");
                // image 0 is the unreachable state; the row exists and servers.conf is written
                // even so
                AgentFixture.Wait(() => Item("winserver.invalid") != null && Item("winserver.invalid").ImageIndex == 0, 30);
                Assert.Contains("winserver.invalid", File.ReadAllText(Path.Combine(AgentFixture.AppDir, "servers.conf")));
                Assert.Equal(10, IIS_Tools.iis_ver_major["local"]);
                // -1 is the version recorded for a Windows server that couldn't be reached
                Assert.Equal(-1, IIS_Tools.iis_ver_major["winserver.invalid"]);
            }
            finally
            {
                IIS_Tools.iis_ver_major["local"] = local_iis;
            }

            agent.Form.Invoke((Action)(() =>
            {
                // selecting and clicking happen in one Invoke, so the first context menu item acts
                // on this row
                Item("winserver.invalid").Selected = true;
                agent.Form.lv_servers.ContextMenuStrip.Items[0].PerformClick();
            }));
            Assert.DoesNotContain("winserver.invalid", File.ReadAllText(Path.Combine(AgentFixture.AppDir, "servers.conf")));
            // removed from both servers.conf and the in-memory server list
            Assert.False(Commands.servers.ContainsKey("winserver.invalid"));
        }

        [Fact]
        public void Linux_server_removed_from_the_list_is_disconnected()
        {
            Server();
            string conf = Path.Combine(AgentFixture.AppDir, "servers.conf");
            string servers = File.ReadAllText(conf);
            // SSHclients is keyed by the server address
            Assert.True(Remote_Server_Tools.SSHclients[Host].IsConnected);
            int before = Connections();
            try
            {
                agent.Form.Invoke((Action)(() =>
                {
                    Item(Host).Selected = true;
                    agent.Form.lv_servers.ContextMenuStrip.Items[0].PerformClick();
                }));
                Assert.DoesNotContain(Host, File.ReadAllText(conf));
                // removing the row disconnects exactly one SSH connection of this process
                Assert.Equal(before - 1, Connections());
            }
            finally
            {
                // servers.conf is put back and re-read on the UI thread, so later tests find the
                // server listed again
                File.WriteAllText(conf, servers);
                agent.Form.Invoke((Action)(() => Commands.readServerList()));
            }
        }

        [Fact]
        public void Keys_generated_on_the_remote_server_are_stored()
        {
            byte[] old_id = Remote_Server_Tools.key_data;
            object old_pub = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", null);
            // SetKeysFromS3 waits for this entry to be hidden once keys are loaded, so it is made
            // visible again before it is clicked
            agent.Form.Invoke((Action)(() => agent.MenuItem("Set SSH keys").Visible = true));
            agent.ClickMenu("Set SSH keys");
            AgentFixture.Click(AgentFixture.WaitForm<Key_generation_type>(), "Generate keys on a remote Linux server");
            Connect("40022"); //a port above 32767
            AgentFixture.AnswerMessageBox("OK");
            // a new key replaces the old one in memory, in the registry's ssh-id value, and as PEM
            // text
            Assert.NotEqual(old_id, Remote_Server_Tools.key_data);
            byte[] id = (byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-id", null);
            Assert.Equal(id, Remote_Server_Tools.key_data);
            Assert.Contains("PRIVATE KEY", Encoding.ASCII.GetString(id));
            // the generated public key file is left in the remote user's Pelrevo_AI/tmp directory
            Assert.NotEmpty(Directory.GetFiles(Home + "/Pelrevo_AI/tmp", "agent_sshkey*.pub"));
            // not in a finally block, so a failed assertion above leaves the new keys in place
            Restore(old_id, old_pub);
        }

        [Fact]
        public void Command_1_lists_the_server_and_asks_for_keys_once_they_are_removed()
        {
            Server();
            Hashtable answer = AgentFixture.Run("command=1");
            Assert.Contains("127.0.0.1,1,0;", answer["list"].ToString());
            Assert.False(answer.ContainsKey("ssh_keys"));

            byte[] id = Remote_Server_Tools.key_data;
            object pub = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", null);
            string conf = Path.Combine(AgentFixture.AppDir, "servers.conf");
            string servers = File.ReadAllText(conf);
            File.AppendAllText(conf, "192.0.2.10 s3test 2222\n"); //a Linux server that has no SSH client yet
            try
            {
                // Invoke waits for the click handler, which works here only as long as the handler
                // opens no modal dialog
                agent.Form.Invoke((Action)(() => agent.MenuItem("File", "Remove SSH keys").PerformClick()));
                Assert.Null(Remote_Server_Tools.key_data);
                Assert.Null(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-id", null));
                // the appended server shows in the list after the click, so the click rebuilt the
                // list from servers.conf
                Assert.NotNull(Item("192.0.2.10"));
                // with the keys gone, command 1 reports ssh_keys as 0
                Assert.Equal("0", AgentFixture.Run("command=1")["ssh_keys"]);
            }
            finally
            {
                Restore(id, pub);
                File.WriteAllText(conf, servers);
                agent.Form.Invoke((Action)(() => Commands.readServerList()));
            }
        }

        private static void Restore(byte[] id, object pub)
        {
            // key_data is restored even when it was null, but the registry is rewritten only when
            // there was a key to write
            Remote_Server_Tools.key_data = id;
            if (id == null)
                return;
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-id", id, RegistryValueKind.Binary);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", pub, RegistryValueKind.Binary);
        }

        [Fact]
        public void Command_10_tells_the_server_is_reachable_with_its_os()
        {
            Server();
            // state 1 is reachable; the OS details come back only when osinfo=1 is sent
            Hashtable answer = Run("10");
            Assert.Equal("1", answer["state"]);
            Assert.False(answer.ContainsKey("osinfo"));
            // PRETTY_NAME is a field of the os-release file, so the answer carries that file's
            // text
            Assert.Contains("PRETTY_NAME", Run("10", "osinfo", "1")["osinfo"].ToString());
        }

        [Fact]
        public void Command_2_lists_the_apache_nginx_and_tomcat_sites()
        {
            Server();
            // each entry is name,binding,aliases; one per site and binding, read from the Apache,
            // Nginx and Tomcat configurations
            string sites = Run("2")["sites"].ToString();
            Assert.Contains("www.example.com,*:80,;", sites);
            Assert.Contains("www.example.com,*:443,example.com;", sites);
            Assert.Contains("shop.example.com,443,www.shop.example.com;", sites);
            Assert.Contains("blog.example.com,443,www.blog.example.com;", sites);
            Assert.Contains("TomcatSite1,*:8443,;", sites);
            Assert.Contains("api.example.com,*:8444,;", sites);
            // no site listens on port 8080, so no entry may name it
            Assert.DoesNotContain(":8080", sites);
        }

        [Fact]
        public void Command_3_gives_a_sites_files_with_their_writable_flags_and_9_for_an_unknown_binding()
        {
            Server();
            Hashtable answer = Run("3", "domain", "www.example.com", "binding", "*:443");
            // each entry is field,path,flag, and flag 1 means the file or directory is writable by
            // the SSH user
            Assert.Equal("DocumentRoot," + Home + "/www/example,1;SSLCertificateFile," + Home + "/ssl/example.crt,1;SSLCertificateKeyFile," + Home +
                "/ssl/example.key,1;SSLCertificateChainFile," + Home + "/ssl/chain.crt,1;", answer["list"]);
            // 9 is the answer for a binding the site doesn't have
            Assert.Equal("9", Run("3", "domain", "www.example.com", "binding", "*:8080")["errorCode"]);

            // the document root becomes root-owned, with group s3test and mode 775, so s3test can
            // write it only through group membership; s3test is also put in a second group
            AgentFixture.Shell("groupadd -f s3extra; usermod -aG s3extra s3test; chown root:s3test " + Home + "/www/example; chmod 775 " + Home + "/www/example");
            try
            {
                // the flag stays 1 when the write right comes from the group
                Assert.StartsWith("DocumentRoot," + Home + "/www/example,1;", Run("3", "domain", "www.example.com", "binding", "*:443")["list"].ToString());
            }
            finally
            {
                // restores the owner and mode from before the test
                AgentFixture.Shell("chown s3test:s3test " + Home + "/www/example; chmod 755 " + Home + "/www/example");
            }
        }

        [Fact]
        public void Command_4_makes_a_csr_with_and_without_alt_names_and_command_8_renames_it()
        {
            Server();
            // no altNames are sent, so the CSR must carry no alternative names
            Hashtable plain = Run("4", "domain", "plain.example.com", "order", "2001", "subject", "/C=US/O=Example/CN=plain.example.com");
            Assert.Equal("0", plain["errorCode"]);
            string dir = Home + "/Pelrevo_AI/plain.example.com/key/";
            // before command 8 the key is kept with a _temp suffix after the order number
            Assert.True(File.Exists(dir + "plain.example.com.key2001_temp"));
            File.WriteAllText("/tmp/plain.csr", plain["csr"].ToString());
            Assert.DoesNotContain("Subject Alternative Name", AgentFixture.Shell("openssl req -noout -text -in /tmp/plain.csr"));

            Assert.Equal("0", Run("8", "domain", "plain.example.com", "order", "2001")["errorCode"]);
            // command 8 drops the suffix and writes the CSR beside the key, both named domain +
            // kind + order, for example plain.example.com.csr2001
            Assert.True(File.Exists(dir + "plain.example.com.key2001") && File.Exists(dir + "plain.example.com.csr2001"));

            File.WriteAllText("/tmp/alt.csr", Csr("2002")["csr"].ToString());
            string text = AgentFixture.Shell("openssl req -noout -text -in /tmp/alt.csr");
            Assert.Contains("DNS:www.example.com, DNS:example.com", text);
            Assert.Contains("CN = www.example.com", text);

            // a domain name that isn't a host name and a negative order still give files named the
            // same way, here MultiDomain_-999999.key-999999
            Run("4", "domain", "MultiDomain_-999999", "order", "-999999", "subject", "/CN=multi.example.com");
            Assert.Equal("0", Run("8", "domain", "MultiDomain_-999999", "order", "-999999")["errorCode"]);
            Assert.True(File.Exists(Home + "/Pelrevo_AI/MultiDomain_-999999/key/MultiDomain_-999999.key-999999"));
        }

        [Fact]
        public void Command_5_installs_the_apache_certificate_key_and_chain_with_backups()
        {
            Server();
            Csr("3001");
            Hashtable answer = Run("5", "domain", "www.example.com", "cn", "www.example.com", "order", "3001", "sid", "1",
                "certpath", Home + "/ssl/example.crt", "keypath", Home + "/ssl/example.key", "chainpath", Home + "/ssl/chain.crt");
            Assert.Equal("0", answer["errorCode"]);
            // the installed certificate is the one issued for order 3001
            Assert.Contains("CN = Stand-in Intermediate CA", AgentFixture.Shell("openssl x509 -noout -issuer -in " + Home + "/ssl/example.crt"));
            // equal moduli show the installed certificate belongs to the installed key
            Assert.Equal(AgentFixture.Shell("openssl x509 -noout -modulus -in " + Home + "/ssl/example.crt"), AgentFixture.Shell("openssl rsa -noout -modulus -in " + Home + "/ssl/example.key"));
            string chain = File.ReadAllText(Home + "/ssl/chain.crt");
            Assert.Equal(2, chain.Split(new[] { "BEGIN CERTIFICATE" }, StringSplitOptions.None).Length - 1);
            // 25 is the length of -----END CERTIFICATE-----, so this cuts out the first
            // certificate of the chain
            File.WriteAllText("/tmp/chain_first.crt", chain.Substring(0, chain.IndexOf("-----END CERTIFICATE-----") + 25));
            Assert.Contains("Stand-in Intermediate CA", AgentFixture.Shell("openssl x509 -noout -subject -in /tmp/chain_first.crt"));
            // the old chain.crt was kept as a backup with a bak_ suffix before it was replaced
            Assert.NotEmpty(Directory.GetFiles(Home + "/ssl", "chain.crt.bak_*"));

            Csr("3007");
            string temp = Home + "/Pelrevo_AI/temp/www.example.com_3007.crt";
            // the key directory has a space in its name and belongs to s3test; the key path below
            // starts with ~ and sends no chainpath
            AgentFixture.Shell("mkdir -p '" + Home + "/ssl/site keys'; chown s3test '" + Home + "/ssl/site keys'");
            answer = Run("5", "domain", "www.example.com", "cn", "www.example.com", "order", "3007", "sid", "1",
                "certpath", temp, "keypath", "~/ssl/site keys/example.key");
            Assert.Equal("0", answer["errorCode"]);
            // the certificate is written to the temp path given as certpath
            Assert.Contains("CN = www.example.com", AgentFixture.Shell("openssl x509 -noout -subject -in " + temp));
            Assert.True(File.Exists(Home + "/ssl/site keys/example.key"));
        }

        [Fact]
        public void Command_5_installs_the_tomcat_keystore()
        {
            Server();
            Csr("3002");
            // for a Tomcat site certpath names the keystore, and chainpath carries the connector
            // binding *:8443
            Hashtable answer = Run("5", "domain", "TomcatSite1", "cn", "www.example.com", "order", "3002", "sid", "1",
                "certpath", Home + "/tomcat9/conf/keystore.jks", "chainpath", "*:8443");
            Assert.Equal("0", answer["errorCode"]);
            // the keystore is opened with the password that server.xml gives for it
            Assert.Contains("CN=www.example.com", AgentFixture.Shell("keytool -list -v -keystore " + Home + "/tomcat9/conf/keystore.jks -storepass changeit"));
            // the keystore was backed up before it was changed
            Assert.NotEmpty(Directory.GetFiles(Home + "/tomcat9/conf", "keystore.jks.bak_*"));
        }

        [Fact]
        public void Command_5_refuses_without_certpath_without_key_and_with_a_foreign_key()
        {
            Server();
            // shared by the three requests: chainpath is a binding and no certpath is given
            string[] common = { "domain", "www.example.com", "cn", "www.example.com", "sid", "1", "chainpath", "*:443" };
            // 3 when no certpath is sent
            Assert.Equal("3", Run("5", common.Concat(new[] { "order", "3003" }).ToArray())["errorCode"]);

            // command 8 isn't run, so the key keeps its _temp name and no key exists under the
            // final name
            Run("4", "domain", "www.example.com", "order", "3004", "subject", "/CN=www.example.com");
            // 255 when the key for the order isn't found
            Assert.Equal("255", Run("5", common.Concat(new[] { "order", "3004", "certpath", Home + "/ssl/other.crt" }).ToArray())["errorCode"]);

            Csr("3005");
            // a fresh key under the final name, one that doesn't belong to the issued certificate
            AgentFixture.Shell("openssl genrsa -out " + Home + "/Pelrevo_AI/www.example.com/key/www.example.com.key3005 2048");
            // 254 when the key doesn't match the certificate
            Assert.Equal("254", Run("5", common.Concat(new[] { "order", "3005", "certpath", Home + "/ssl/other.crt" }).ToArray())["errorCode"]);
        }

        [Fact]
        public void Command_7_writes_the_validation_file_and_command_9_downloads_the_certificate()
        {
            Server();
            // a path starting with ~ is resolved in the remote user's home; the directory doesn't
            // exist beforehand
            Assert.Equal("0", Run("7", "path", "~/www/example/.well-known/pki-validation", "md5", "ABC123", "sha1", "def456")["errorCode"]);
            // the file is named after the md5 value and holds the sha1 value, then a fixed second
            // line, each ending in \n
            Assert.Equal("def456\ncomodoca.com\n", File.ReadAllText(Home + "/www/example/.well-known/pki-validation/ABC123.txt"));

            Csr("3006");
            Assert.Equal("0", Run("9", "sid", "1", "order", "3006", "certpath", "~/ssl/3006.zip")["errorCode"]);
            // the zip names the certificate file after the common name, with dots as underscores
            Assert.Contains("www_example_com.crt", AgentFixture.Shell("unzip -l " + Home + "/ssl/3006.zip"));
        }
    }
}
