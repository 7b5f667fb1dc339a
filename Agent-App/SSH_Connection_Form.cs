using System.Windows.Forms;

namespace Agent_App
{
    //address, port and credentials of a remote server
    public partial class SSH_Connection_Form : Form
    {
        /// <summary>
        /// Builds the designer layout only; this class adds no connection logic.
        /// </summary>
        public SSH_Connection_Form()
        {
            InitializeComponent();
        }
    }
}
