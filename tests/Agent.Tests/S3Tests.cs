using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Agent_App;
using Common_Tools;
using Microsoft.Win32;
using Xunit;

namespace Agent.Tests
{
    //the jobs that talk to the S3 control panel (stubs/ccp)
    [Collection("Agent")]
    public class S3Tests
    {
        private AgentFixture agent;

        public S3Tests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void Polled_commands_are_answered_with_their_trid_and_unknown_ones_with_error_3()
        {
            Hashtable answer = AgentFixture.Run("command=99&ip_from=x");
            Assert.Equal("99", answer["command"]);
            Assert.Equal("3", answer["errorCode"]);
            Assert.Equal("unknown command", answer["errorMessage"]);
        }

        //Service mode: the polling loop that held the command mutex over several requests lets it go to the service
        [Fact]
        public void In_service_mode_the_command_mutex_is_released_for_the_service()
        {
            AgentFixture.Run("command=14");
            AgentFixture.Run("command=14");
            Mutex mutex = (Mutex)typeof(Form1).GetField("mutex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent.Form);
            bool taken = false;
            Commands.mode = 1;
            try
            {
                taken = mutex.WaitOne(30000);
                Assert.True(taken, "the service takes the command mutex");
            }
            finally
            {
                if (taken)
                    mutex.ReleaseMutex();
                Commands.mode = 0;
            }
            Assert.Equal("0", AgentFixture.Run("command=14")["errorCode"]);
        }

        [Fact]
        public void New_uid_gets_403_and_is_registered_through_the_Reg_agent_dialog()
        {
            AgentFixture.NewUid();
            Assert.Equal("403", SSL_Tools.PostRequest("", SSL_Tools.ccp_url + "/ws/commandrequest")["errorCode"]);
            AgentFixture.Wait(() => AgentFixture.OpenForm<Reg_agent>() != null, 30);
            Reg_agent dialog = AgentFixture.OpenForm<Reg_agent>();

            AgentFixture.Fill(dialog, AgentFixture.Login, "wrong");
            Assert.Equal("Wrong login or password", dialog.Controls.Find("lb_message", true)[0].Text);
            Assert.True(dialog.Visible);

            AgentFixture.Fill(dialog, AgentFixture.Login, AgentFixture.Password);
            AgentFixture.Wait(agent.Registered, 30);
            Assert.Equal("0", AgentFixture.Run("command=14")["errorCode"]);
        }

        [Fact]
        public void Ssh_keys_come_from_the_S3_server()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Pelrevo\Agent"))
            {
                key.DeleteValue("ssh-id", false);
                key.DeleteValue("ssh-public", false);
            }
            Remote_Server_Tools.key_data = null;
            agent.Form.Invoke((Action)(() => agent.MenuItem("Set SSH keys").Visible = true));

            agent.SetKeysFromS3();
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", Encoding.ASCII.GetString(Remote_Server_Tools.key_data));
            byte[] pub = (byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "ssh-public", null);
            Assert.StartsWith("ssh-rsa ", Encoding.ASCII.GetString(pub));
        }

        [Fact]
        public void Command_15_updates_the_agent_from_the_bundle_and_restarts_it()
        {
            string probe = Path.Combine(AgentFixture.AppDir, "S3_Update_Probe.dll");
            File.WriteAllText(Path.Combine(AgentFixture.BundleDir, "S3_Update_Probe.dll"), "new");
            File.WriteAllText(probe, "old");
            AgentFixture.Post(AgentFixture.CcpUrl + "/queue", "command=15&upToDateStatus=1");
            AgentFixture.Wait(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "Information"), 30);
            AgentFixture.Click(Application.OpenForms.Cast<Form>().First(f => f.Visible && f.Text == "Information"), "Yes");

            AgentFixture.Wait(() => agent.Form.IsDisposed, 30);
            string[] backups = Directory.GetFiles(AgentFixture.AppDir, "S3_Update_Probe.dll_*");
            try
            {
                Assert.Equal("new", File.ReadAllText(probe));
                Assert.Equal("old", File.ReadAllText(backups.Single()));
            }
            finally
            {
                foreach (string file in backups.Concat(new[] { probe }))
                    File.Delete(file);
                agent.Start();
            }
        }

        [Fact]
        public void Unreachable_server_answers_error_minus_1_without_a_throw()
        {
            Hashtable answer = SSL_Tools.PostRequest("&a=b", "http://127.0.0.1:1/ws/commandrequest");
            Assert.Equal("-1", answer["errorCode"]);
            Assert.DoesNotContain(" ", answer["errorMessage"].ToString());
        }

        [Fact]
        public void Answers_are_split_on_the_first_equals_sign_and_unescaped()
        {
            Hashtable map = new Hashtable();
            SSL_Tools.parseResponce("errorCode=0&cert=a=b%3D&sum=1+2%2B3&novalue&empty=", map);
            Assert.Equal("a=b=", map["cert"]);
            Assert.Equal("1+2+3", map["sum"]);
            Assert.Equal("", map["empty"]);
            Assert.False(map.ContainsKey("novalue"));
        }
    }
}
