using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Common_Tools
{
    //the agent's log window: every class writes to it, Form1 shows it for --console
    public class Myconsole : Form
    {
        private TextBox tb_console;
        private static object log_lock = new object();

        public Myconsole()
        {
            tb_console = new TextBox();
            tb_console.Multiline = true;
            tb_console.ReadOnly = true;
            tb_console.ScrollBars = ScrollBars.Vertical;
            tb_console.Dock = DockStyle.Fill;
            Controls.Add(tb_console);
            Text = "S3 Agent console";
            Size = new System.Drawing.Size(600, 400);
            StartPosition = FormStartPosition.Manual;
        }

        public void WriteLine(object text)
        {
            Write(text + Environment.NewLine);
        }

        public void Write(string text)
        {
            System.Console.Write(text);
            try
            {
                if (tb_console.IsHandleCreated)
                    tb_console.BeginInvoke(new Action(() => tb_console.AppendText(text)));
                else
                    lock (tb_console) tb_console.AppendText(text);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Myconsole: " + ex.Message);
            }
        }

        public void WriteToLog(string text)
        {
            WriteLine(text);
            try
            {
                lock (log_lock)
                {
                    File.AppendAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\agent.log",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("WriteToLog: " + ex.Message);
            }
        }
    }
}
