using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agent_App;
using Common_Tools;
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
        public static readonly string AppDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        public Form1 Form;

        public AgentFixture()
        {
            File.WriteAllText(Path.Combine(AppDir, "servers.conf"), "");
            SSL_Tools.ccp_url = SSL_Tools.sasp_url = CcpUrl;
            Start();
        }

        public void Start()
        {
            Commands.servers.Clear();
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                Commands.parse_args(new[] { "--console" });
                Form = new Form1();
                Form.Shown += (s, e) => ready.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(30000), "Form1 shown");
            Register();
        }

        //answers the Reg_agent dialog that the agent shows for an unregistered uid, until the control panel knows it
        public void Register()
        {
            Wait(() => Registered() || OpenForm<Reg_agent>() != null, 30);
            Reg_agent dialog = OpenForm<Reg_agent>();
            if (dialog != null)
                Fill(dialog, Login, Password);
            Wait(Registered, 30);
        }

        public bool Registered()
        {
            return Form.tb_ass_num.Text == "Agent " + SSL_Tools.uid;
        }

        public static void Fill(Reg_agent dialog, string login, string password)
        {
            dialog.Invoke((Action)(() =>
            {
                dialog.Controls.Find("tb_login", true)[0].Text = login;
                dialog.Controls.Find("tb_password", true)[0].Text = password;
                ((Button)dialog.Controls.Find("bt_register", true)[0]).PerformClick();
            }));
        }

        public static T OpenForm<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
        }

        public static void Click(Form form, string text)
        {
            form.Invoke((Action)(() => form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick()));
        }

        public static void Wait(Func<bool> condition, int seconds)
        {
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
            string trid = Post(CcpUrl + "/queue", command).Split('=')[1];
            Hashtable answer = new Hashtable();
            Wait(() =>
            {
                try
                {
                    SSL_Tools.parseResponce(new WebClient().DownloadString(CcpUrl + "/responses/" + trid), answer);
                    return true;
                }
                catch (WebException)
                {
                    return false;
                }
            }, seconds);
            Assert.Equal(trid, answer["trid"]);
            return answer;
        }

        public static string Post(string url, string data)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString(url, data);
            }
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(AppDir, "servers.conf"));
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }
}
