using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Common_Tools;

namespace Agent_App
{
    //registers this agent's uid with the S3 account: Yes when registered, No on Exit
    public partial class Reg_agent : Form
    {
        private string salt;

        public Reg_agent(string salt)
        {
            InitializeComponent();
            this.salt = salt;
        }

        private void bt_register_Click(object sender, EventArgs e)
        {
            string password;
            using (SHA256 sha = SHA256.Create())
            {
                password = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + tb_password.Text)));
            }
            Hashtable res_map = SSL_Tools.PostRequest("&login=" + Uri.EscapeDataString(tb_login.Text) + "&password=" + Uri.EscapeDataString(password) +
                "&salt=" + Uri.EscapeDataString(salt), SSL_Tools.ccp_url + "/ws/register");
            if ("0".Equals(res_map["errorCode"]))
            {
                Form1.console.WriteToLog("Agent registered");
                DialogResult = DialogResult.Yes;
                return;
            }
            lb_message.Text = (res_map["errorMessage"] ?? "Error " + res_map["errorCode"]).ToString().Replace('+', ' ');
            Form1.console.WriteToLog("Registration error: " + lb_message.Text);
        }
    }
}
