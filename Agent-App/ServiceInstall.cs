using System.Windows.Forms;

namespace Agent_App
{
    //the account and start type of the Pelrevo_S3_Service
    public partial class ServiceInstall : Form
    {
        /// <summary>
        /// tb_user, tb_pass and cb_start_type are public so the opener reads them after OK.
        /// </summary>
        public ServiceInstall()
        {
            InitializeComponent();
        }
    }
}
