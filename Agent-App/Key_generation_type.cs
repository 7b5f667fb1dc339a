using System.Windows.Forms;

namespace Agent_App
{
    //how to set the SSH keys: Yes - from two key files, No - generate on a remote Linux server, OK - from the S3 server
    public partial class Key_generation_type : Form
    {
        public Key_generation_type()
        {
            InitializeComponent();
        }
    }
}
