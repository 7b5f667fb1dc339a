using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Common_Tools
{
    //the agent's log window: every class writes to it, Form1 shows it for --console
    public class Myconsole : Form
    {
        private TextBox tb_console;
        /// <summary>
        /// Per-window lock for tail. The file lock is static, so every instance appends to
        /// agent.log one writer at a time.
        /// </summary>
        private object log_lock = new object();
        private static object log_file_lock = new object();
        private string tail = "";

        public Myconsole()
        {
            tb_console = new TextBox();
            tb_console.Multiline = true;
            tb_console.ReadOnly = true;
            tb_console.Dock = DockStyle.Fill;
            Controls.Add(tb_console);
            // Text written before the window had a handle only sits in tail, so showing it once
            // the form appears brings the box up to date.
            Shown += (s, e) => show_tail();
            Text = "S3 Agent console";
            Size = new System.Drawing.Size(600, 400);
            StartPosition = FormStartPosition.Manual;
        }

        public void WriteLine(object text)
        {
            Write(text + Environment.NewLine);
        }

        //the text box shows the last lines that fit without scrolling: Mono's scrolling locks up while a dialog runs on another thread
        public void Write(string text)
        {
            System.Console.Write(text);
            try
            {
                lock (log_lock)
                {
                    tail += text;
                    // Cutting to half once the cap is passed keeps the trim rare: past 100000
                    // chars, only the last 50000 stay.
                    if (tail.Length > 100000)
                        tail = tail.Substring(tail.Length - 50000);
                }
                // BeginInvoke needs the handle, so until then the text just waits in tail for the
                // Shown handler.
                if (tb_console.IsHandleCreated)
                    tb_console.BeginInvoke(new Action(show_tail));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Myconsole: " + ex.Message);
            }
        }

        private void show_tail()
        {
            string[] lines;
            lock (log_lock)
            {
                lines = tail.Split('\n');
            }
            // Count of lines that fit, less one. A 400 px high box with a 13 px font shows 400/13
            // - 1 = 29 lines, and never fewer than 1.
            int count = Math.Max(1, tb_console.ClientSize.Height / tb_console.Font.Height - 1);
            tb_console.Text = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - count)));
        }

        public void WriteToLog(string text)
        {
            WriteLine(text);
            try
            {
                lock (log_file_lock)
                {
                    // The log sits beside the entry executable, one timestamped CRLF line per
                    // call. A failed write is only reported on stdout.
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
