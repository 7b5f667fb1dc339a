/*
 * One xUnit collection fixture is shared by every test class in the "Agent" collection. It writes
 * this machine's IIS and Tomcat configuration and environment variables, empties servers.conf and
 * writes alt_server_path.conf beside the test assembly, and points SSL_Tools at CcpUrl. It then
 * starts Form1 on its own STA thread and registers the agent. Tests drive the UI through the
 * Invoke and BeginInvoke helpers below and poll with Wait, which fails the test once its time runs
 * out. Run posts a command to /queue and polls /responses/<trid> until the agent's answer is
 * there. Dispose deletes only the two conf files.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agent_App;
using Common_Tools;
using Microsoft.Win32;
using Xunit;

namespace Agent.Tests
{
    //the agent as Program.Main starts it, polling the S3 stand-in that .ci/run starts (stubs/ccp)
    public class AgentFixture : IDisposable
    {
        public const string CcpUrl = "http://127.0.0.1:8443";
        public const string Login = "agent@example.com";
        public const string Password = "secret";
        public const string BundleDir = "/tmp/s3_bundle";
        /// <summary>
        /// the directory of the entry assembly; the fixture writes servers.conf and
        /// alt_server_path.conf here and Dispose deletes them from here
        /// </summary>
        public static readonly string AppDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// assigned on the UI thread inside Start and null until the first Start, which is how
        /// Start tells a first start from a restart
        /// </summary>
        public Form1 Form;

        public const string Windir = "/tmp/s3_windir";
        public const string CatalinaHome = "/tmp/s3_tomcat";

        //this machine's IIS (the ServerManager stand-in's applicationHost.config under %windir%) and Tomcat (CATALINA_HOME)
        private static void LocalServers()
        {
            // written before Start runs, so the files and variables exist by the time the agent
            // starts
            Directory.CreateDirectory(Windir + "/System32/inetsrv/config");
            Directory.CreateDirectory(Windir + "/inetpub/wwwroot");
            File.WriteAllText(Windir + "/System32/inetsrv/config/applicationHost.config",
                "<configuration><system.applicationHost><sites><site name=\"Default Web Site\" id=\"1\"><application path=\"/\">" +
                "<virtualDirectory path=\"/\" physicalPath=\"" + Windir + "/inetpub/wwwroot\" /></application><bindings>" +
                "<binding protocol=\"http\" bindingInformation=\"*:80:\" /><binding protocol=\"https\" bindingInformation=\"*:443:www.local.example\" " +
                "certificateHash=\"00\" certificateStoreName=\"MY\" /></bindings></site></sites></system.applicationHost></configuration>");
            // set for this process only, so the agent running in this process sees it and no other
            // process does
            Environment.SetEnvironmentVariable("windir", Windir);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\InetStp\Components", "Managementconsole", 1);

            Directory.CreateDirectory(CatalinaHome + "/conf");
            // two SSL connectors of different kinds: 8443 with a keystoreFile, and 8444 with an
            // SSLHostConfig holding a certificate and key file; LocalTests expects them as
            // TomcatSite1,*:8443 and api.local.example,*:8444
            File.WriteAllText(CatalinaHome + "/conf/server.xml", "<Server><Service name=\"Catalina\">" +
                "<Connector port=\"8443\" SSLEnabled=\"true\" keystoreFile=\"conf/keystore.jks\" keystorePass=\"changeit\" />" +
                "<Connector port=\"8444\" SSLEnabled=\"true\"><SSLHostConfig hostName=\"api.local.example\">" +
                "<Certificate certificateFile=\"conf/api.crt\" certificateKeyFile=\"conf/api.key\" /></SSLHostConfig></Connector></Service></Server>");
            Environment.SetEnvironmentVariable("CATALINA_HOME", CatalinaHome);
        }

        public AgentFixture()
        {
            LocalServers();
            // an empty file, so the agent starts with no remote servers listed
            File.WriteAllText(Path.Combine(AppDir, "servers.conf"), "");
            File.WriteAllText(Path.Combine(AppDir, "alt_server_path.conf"), "<server 127.0.0.1>\nApachePath ~/apache2\nNginxPath ~/nginx\n</server>\n");
            // both addresses point at the same local server, so registration and commands go to
            // one place
            SSL_Tools.ccp_url = SSL_Tools.sasp_url = CcpUrl;
            ServicePointManager.DefaultConnectionLimit = 20; //the tests' own requests beside the agent's long poll, in one process
            Start();
        }

        //a restart in this process takes a new uid: the command mutex, named after the uid, stays with the stopped agent's thread
        public void Start()
        {
            // on a restart the old uid is dropped before the new form is made
            if (Form != null)
                NewUid();
            // cleared so a restarted agent doesn't carry server entries over from the stopped one
            Commands.servers.Clear();
            var ready = new ManualResetEvent(false);
            // parse_args runs before Form1 is built, so the --console setting is in place when the
            // form's constructor runs
            var ui = new Thread(() =>
            {
                Commands.parse_args(new[] { "--console" });
                Form = new Form1();
                // Shown fires only once the message loop is running, so ready means the form can
                // take Invoke calls
                Form.Shown += (s, e) => ready.Set();
                Application.Run(Form);
            });
            // Windows Forms needs a single-threaded apartment for its UI thread
            ui.SetApartmentState(ApartmentState.STA);
            // a background thread, so the message loop never keeps the test process alive after
            // the tests end
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(30000), "Form1 shown");
            Register();
        }

        //answers the Reg_agent dialog that the agent shows for an unregistered uid, until the control panel knows it
        public void Register()
        {
            // an agent whose uid is already registered never shows the dialog, so the wait ends on
            // whichever comes first
            Wait(() => Registered() || OpenForm<Reg_agent>() != null, 30);
            Reg_agent dialog = OpenForm<Reg_agent>();
            if (dialog != null)
                Fill(dialog, Login, Password);
            // the dialog's click only sends the request; this waits until the form shows the
            // registered agent
            Wait(Registered, 30);
        }

        public static void NewUid()
        {
            // removes the stored uid; OpenSubKey returns null if the key is absent, and
            // DeleteValue throws if the value is absent, so this needs a registered agent
            Registry.CurrentUser.OpenSubKey(@"Software\Pelrevo\Agent", true).DeleteValue("uid");
            // resets the private static field Uid through reflection; if the field name no longer
            // matches, GetField returns null and SetValue throws
            typeof(SSL_Tools).GetField("Uid", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public bool Registered()
        {
            // for example, with uid 42 the agent counts as registered once tb_ass_num reads "Agent
            // 42"
            return Form.tb_ass_num.Text == "Agent " + SSL_Tools.uid;
        }

        public static void Fill(Reg_agent dialog, string login, string password)
        {
            // Invoke runs the block on the dialog's UI thread and waits until the register click
            // handler returns
            dialog.Invoke((Action)(() =>
            {
                // Find with true also searches nested containers; [0] throws when no control has
                // that name
                dialog.Controls.Find("tb_login", true)[0].Text = login;
                dialog.Controls.Find("tb_password", true)[0].Text = password;
                ((Button)dialog.Controls.Find("bt_register", true)[0]).PerformClick();
            }));
        }

        public static T OpenForm<T>() where T : Form
        {
            // the most recently opened form of type T that is still visible, or null when there is
            // none
            return Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
        }

        public ToolStripItem MenuItem(string menu, string item = null)
        {
            // the first MenuStrip on the form, then its top-level item with this exact text; First
            // throws when none matches
            ToolStripItem top = Form.Controls.OfType<MenuStrip>().First().Items.Cast<ToolStripItem>().First(i => i.Text == menu);
            // with no item name the top-level entry itself is returned
            return item == null ? top : ((ToolStripMenuItem)top).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item);
        }

        //a menu item that opens a dialog: clicked without waiting for it
        public void ClickMenu(string menu, string item = null)
        {
            ToolStripItem menu_item = MenuItem(menu, item);
            // BeginInvoke returns at once; Invoke would block the test thread until the modal
            // dialog the click opens is closed, and the test must answer that dialog itself
            Form.BeginInvoke((Action)(() => menu_item.PerformClick()));
        }

        //File > Set SSH keys > from the S3 server
        public void SetKeysFromS3()
        {
            ClickMenu("Set SSH keys");
            // the dialog appears asynchronously because ClickMenu doesn't wait for the menu
            // handler
            Click(WaitForm<Key_generation_type>(), "Get keys from the S3 server");
            // done once a key is loaded and the menu entry has been hidden
            Wait(() => Remote_Server_Tools.key_data != null && !MenuItem("Set SSH keys").Visible, 30);
        }

        public static T WaitForm<T>() where T : Form
        {
            Wait(() => OpenForm<T>() != null, 30);
            // looked up again after the wait, so a form that closes in between can still give null
            return OpenForm<T>();
        }

        public static void AnswerMessageBox(string button)
        {
            // message boxes are found by type name, the most recent visible one
            Func<Form> box = () => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
            Wait(() => box() != null, 30);
            Click(box(), button);
        }

        public static void Click(Form form, string text)
        {
            // clicks the first button with exactly this text, on the form's UI thread; First
            // throws when no button matches, and Invoke waits for the click handler to return
            form.Invoke((Action)(() => form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick()));
        }

        public static void Wait(Func<bool> condition, int seconds)
        {
            // polls every 200 ms; with 30 seconds that is about 150 checks, and the assertion
            // fails the test at the first false check after the deadline
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }

        //queues a command on the stand-in and waits for the agent's answer
        public static Hashtable Run(string command, int seconds = 60)
        {
            // the queue answers with one name=value pair; Split('=')[1] takes the text after the
            // first '=', so "trid=17" gives "17"
            string trid = Post(CcpUrl + "/queue", command).Split('=')[1];
            Hashtable answer = new Hashtable();
            Wait(() =>
            {
                try
                {
                    // a WebException, such as an error status before the agent has answered, means
                    // not yet; parseResponce fills answer only once the download succeeds
                    SSL_Tools.parseResponce(new WebClient().DownloadString(CcpUrl + "/responses/" + trid), answer);
                    return true;
                }
                catch (WebException)
                {
                    return false;
                }
            }, seconds);
            // guards against reading another command's answer
            Assert.Equal(trid, answer["trid"]);
            return answer;
        }

        public static string Shell(string command)
        {
            // runs the command with bash -c; only double quotes are escaped, so bash still expands
            // $ and backticks inside it; stderr isn't redirected
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // stdout is read to the end before WaitForExit, so a child that fills the pipe can't
            // block the wait
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public static string Post(string url, string data)
        {
            using (var client = new WebClient())
            {
                // the body is sent as is, so data must already be url-encoded; LinuxTests and
                // LocalTests escape the values themselves
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString(url, data);
            }
        }

        public void Dispose()
        {
            // only the two conf files are removed; the environment variables, registry values and
            // /tmp directories stay
            File.Delete(Path.Combine(AppDir, "servers.conf"));
            File.Delete(Path.Combine(AppDir, "alt_server_path.conf"));
        }
    }

    /// <summary>
    /// every class marked [Collection("Agent")] gets this one fixture instance, and xUnit runs the
    /// tests of one collection one after another, never in parallel
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }
}
