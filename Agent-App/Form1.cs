/*
 * A tray agent's main window that polls a remote command server over HTTPS and runs the commands
 * it returns. Form1_Shown reads local configuration, detects the Windows service, then starts a
 * BackgroundWorker running ccp_process. Each command reply is handed to process_ccp_request on its
 * own thread, which dispatches to Commands and posts the result back. The mutex from
 * Commands.CreateCommandsMutex and Commands.mode (0 application, 1 service) decide whether this
 * process or the service does the polling, and continue_flag is the loop's stop signal. Menu
 * handlers manage SSH keys, the servers.conf list, service install/start/stop, and self-update
 * through update_agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Collections;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Drawing;
using Common_Tools;
using renci = Renci.SshNet;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net.Security;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Agent_App
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Static so the worker thread, command threads and other helper classes can all write to
        /// the same log window; it is created once in the constructor.
        /// </summary>
        public static Myconsole console;
        /// <summary>
        /// Desktop folder, used as the user home for the first local IP and as the root folder that
        /// update_agent extracts downloaded bundles into.
        /// </summary>
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        /// <summary>
        /// Stays empty until the first 403 reply, then is generated once and reused for every later
        /// registration dialog in this run.
        /// </summary>
        string salt = "";
        /// <summary>
        /// Cryptographic generator feeding getRandomSalt.
        /// </summary>
        RandomNumberGenerator random = RandomNumberGenerator.Create();
        /// <summary>
        /// 64 symbols, so any random byte taken modulo the length picks one of them; for example
        /// byte 200 gives 200 % 64 = 8, which is 'I'.
        /// </summary>
        string base64_chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        /// <summary>
        /// Runs ccp_process; its completion handler closes the form, so the app exits whenever the
        /// polling loop ends.
        /// </summary>
        BackgroundWorker bw;
        /// <summary>
        /// Polling loop condition. It is set in Form1_Shown and cleared by exit, by a refused
        /// registration, by a critical update and by a successful update.
        /// </summary>
        bool continue_flag;
        /// <summary>
        /// Set by command15 when an update exists but was not installed; the File menu reads it on
        /// opening to show the Update Agent item.
        /// </summary>
        bool updateAgentToolStripMenuItemVisible;
        /// <summary>
        /// Controller for the installed service, or null when the service is not installed. It is
        /// set in Form1_Shown and after install, and cleared on uninstall.
        /// </summary>
        ServiceController service;
        /// <summary>
        /// Held by the polling loop while this process polls. AppMode_Click closes it when
        /// switching to service mode and creates a fresh one when switching back.
        /// </summary>
        Mutex mutex;
        /// <summary>
        /// Win32 SetWindowPos, used by WndProc to change the window's z-order.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

        /// <summary>
        /// Wires shared static state, namely the list view, the status box and the console, into
        /// helper classes before any of them runs. It then loads local IP, IIS and registry data.
        /// </summary>
        public Form1()
        {
            // Failures here are logged, and the second try block still runs so registry data is
            // read anyway.
            try
            {
                // Must run first, because Width, Height and every control referenced below come
                // from the designer.
                InitializeComponent();

                //make rounded corners of form
                Region = Program.CreateRegion(Width, Height, 5);

                // Process-wide settings: every later HttpWebRequest, including SSL_Tools requests
                // and update_agent, uses TLS 1.2, and certificate checks go through
                // Commands.ValidateServerCertficate.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Commands.ValidateServerCertficate);

                // Static helpers get direct references to UI controls so they can update the
                // server list and the status text themselves.
                Remote_Server_Tools.lv_servers = this.lv_servers;
                SSL_Tools.tb_ass_num = tb_ass_num;
                // Created before any logging. It is only shown when Commands.show_console is set,
                // but it logs either way.
                console = new Myconsole();

                Remote_Server_Tools.console = console;

                if (Commands.show_console)
                {
                    console.Show();
                    console.Top = 0;
                    console.Left = 0;
                }

                // The separator and timestamp mark the start of a new session in the log file.
                console.WriteToLog("\r\n\r\n-----------------------\r\n" + DateTime.Now);
                // Logs the local offset from UTC.
                console.WriteToLog("UtcOffset: " + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now));

                // The user_homes assignment below indexes local_ip_addresses[0], so this lookup
                // has to come first; an empty list makes that index throw, which the catch logs.
                Commands.getLocalIp();

                // Initializes the IIS version; Form1_Shown and the File menu read the IIS flags
                // later.
                IIS_Tools.get_IIS_ver();//init IIS_ver

                // The first local IP is treated as the local server, and its home folder is the
                // desktop.
                Remote_Server_Tools.user_homes[Remote_Server_Tools.local_ip_addresses[0]] = desktop;
            }
            catch (Exception ex)
            {
                // Logged only; construction continues so the window still opens.
                console.WriteLine(ex.Message);
            }
            // Separate try, so a failure above does not skip reading the SSH keys.
            try
            {
                // In dev builds, hovering over the status box shows the assembly version.
                if (Commands.dev)
                {
                    this.tb_ass_num.ToolTipText = typeof(Program).Assembly.GetName().Version.ToString();
                }
                // Loads saved settings; when an SSH private key was found, key_data is non-null
                // and the red "Set SSH keys" prompt in the menu bar is hidden.
                Commands.read_registry_data();
                if (Remote_Server_Tools.key_data != null)
                {
                    youShouldToSetSSHKeysToolStripMenuItem.Visible = false;
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Startup work that needs the window to exist. The order matters: alternate paths, then
        /// the Java lookup (only if find_tomcat found a Tomcat path), menu state, service
        /// detection, local IIS domains, the server list, and finally the polling worker. Errors in
        /// the first group are logged and do not stop the worker from starting.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    read_alt_server_path();
                    Remote_Server_Tools.find_tomcat();
                    // command14 returns URL-encoded key=value pairs joined by '&'. Replacing '&'
                    // with line breaks logs one pair per line, so "a=1&b=2" becomes two lines.
                    console.WriteToLog(SSL_Tools.UrlDecode(Commands.command14()).Replace("&","\r\n"));
                    console.WriteToLog("Run params: "+String.Join(" ",Program.run_args));
                    console.WriteToLog("tomcat_path: " + Remote_Server_Tools.tomcat_path);
                    // An empty tomcat_path means no local Tomcat was found, so the Java search is
                    // skipped.
                    if (!"".Equals(Remote_Server_Tools.tomcat_path))
                    {
                        console.WriteLine("find_java");
                        Remote_Server_Tools.find_java();
                    }
                    manageLocalIISToolStripMenuItem.Enabled = IIS_Tools.iis_mgr_installed;
                    manageLocalIISToolStripMenuItem.Checked = IIS_Tools.iis_mgr_installed && IIS_Tools.manage_IIS;
                    addLocalTomcatToolStripMenuItem.Enabled = !"".Equals(Remote_Server_Tools.tomcat_path);
                    // Registry.GetValue returns the "false" default when the value is absent and
                    // null when the key is absent. Convert.ToBoolean turns both into false, so the
                    // item starts unchecked on a fresh machine.
                    addLocalTomcatToolStripMenuItem.Checked = addLocalTomcatToolStripMenuItem.Enabled && Convert.ToBoolean(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "manageLocalTomcat", "false"));

                    try
                    {
                        // Looks the service up by its service name among all installed services;
                        // FirstOrDefault leaves service null when it is not installed.
                        ServiceController[] services = ServiceController.GetServices();
                        service = services.FirstOrDefault(s => s.ServiceName == "Pelrevo_S3_Service");

                        if (service != null)
                        {
                            // Saved mode: 0 is application mode and 1 is service mode. A missing
                            // key or value gives null or 0, and both convert to 0.
                            Commands.mode = Convert.ToInt16(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\AI", "mode", 0));
                            // A running service must own polling, so a stale application-mode
                            // setting is switched to service mode and saved. Otherwise both
                            // processes would poll.
                            if (service.Status == ServiceControllerStatus.Running && Commands.mode == 0)
                            {
                                Commands.mode = 1;
                                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\AI", "mode", 1);
                                lb_status.Text = "Service status: Running";
                            }
                            // update_agent restarts the app with --start_service when it had to
                            // stop the service, so the service is started again here after the
                            // update.
                            if (Program.run_args.Contains("--start_service") && service.Status != ServiceControllerStatus.Running)
                            {
                                startToolStripMenuItem_Click(null, null);
                            }
                            if (Commands.mode == 1)
                            {
                                lb_status.Text = "Service status: " + service.Status;
                            }
                        }
                        else
                        {
                            // Service mode is saved but the service is gone; only the label
                            // reflects this, and polling stays idle until the user picks
                            // application mode.
                            if (Commands.mode == 1)
                            {
                                lb_status.Text = "Service not found";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        console.WriteLine("Mode: " + ex.Message);
                    }

                    // Local IIS domains are stored under the first local IP, and only when at
                    // least one domain was found.
                    Dictionary<string, List<string>> domains_map = new Dictionary<string, List<string>>();
                    if (IIS_Tools.iis_mgr_installed)
                    {
                        console.WriteLine("MenuItems");
                        Commands.fill_local_domains(ref domains_map);
                        if (domains_map.Keys.Count > 0)
                        {
                            Commands.servers_domains_map[Remote_Server_Tools.local_ip_addresses[0]] = domains_map;
                        }
                    }
                }
                catch (Exception ex)
                {
                    console.WriteLine("find funcs: " + ex.Message);
                }

                //read server list 
                if (Commands.servers.Count == 0)
                    Commands.readServerList();

                // Must be set before RunWorkerAsync, because the loop checks the flag before its
                // first iteration.
                continue_flag = true;

                //polling server
                bw = new BackgroundWorker();
                // Cancellation is enabled, but the loop actually stops through continue_flag,
                // which exitToolStripMenuItem_Click clears before calling CancelAsync.
                bw.WorkerSupportsCancellation = true;
                bw.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
                // Starts polling on a thread-pool thread, so the UI stays responsive.
                bw.RunWorkerAsync();

                this.toolTip1.SetToolTip(this.button1, "Minimize to Tray");
                this.toolTip1.SetToolTip(this.bt_close, "Close");

                // Called directly to set the initial Start/Stop/Install states and the status
                // label, as if the Service menu had been opened.
                Service_DropDownOpening(null, null);
            }
            catch (Exception ex)
            {
                console.WriteLine("Shown: " + ex.Message);
            }

            console.WriteLine("Main winow showd");
        }

        /// <summary>
        /// Asks for confirmation only when sasp_url starts with the "devel7" prefix; answering No
        /// sets e.Cancel and the window stays open.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (SSL_Tools.sasp_url.StartsWith("devel7"))
            {
                if (MessageBox.Show("Are you sure want to close the application?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    e.Cancel = true;
            }
        }

        //polling server
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Blocks this worker thread until the polling loop ends; returning triggers
            // backgroundWorker1_RunWorkerCompleted.
            ccp_process();
        }
        //polling server
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The app closes whether the loop ended normally or threw; an exception from the loop
            // shows up in e.Error and is logged afterwards.
            exitToolStripMenuItem_Click(null,null);
            if (e.Error != null)
            {
                console.WriteLine(e.Error.Message);
            }
        }

        /// <summary>
        /// Polls for commands until continue_flag is cleared. Each iteration makes sure this
        /// process holds the command mutex and is in application mode, POSTs to /ws/commandrequest,
        /// handles error codes, and starts a thread for each successful reply. In service mode
        /// without the mutex it only sleeps, leaving polling to the service.
        /// </summary>
        private void ccp_process()
        {
            // Counts poll attempts for the log only.
            int try_number = 1;
            // Tracks ownership across iterations, so the mutex is acquired once and then kept for
            // as long as this process polls.
            bool has_mutex=false;
            mutex = Commands.CreateCommandsMutex();
            try
            {
                while (continue_flag)
                {
                    Hashtable res_map = null;
                    try
                    {
                        // Service mode and no mutex: check again in 10 s. The "+" in the log marks
                        // an idle tick.
                        if (!has_mutex && Commands.mode == 1)
                        {
                            console.Write("+" + has_mutex);
                            Thread.Sleep(10000);
                            continue;
                        }
                        // A closed handle means AppMode_Click switched to service mode; the
                        // iteration then does nothing, and AppMode_Click creates a new mutex when
                        // switching back.
                        if (!mutex.SafeWaitHandle.IsClosed)
                        {
                            try
                            {
                                // The short-circuit skips WaitOne once the mutex is held, so it is
                                // never acquired twice; each extra acquire would need its own
                                // ReleaseMutex. The wait is 5 s, and each failed wait logs a "."
                                // and retries.
                                has_mutex = has_mutex || mutex.WaitOne(5000,false);
                                if (!has_mutex)
                                {
                                    console.Write(".");
                                    continue;
                                }
                                // The mode changed to service while this process held the mutex:
                                // release it so the service can take it, log "%", and back off 6
                                // s.
                                if (Commands.mode == 1)
                                {
                                    console.Write("%");
                                    mutex.ReleaseMutex();
                                    has_mutex = false;
                                    Thread.Sleep(6000);
                                    continue;
                                }
                            }
                            catch (AbandonedMutexException)
                            {
                                // The previous owner died while holding the mutex. WaitOne still
                                // grants ownership in that case, so polling continues as the
                                // owner.
                                console.WriteLine("The mutex was abandoned in another process");
                                has_mutex = true;
                            }
                            catch (Exception mex)
                            {
                                // Any other mutex error is logged and retried straight away.
                                console.Write(mex.Message);
                                continue;
                            }
                            console.WriteLine("try# " + try_number++);

                            // Empty body; PostRequest returns the reply as a Hashtable whose
                            // errorCode is compared as a string.
                            res_map = SSL_Tools.PostRequest("", SSL_Tools.ccp_url + "/ws/commandrequest");

                            // errorCode "0" is a command to run. "4" falls through to the 10 s
                            // back-off with no log line, "403" starts registration, and any other
                            // code is logged before the back-off.
                            if (!res_map["errorCode"].Equals("0"))
                            {
                                if (res_map["errorCode"].Equals("4"))
                                {
                                }
                                else if (res_map["errorCode"].Equals("403"))
                                {
                                    // The salt is created on the first 403 and kept, so repeated
                                    // registration prompts in this run use the same value.
                                    if (salt == "")
                                    {
                                        salt = getRandomSalt();
                                    }
                                    Reg_agent reg_agent = new Reg_agent(salt);
                                    // No means the user declined to register: polling stops and
                                    // the form closes. Any other answer retries the poll at once,
                                    // without the 10 s back-off.
                                    if (reg_agent.ShowDialog() == DialogResult.No)
                                    {
                                        continue_flag = false;
                                        // This runs on the worker thread, so Close is marshalled
                                        // to the UI thread with Invoke. The return lets the
                                        // finally block release the mutex.
                                        Invoke((Action)Close);
                                        return;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    console.WriteLine("Error. Code=" + res_map["errorCode"] + ". Message=" + res_map["errorMessage"]);
                                }

                                Thread.Sleep(10000);
                                continue;
                            }

                            // Each command runs on its own thread so the next poll starts at once;
                            // several commands can therefore run at the same time.
                            Thread thr_process_ccp_request = new Thread(new ParameterizedThreadStart(process_ccp_request));
                            thr_process_ccp_request.Start(res_map);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches any other failure, including a reply without an errorCode entry.
                        // It logs and retries after 1 s.
                        console.WriteLine("Mutex "+ex.Message);
                        Thread.Sleep(1000);
                        continue;
                    }
                    
                }
            }
            finally{
                // Releases only if held. This runs on the same thread that acquired the mutex,
                // which ReleaseMutex requires.
                if (has_mutex)
                    mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Runs one command reply on its own thread. The reply is registered in command_params
        /// under this thread's managed ID so Commands helpers on the same thread can find their
        /// parameters. The handler's result string is then posted back, and the entry is removed.
        /// </summary>
        private void process_ccp_request(object r)
        {
            Hashtable parms_map = r as Hashtable;
            int thrid = Thread.CurrentThread.ManagedThreadId;
            // Keyed by managed thread ID, so only code running on this thread can look up this
            // command's parameters.
            Remote_Server_Tools.command_params.Add(thrid, parms_map);

            // Commands aimed at a particular host carry "ip". When process_ip_param rejects it,
            // the command is dropped without a response from here.
            if (parms_map.ContainsKey("ip"))
            {
                if (!Commands.process_ip_param(parms_map))
                {
                    Remote_Server_Tools.command_params.Remove(thrid);
                    return;
                }
            }

            // An empty result at the end means no response is sent.
            string result = "";
            string cmd = parms_map["command"].ToString();
            console.WriteLine("process_ccp_request COMMAND: " + parms_map["command"] + " trid=" + parms_map["trid"]);
            switch (cmd)
            {
                // Command 0 idles 3 s and sends nothing, because result stays empty.
                case "0":  //don't remove null command 0
                    Thread.Sleep(3000);
                    break;

                case "1":
                    result = Commands.command1(parms_map);
                    break;
                case "2":
                    result = Commands.command2(parms_map);
                    break;
                case "3":
                    result = Commands.command3(parms_map);
                    break;
                case "4":
                    result = Commands.command4(parms_map);
                    break;
                case "5":
                    result = Commands.command5(parms_map);
                    break;
                case "7":
                    result = Commands.command7(parms_map);
                    break;
                case "8":
                    result = Commands.command8(parms_map);
                    break;
                case "9":
                    result = Commands.command9(parms_map);
                    break;
                case "10":
                    result = Commands.command10(parms_map);
                    break;
                case "11":
                    result = Commands.command11(parms_map);
                    break;
                case "12":
                    result = Commands.command12(parms_map);
                    break;
                case "14":
                    // command14 output is appended to a fixed header carrying command=14 and
                    // errorCode=0.
                    result = "command=14&errorCode=0" + Commands.command14();
                    break;
                case "15":
                    // "restart" means an update started, or was refused, and the app is shutting
                    // down, so no response is sent.
                    result = command15(parms_map);
                    if (result == "restart")
                    {
                        console.WriteLine(result);
                        return;
                    }
                    break;

                // Empty and unrecognised commands both get errorCode 3, with "unknown command"
                // URL-encoded (%20 is a space).
                case "":
                    result = "command=" + cmd + "&errorCode=3&errorMessage=unknown%20command";
                    break;
                default:
                    result = "command=" + cmd + "&errorCode=3&errorMessage=unknown%20command";
                    break;
            }
            // Only non-empty results are posted back.
            if (!result.Equals(""))
                SSL_Tools.send_ccp_response(result);

            // The ContainsKey check keeps Remove safe if the entry is already gone.
            if (Remote_Server_Tools.command_params.ContainsKey(thrid))
            {
                Remote_Server_Tools.command_params.Remove(thrid);
            }

            if (SSL_Tools.ccp_url.StartsWith("https://10.100.77.22"))
                    this.exitToolStripMenuItem_Click(null, null);
        }
        
        //polling server
        private string command15(Hashtable resp_map)
        {
            // Handles the update status in command 15: "2" is a critical update, "1" an optional
            // update. The result is "restart" when the app is about to exit, "" otherwise. When no
            // update is installed, the menu flag is set so the user can update later from the File
            // menu.
            console.WriteLine("upToDateStatus = " + resp_map["upToDateStatus"]+" - "+this.updateAgentToolStripMenuItem.Visible);

            // Once an update has been flagged, later command-15 replies only log and do not prompt
            // again.
            if (this.updateAgentToolStripMenuItemVisible)
            {
                console.WriteLine("Update required");
            }
            else if (resp_map["upToDateStatus"].Equals("2"))//critical_update
            {
                console.WriteToLog("Critical update needs");
                // Cleared before asking, so the poll loop ends after this and the app closes
                // through RunWorkerCompleted, whatever the user answers.
                continue_flag = false;
                if (MessageBox.Show("This version of Agent(Service) is no longer supported.\n Would you like to update Agent(Service) now?", "Error",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                {
                    // If the user refuses to stop a running service, the update is skipped, but
                    // "restart" still comes back and the app is already shutting down.
                    if (service != null && service.Status != ServiceControllerStatus.Stopped
                        && MessageBox.Show(
                        "S3 Service is running. Stop service and update?","Warning",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                        return "restart";

                    // Its result is ignored: a critical update ends the app whether or not
                    // installing succeeded.
                    update_agent();
                    return "restart";
                }
                else
                {
                    return "restart";
                }
            }
            else if (resp_map["upToDateStatus"].Equals("1") &&
                    MessageBox.Show("New version of Autoinstaller is now available for download. Would you like to update Agent(Service) now?", "Information",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {
                // Optional update: if the user declines to stop the service or the update fails,
                // "" is returned and polling carries on.
                if (service != null && service.Status != ServiceControllerStatus.Stopped
                            && MessageBox.Show(
                            "S3 Service is running. Stop service and update?", "Warning",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                {
                    return "";
                }
                
                if (!update_agent())
                {
                    return "";
                }

                return "restart";
            }

            // Reached when the status is neither "1" nor "2", or the optional update was declined.
            this.updateAgentToolStripMenuItemVisible = true;
            return "";
        }

        /// <summary>
        /// Downloads the Windows bundle zip from /ws/agentbundle and extracts it into a timestamped
        /// desktop folder. Each top-level .dll and .exe replaces the file of the same name beside
        /// the running executable, with the old file kept under a suffixed name. The app is then
        /// relaunched with --update. Returns true only when every file was placed and the new
        /// process started.
        /// </summary>
        private bool update_agent()
        {
            console.WriteLine("update_agent");
            // Stays empty if the request fails before any data is read.
            byte[] response_data = new byte[0];

            // The leading '&' is stripped below, so the body becomes
            // "agentBundleType=win&uid=<uid>".
            string post_data = "&agentBundleType=win&uid=" + SSL_Tools.uid;
            string arc_path = Path.GetTempPath() + "temp_agent_file.zip";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SSL_Tools.ccp_url + "/ws/agentbundle");
            request.KeepAlive = false;
            request.Method = "POST";
            // The 1000 ms timeout applies to GetRequestStream and GetResponse.
            request.Timeout = 1000;
            HttpWebResponse response_http = null;

            bool res = true;
            bool service_stopped = false;
            try
            {
                if (post_data.StartsWith("&"))
                {
                    post_data = post_data.Remove(0, 1);
                }
                var data = Encoding.ASCII.GetBytes(post_data);

                request.ContentLength = data.Length;
                request.Accept = "*/*";
                request.UserAgent = "Win_S3_Agent_v" + Program.agent_ver;
                request.ContentType = "application/x-www-form-urlencoded";
                console.WriteLine("sent: " + SSL_Tools.ccp_url + "/ws/agentbundle post_data: " + post_data);

                var stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                response_http = (HttpWebResponse)request.GetResponse();
                response_data = ReadToEnd(response_http.GetResponseStream());
                foreach (var key in response_http.Headers.Keys)
                {
                    console.WriteLine(key + ": " + string.Join("\t\n", response_http.Headers.GetValues(key.ToString())));
                }
                response_http.Close();
                // Nothing has been changed yet, so returning false here leaves the installation as
                // it was.
                if (response_data.Length == 0)
                {
                    MessageBox.Show("Can't load setup file. Try update from S3 web site", "Error",
                     MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }

                // The service is stopped only after a non-empty download; service_stopped is
                // remembered so the relaunched app starts it again.
                if (service!=null && service.Status != ServiceControllerStatus.Stopped)
                {
                    service_stopped = true;
                    stopToolStripMenuItem_Click(null, null);
                }

                // Overwrites any zip left in the temp folder by an earlier attempt.
                File.WriteAllBytes(arc_path, response_data);

                // Two digits each for day, month, year, hour (12-hour hh, so a.m. and p.m. share
                // values), minute and second; the same id names the extract folder and suffixes
                // each backup.
                string id = DateTime.Now.ToString("_ddMMyyhhmmss");
                string extract_path = desktop + "\\Pelrevo_AI\\" + id;
                Directory.CreateDirectory(extract_path);
                // ExtractToDirectory fails if a target file already exists, which is why each run
                // gets a fresh timestamped folder.
                System.IO.Compression.ZipFile.ExtractToDirectory(arc_path, extract_path);

                // Get the path of the executable(working) file 
                string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Only top-level files are used; subfolders in the zip are not copied.
                foreach (string file_name in Directory.GetFiles(extract_path))
                {
                    console.WriteLine(file_name);
                    if (file_name.EndsWith(".dll") || file_name.EndsWith(".exe"))
                    {
                        string final_name = path + "\\" + Path.GetFileName(file_name);
                        if (File.Exists(final_name))
                        {
                            console.WriteLine("Backup " + final_name);
                            // File.Copy without overwrite fails when the target exists, so the
                            // current file is renamed out of the way first, to name + id.
                            File.Move(final_name, final_name + id);
                            if (File.Exists(final_name))
                            {
                                console.WriteToLog("Can't backup " + final_name);
                                res = false;
                                break;
                            }
                        }
                        File.Copy(file_name, final_name);
                        // If a copy fails, earlier files have already been replaced. The loop
                        // stops and the extract folder is kept.
                        if (!File.Exists(final_name))
                        {
                            console.WriteToLog("Can't copy file to " + final_name);
                            res = false;
                            break;
                        }
                    }
                }
                // The extract folder is removed only after a full success.
                if (res)
                {
                    Directory.Delete(extract_path, true);
                }
                // Success clears continue_flag so polling stops before the new process starts; on
                // failure polling goes on.
                continue_flag = !res;
                if (!res)
                    return false;
                // The new process gets the same arguments plus --update, and --start_service when
                // the service was stopped, so Form1_Shown restarts it.
                string run_args = String.Join(" ",Program.run_args) + " --update";
                if (service_stopped)
                    run_args += " --start_service";
                console.WriteLine(Assembly.GetEntryAssembly().Location + " " + run_args);
                Process new_p = Process.Start(Assembly.GetEntryAssembly().Location, run_args);
                console.WriteLine(new_p.StartTime.ToString());
            }
            catch (Exception ex)
            {
                // Errors after the service was stopped leave it stopped.
                console.WriteLine("update_agent " + ex.Message);

                MessageBox.Show("Can't load setup file. Try update from S3 web site.\r\n\r\n"+ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            console.WriteToLog("Updated succesfully");
            return res;
        }

        /// <summary>
        /// Reads a stream to its end in 4096-byte chunks. A seekable stream is read from position 0
        /// and its position is restored afterwards; a non-seekable one is read from where it
        /// stands. For 10000 bytes the reads return 4096, 4096, 1808, then 0, which ends the loop.
        /// </summary>
        public static byte[] ReadToEnd(Stream stream)
        {
            long start_position = 0;
            if (stream.CanSeek)
            {
                start_position = stream.Position;
                stream.Position = 0;
            }

            try
            {
                using (MemoryStream collected = new MemoryStream())
                {
                    byte[] chunk = new byte[4096];
                    int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        collected.Write(chunk, 0, count);
                    }
                    return collected.ToArray();
                }
            }
            finally
            {
                if (stream.CanSeek)
                    stream.Position = start_position;
            }
        }

        /// <summary>
        /// Parses alt_server_path.conf beside the executable into
        /// Remote_Server_Tools.server_alt_path. The key is the text after "&lt;server " in each
        /// "&lt;server ip&gt;…&lt;/server&gt;" block; slot 0 holds the ApachePath value and slot 1
        /// the NginxPath value. A missing file or any parse error is logged and ends parsing.
        /// </summary>
        private void read_alt_server_path()
        {
            try
            {
                var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\alt_server_path.conf";
                var text = File.ReadAllText(path);

                // The lazy "lines" group stops at the first closing </server>, so each block is
                // matched separately.
                var server_block_re = new Regex(@"<server (?<ip>[\w\s-\.]*)>(?<lines>[\w\s-\W\S]*?[\s*[^#]]*)</server>", RegexOptions.IgnoreCase);
                var server_matches = server_block_re.Matches(text);
                if (server_matches.Count == 0)
                    return;
                
                var newline = new char[] { '\n', '\r' };
                string[] lines;

                foreach (Match server_block in server_matches)
                {
                    lines = server_block.Groups["lines"].Value.Split(newline, StringSplitOptions.RemoveEmptyEntries);
                    // Drops the lines that Remote_Server_Tools.IsNotComment rejects; a block left
                    // empty gets no entry.
                    lines = Array.FindAll<string>(lines, Remote_Server_Tools.IsNotComment);
                    if (lines.Length == 0)
                        continue;
                    // Dictionary.Add throws for a second block with the same ip; the outer catch
                    // logs it and the remaining blocks are not read.
                    Remote_Server_Tools.server_alt_path.Add(server_block.Groups["ip"].Value,new string[2]);
                    Match path_match;
                    foreach (string line in lines)
                    {
                        if ("".Equals(line.Trim()))
                            continue;
                        // Surrounding quotes and trailing slashes are removed, so `ApachePath
                        // "/opt/apache/"` stores "/opt/apache". A later matching line in the same
                        // block overwrites an earlier one.
                        path_match = Regex.Match(line, @"ApachePath\s+([\/_""a-z0-9\.-~]+)", RegexOptions.IgnoreCase);
                        if (path_match.Groups.Count==2)
                            Remote_Server_Tools.server_alt_path[server_block.Groups["ip"].Value][0] = path_match.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });

                        path_match = Regex.Match(line, @"NginxPath\s+([\/_""a-z0-9\.-~]+)", RegexOptions.IgnoreCase);
                        if (path_match.Groups.Count == 2)
                            Remote_Server_Tools.server_alt_path[server_block.Groups["ip"].Value][1] = path_match.Groups[1].Value.Trim(new char[] { '"' }).TrimEnd(new char[] { '/' });
                            
                    }
                }
            }
            catch (Exception ex)
            {
                console.WriteLine(ex.Message);
            }
        }
       
        /// <summary>
        /// Builds an 8-character salt, one base64_chars symbol per random byte. Because 256 is a
        /// multiple of 64, every symbol is equally likely; for example bytes 130 and 63 give 'C'
        /// and '/'.
        /// </summary>
        private string getRandomSalt()
        {
            string resS = "";
            int lBase64_chars = base64_chars.Length;
            byte[] rnd = new byte[8];
            random.GetBytes(rnd);

            for (int i = 0; i < 8; i++)
            {
                resS += base64_chars[rnd[i] % lBase64_chars].ToString();
            }
            return resS;
        }

        /// <summary>
        /// Handles WM_NEXTDLGCTL itself instead of passing it on. The window is made topmost
        /// (hWndInsertAfter -1) with no move or resize (flags NOSIZE, NOMOVE, SHOWWINDOW), and the
        /// message is reported as handled.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_NEXTDLGCTL = 0x0028;
            if (m.Msg == WM_NEXTDLGCTL)
            {
                //disallow focus after agent command
                SetWindowPos(Handle, -1, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
                m.Result = (IntPtr)1;
            }
            else
                base.WndProc(ref m);
        }

        #region form manipulation
        /// <summary>
        /// Offset from the cursor to the form's top-left corner while dragging; it is negative
        /// because it is added to the cursor position.
        /// </summary>
        private Point mouseOffset;
        private bool isMouseDown;

        /// <summary>
        /// Drag start for the borderless window, wired to the title labels. With label8 (Left 114)
        /// clicked at X=20, xOffset is -134, so a cursor at screen X 634 puts the form's Left at
        /// 500.
        /// </summary>
        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int xOffset = -e.Location.X - ((Control)sender).Left;
                int yOffset = -e.Y;
                mouseOffset = new Point(xOffset, yOffset);
                isMouseDown = true;
            }
        }

        /// <summary>
        /// While the left button is held, the form follows the cursor at the offset captured on
        /// mouse-down.
        /// </summary>
        private void Form_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseDown)
            {
                Point mousePos = Control.MousePosition;
                mousePos.Offset(mouseOffset.X, mouseOffset.Y);
                Location = mousePos;
            }
        }

        /// <summary>
        /// Only the left button ends the drag, matching the button that started it.
        /// </summary>
        private void Form_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = false;
            }
        }

      

        /// <summary>
        /// Hides the window without exiting; the tray icon stays available.
        /// </summary>
        private void button_close_Click(object sender, EventArgs e)
        {
            this.Visible = false;
        }

        #endregion
        #region tray_icon_menu
        /// <summary>
        /// The tray icon's "Show main window" item brings back the hidden window.
        /// </summary>
        private void showconsoleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Visible = true;
        }

        /// <summary>
        /// Hides the form; polling keeps running and the tray icon can restore it.
        /// </summary>
        private void minimizeToTray(object sender, EventArgs e)
        {
            this.Visible = false;
        }

       
      

        /// <summary>
        /// The hover and leave handlers swap the background images of the close and tray buttons.
        /// </summary>
        private void bt_close_MouseHover(object sender, EventArgs e)
        {
            ((Button)sender).BackgroundImage = Agent_App.Properties.Resources.ButtonCloseAlone_hover;
        }

        private void bt_close_MouseLeave(object sender, EventArgs e)
        {
            ((Button)sender).BackgroundImage = Agent_App.Properties.Resources.ButtonCloseAlone_normal;
        }

        private void button1_MouseHover(object sender, EventArgs e)
        {
            ((Button)sender).BackgroundImage = Agent_App.Properties.Resources.ButtonTrayAlone_hover;
        }

        private void button1_MouseLeave(object sender, EventArgs e)
        {
            ((Button)sender).BackgroundImage = Agent_App.Properties.Resources.ButtonTrayAlone_normal;
        }

        /// <summary>
        /// "Show main window" is enabled only while the window is hidden.
        /// </summary>
        private void tray_icon_menu_Opening(object sender, CancelEventArgs e)
        {
            showconsoleToolStripMenuItem.Enabled = !this.Visible;
        }

        /// <summary>
        /// "Remove from list" works only on exactly one selected entry, and never on the "local
        /// server" row.
        /// </summary>
        private void lv_menu_Opening(object sender, CancelEventArgs e)
        {
            if (lv_servers.SelectedItems.Count == 1 && lv_servers.SelectedItems[0].Text != "local server")
            {
                lv_menu.Enabled = true;
            }
            else
            {
                lv_menu.Enabled = false;
            }
        }

        private void tray_icon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Visible = true;
        }

        /// <summary>
        /// Shared by the File and Server menus. It recomputes every item's state from current data
        /// each time a menu opens, so the menus reflect changes made by commands or other dialogs.
        /// </summary>
        private void fileToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            setPrivateKeyToolStripMenuItem.Visible = Remote_Server_Tools.key_data == null;
            removeSSHKeysToolStripMenuItem.Visible = Remote_Server_Tools.key_data != null;
            // Adding a remote server needs a private key, because the new server gets an SshClient
            // built from key_data.
            addServerToolStripMenuItem.Enabled = Remote_Server_Tools.key_data != null;
            addServerToolStripMenuItem.ToolTipText = addServerToolStripMenuItem.Enabled ? "Add remote Linux server" : "Set SSH keys first";

            AppMode.Checked = Commands.mode == 0;
            // Application mode cannot be chosen while Stop is enabled, meaning a service-mode
            // service is still running.
            AppMode.Enabled = !stopToolStripMenuItem.Enabled;
            serviceMode.Checked = Commands.mode == 1;
            // Service mode is offered only when the service is installed.
            serviceMode.Enabled = (service != null);
            updateAgentToolStripMenuItem.Visible = this.updateAgentToolStripMenuItemVisible;

            this.manageLocalIISToolStripMenuItem.Enabled = IIS_Tools.iis_mgr_installed;
            this.manageLocalIISToolStripMenuItem.Checked = IIS_Tools.iis_mgr_installed && IIS_Tools.manage_IIS;
            this.addLocalTomcatToolStripMenuItem.Enabled = !"".Equals(Remote_Server_Tools.tomcat_path);
            this.addLocalTomcatToolStripMenuItem.Checked = this.addLocalTomcatToolStripMenuItem.Enabled && Convert.ToBoolean(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "manageLocalTomcat", "false"));
        }

        /// <summary>
        /// Sets the Service menu from the current service state. Install needs no existing service
        /// and the service executable beside the app; Uninstall is allowed only in application
        /// mode; Start and Stop only in service mode.
        /// </summary>
        private void Service_DropDownOpening(object sender, EventArgs e)
        {
            installToolStripMenuItem.Enabled = service == null && File.Exists(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Pelrevo_S3_Service.exe");
            uninstallToolStripMenuItem.Enabled = Commands.mode==0 && service != null;

            if (service == null)
                return;
            // Refresh re-reads the status, because ServiceController caches it.
            service.Refresh();

            startToolStripMenuItem.Enabled = Commands.mode == 1 && service != null && service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.Paused;
            stopToolStripMenuItem.Enabled = Commands.mode == 1 && service != null && service.Status != ServiceControllerStatus.Stopped;

            lb_status.Text = Commands.mode == 0 ? "Application mode" : "Service status: " + service.Status;
        }
        #endregion

        #region tray_icon_menu

        /// <summary>
        /// Shared exit path for the Exit items, the close button and the end of the worker.
        /// Clearing continue_flag ends the poll loop at its next check; the loop may still be in a
        /// sleep of up to 10 s while the form closes.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            
            continue_flag = false;
            Thread.Sleep(100);
            
            if (bw != null)
                bw.CancelAsync();
            
            Close();
        }

        /// <summary>
        /// Sets the SSH key pair from the source picked in Key_generation_type. Yes reads two
        /// files, No has Remote_Server_Tools.ssh_generate_id produce the pair on a remote Linux
        /// host, OK fetches both keys from /ws/keygen, and Cancel does nothing. Keys are stored as
        /// binary values "ssh-id" and "ssh-public" under the agent's user registry key.
        /// </summary>
        private void setPrivateKeyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Key_generation_type key_generation_type = new Key_generation_type();
                byte[] public_key = null;
                switch (key_generation_type.ShowDialog())
                {
                    case DialogResult.Yes:
                        console.WriteToLog("Set SSH keys from files");

                        OpenFileDialog fileDialog = new OpenFileDialog();
                        fileDialog.Title = "Select PRIVATE SSH key file";
                        if (fileDialog.ShowDialog() != DialogResult.OK)
                            return;
                        byte[] key_data = File.ReadAllBytes(fileDialog.FileName);
                        // The private key is saved before the public file is chosen, so cancelling
                        // the second dialog keeps the private key but leaves the "Set SSH keys"
                        // prompt visible.
                        Registry.CurrentUser.CreateSubKey(@"Software\Pelrevo\Agent").SetValue("ssh-id", key_data, RegistryValueKind.Binary);
                        Remote_Server_Tools.key_data = key_data;

                        fileDialog.Title = "Select PUBLIC SSH key file";
                        if (fileDialog.ShowDialog() != DialogResult.OK)
                            return;
                        key_data = File.ReadAllBytes(fileDialog.FileName);
                        Registry.CurrentUser.CreateSubKey(@"Software\Pelrevo\Agent").SetValue("ssh-public", key_data, RegistryValueKind.Binary);
                        public_key = key_data;
                        break;
                    case DialogResult.No:
                        console.WriteToLog("Set SSH keys from remote linux computer");
                        
                        SSH_Connection_Form ssh_connection_form = new SSH_Connection_Form();
                        if (ssh_connection_form.ShowDialog() != DialogResult.OK)
                            return;

                        if (!Remote_Server_Tools.ssh_generate_id(ssh_connection_form.tb_server.Text, Convert.ToInt32(ssh_connection_form.tB_port.Text),
                            ssh_connection_form.tb_user.Text, ssh_connection_form.tb_pass.Text))
                        {
                            console.WriteToLog("Error generation key pair");
                            MessageBox.Show("Error generation key pair");
                        }
                        else
                        {
                            this.youShouldToSetSSHKeysToolStripMenuItem.Visible = false;
                            // A non-null empty array counts as "public key handled", so the prompt
                            // check further down hides the menu item.
                            public_key = new byte[0];
                            console.WriteToLog("generation key pair action completed successfully");
                            MessageBox.Show("Action completed successfully");
                        }
                        break;
                    case DialogResult.OK:
                        console.WriteToLog("Set SSH keys from S3 server");
                        
                        console.WriteLine("GetSshKeys");
                        Hashtable res_map = SSL_Tools.PostRequest("", SSL_Tools.ccp_url + "/ws/keygen");
                        // On a server error only the message is logged; the plus signs are
                        // form-encoded spaces.
                        if (!"0".Equals(res_map["errorCode"]))
                        {
                            string errorMessage = res_map["errorMessage"].ToString().Replace('+', ' ');
                            console.WriteLine(errorMessage);
                            return;
                        }

                        console.WriteLine(res_map["key1"].ToString());

                        // Line breaks are converted from LF to CRLF before the key text is stored.
                        var data = Encoding.ASCII.GetBytes(res_map["key1"].ToString().Replace("\n", "\r\n"));
                        RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Pelrevo\Agent");
                        key.SetValue("ssh-id", data, RegistryValueKind.Binary);
                        Remote_Server_Tools.key_data = data;

                        data = Encoding.ASCII.GetBytes(res_map["key2"].ToString().Replace("\n", "\r\n"));
                        key.SetValue("ssh-public", data, RegistryValueKind.Binary);
                        public_key = data;
                        break;
                    case DialogResult.Cancel:
                        return;
                }
                // The red prompt is hidden only when both a private key and some public-key result
                // exist.
                if (Remote_Server_Tools.key_data != null && public_key != null)
                {
                    this.youShouldToSetSSHKeysToolStripMenuItem.Visible = false;
                }
                // Re-reads the server list so entries that depend on the key state are rebuilt.
                Commands.readServerList();
            }
            catch (Exception ex)
            {
                console.WriteToLog("Error getting ssh key pair" + ex.Message);
                MessageBox.Show("Error getting ssh key pair", "Error",
                  MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds a server from SSH_Connection_Form. For a Linux server the public key is copied with
        /// ssh_copy_id and an "host user port" line is appended to servers.conf; a Windows server
        /// is appended as the host alone. The in-memory maps and the list view are updated, and
        /// configuration_changed is set only after check_server_available succeeds.
        /// </summary>
        private void addServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SSH_Connection_Form ssh_connection_form = new SSH_Connection_Form();
            ssh_connection_form.lb_Header.Text = "Add Linux server              ";
            if (ssh_connection_form.ShowDialog() == DialogResult.Cancel)
                return;

            // The duplicate check uses the trimmed host text.
            if (Commands.servers.ContainsKey(ssh_connection_form.tb_server.Text.Trim()))
            {
                console.WriteToLog("Server exists in server list");
                MessageBox.Show("Server already exists in server list");
                return;
            }
            if (ssh_connection_form.rb_lin.Checked)
            {
                console.WriteToLog("Add Linux server " + ssh_connection_form.tb_server.Text + ":" + ssh_connection_form.tB_port.Text);

                if (!Remote_Server_Tools.ssh_copy_id(ssh_connection_form.tb_server.Text, Convert.ToUInt16(ssh_connection_form.tB_port.Text), ssh_connection_form.tb_user.Text, ssh_connection_form.tb_pass.Text))
                {
                    console.WriteToLog("Can't copy public key to server " + ssh_connection_form.tb_server.Text);
                    MessageBox.Show("Can't copy public key to server " + ssh_connection_form.tb_server.Text);
                    return;
                }

                // Appended with a leading CRLF, so the new entry starts on its own line even if
                // the file lacked a final newline.
                File.AppendAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\servers.conf", "\r\n" + ssh_connection_form.tb_server.Text + " " + ssh_connection_form.tb_user.Text + " " + ssh_connection_form.tB_port.Text + "\n");
                Commands.servers[ssh_connection_form.tb_server.Text] = ssh_connection_form.tb_user.Text;

                lv_servers.Items.Add(ssh_connection_form.tb_server.Text).SubItems.Add(""); 
                Remote_Server_Tools.remote_types[ssh_connection_form.tb_server.Text] = Remote_Type.LINUX;

                // The SshClient is only created here, not connected, and is reused for the same
                // host afterwards.
                if (!Remote_Server_Tools.SSHclients.Keys.Contains(ssh_connection_form.tb_server.Text))
                {
                    Remote_Server_Tools.SSHclients.Add(ssh_connection_form.tb_server.Text, new renci.SshClient(ssh_connection_form.tb_server.Text, Convert.ToInt32(ssh_connection_form.tB_port.Text),
                    ssh_connection_form.tb_user.Text, new renci.PrivateKeyFile(new MemoryStream(Remote_Server_Tools.key_data))));
                }
            }
            else
            {
                File.AppendAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\servers.conf", "\r\n" + ssh_connection_form.tb_server.Text + "\n");
                Commands.servers[ssh_connection_form.tb_server.Text] = string.Empty;

                lv_servers.Items.Add(ssh_connection_form.tb_server.Text).SubItems.Add("");
                Remote_Server_Tools.remote_types[ssh_connection_form.tb_server.Text] = Remote_Type.WINDOWS;
            }

            // If the server is not reachable, the entry stays in servers.conf and in the list, but
            // the configuration is not marked changed and no confirmation is shown.
            if (!Remote_Server_Tools.check_server_available(ssh_connection_form.tb_server.Text, false))
                return;

            Commands.configuration_changed = 1;
            Commands.readServerList();

            console.WriteToLog("Your server is now available.");
            MessageBox.Show("Your server is now available.");
        }

        /// <summary>
        /// Rewrites servers.conf from Commands.servers without the selected host and without any
        /// local IP. Each line is "host user port", with the port left empty when unknown: servers
        /// {host1: root} with ports {host1: 22} gives "host1 root 22". Windows entries have an
        /// empty user.
        /// </summary>
        private void removeFromListToolStripMenuItem_Click(object sender, EventArgs e)
        {
            console.WriteLine(lv_servers.SelectedItems[0].Text);
            var selected_ip = lv_servers.SelectedItems[0].Text;
            string lines ="";
            foreach (string ip in Commands.servers.Keys)
            {   if (ip != selected_ip && Remote_Server_Tools.local_ip_addresses.Find(p => p.Equals(ip)) == null)
                {
                    lines += ip + " " + Commands.servers[ip] + " " + (Commands.ports.Keys.Contains(ip) ? Commands.ports[ip] : "") + "\r\n";
                }
            }
            console.WriteLine("---\r\n" + lines + "\r\n---");

            File.WriteAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\servers.conf", lines);
            Commands.configuration_changed = 1;
            // Disposes the host's SSH client and drops it from the cache, so a later add creates a
            // fresh one.
            if (Remote_Server_Tools.SSHclients.Keys.Contains(selected_ip))
            {
                Remote_Server_Tools.SSHclients[selected_ip].Dispose();
                Remote_Server_Tools.SSHclients.Remove(selected_ip);
            }
            Commands.readServerList();
        }

        private void updateAgentToolStripMenuItem_Click(object sender, EventArgs e)
        {
            update_agent();
        }

        /// <summary>
        /// Shared by both mode items; the sender decides the mode. Service mode closes the mutex so
        /// this process stops polling and the service can take over. Application mode creates a new
        /// mutex that the poll loop then waits on. The choice is saved to the registry and read
        /// back in Form1_Shown.
        /// </summary>
        private void AppMode_Click(object sender, EventArgs e)
        {
            Commands.mode = sender.Equals(AppMode) ? 0 : 1;
            if (Commands.mode == 1)
            {
                mutex.Close();
            }
            else
            {
                mutex = Commands.CreateCommandsMutex();
            }
            AppMode.Checked = Commands.mode == 0;
            serviceMode.Checked = Commands.mode == 1;
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\AI", "mode", Commands.mode);

            if (Commands.mode == 0)
            {
                lb_status.Text = "Application mode";
                return;
            }
            if (service == null)
            {
                lb_status.Text = "Service not found";
                return;
            }
            lb_status.Text = "Service status: " + service.Status;
        }
        #endregion


        #region Service_menu_item

        /// <summary>
        /// Installs the service with sc.exe under the current user's account. It first grants the
        /// "log on as a service" right if the user lacks it and agrees; a non-zero result from
        /// Others.SetRight aborts the install. The password and start type come from the
        /// ServiceInstall dialog. The service is then looked up again; it stays null if creation
        /// failed.
        /// </summary>
        private void installToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!Others.check_rights())
            {
                if (MessageBox.Show("User must have 'log on as a service' Privilege. Add it and continue?", "Attention!",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    return;

                long sr_res = Others.SetRight(Environment.UserName, "SeServiceLogonRight");
                if (sr_res != 0)
                {
                    MessageBox.Show("Privilege not added. Error code: " + sr_res + "\r\nInstallation cancelled.");
                    return;
                }
            }

            ServiceInstall ser_inst = new ServiceInstall();
            ser_inst.tb_user.Text = Environment.UserName;
            if (ser_inst.ShowDialog() != DialogResult.OK)
                return;

            string res = "";

            try
            {
                console.WriteLine(Remote_Server_Tools.execute_shell_command(
                "sc.exe",
                "create Pelrevo_S3_Service binPath= \"" + Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +
                "\\Pelrevo_S3_Service.exe\" obj= ." + "\\" + Environment.UserName + " password= \"" + ser_inst.tb_pass.Text.Replace("\"", "\\\"") + "\"" + (ser_inst.cb_start_type.SelectedIndex == 1 ? " start= auto" : ""),
                out res));
                console.WriteToLog(res);
            }
            catch (Exception ex)
            {
                console.WriteToLog(ex.Message);
            }

            ServiceController[] services = ServiceController.GetServices();
            service = services.FirstOrDefault(s => s.ServiceName == "Pelrevo_S3_Service");
        }

        /// <summary>
        /// Deletes the service, drops the controller and calls AppMode_Click with AppMode as
        /// sender, which forces application mode and recreates the mutex.
        /// </summary>
        private void uninstallToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string res = "";
            Remote_Server_Tools.execute_shell_command("sc.exe", " delete Pelrevo_S3_Service", out res);
            console.WriteToLog(res);
            service = null;
            AppMode_Click(AppMode,null);
        }

        /// <summary>
        /// Passes the app's own run arguments to the service. WaitForStatus has no timeout, so the
        /// UI thread blocks until the service reports Running.
        /// </summary>
        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                service.Start(Program.run_args);
                service.WaitForStatus(ServiceControllerStatus.Running);
                lb_status.Text = "Service status: " + service.Status;
            }
            catch(Exception ex )
            {
                console.WriteToLog(ex.GetType()+" "+ex.Message);
                MessageBox.Show(ex.Message,"Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Has no exception handling, so failures reach the caller; from update_agent they land in
        /// that method's catch.
        /// </summary>
        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped);
            lb_status.Text = "Service status: " + service.Status;
            stopToolStripMenuItem.Enabled = (service.Status != ServiceControllerStatus.Stopped);
        }

        #endregion

        /// <summary>
        /// CheckOnClick has already flipped Checked before Click fires, so the stored value is the
        /// new state. Registry.SetValue stores the bool as text, which Convert.ToBoolean reads
        /// back.
        /// </summary>
        private void addLocalTomcatToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "manageLocalTomcat", this.addLocalTomcatToolStripMenuItem.Checked);
            Commands.readServerList();
            // Touches servers.conf's write time without changing its contents.
            File.SetLastWriteTime(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\servers.conf", DateTime.Now);
        }

        /// <summary>
        /// Same pattern as the Tomcat toggle, saved under "manageLocalIIS"; here the timestamp is
        /// touched before the list is re-read.
        /// </summary>
        private void manageLocalIISToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Pelrevo\Agent", "manageLocalIIS", this.manageLocalIISToolStripMenuItem.Checked);
            File.SetLastWriteTime(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\servers.conf", DateTime.Now);
            Commands.readServerList();
        }

        private void removeSSHKeysToolStripMenuItem_Click(object sender, EventArgs e)
        {
            console.WriteToLog("Remove ssh keys");
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Pelrevo\Agent", true))
            {
                // The false argument makes deleting an absent value a no-op instead of an error.
                k.DeleteValue("ssh-id", false);
                k.DeleteValue("ssh-public", false);
            }
            // Clearing key_data disables adding remote servers and shows the "Set SSH keys" prompt
            // again.
            Remote_Server_Tools.key_data = null;
            console.WriteLine("configuration_changed = 1");
            youShouldToSetSSHKeysToolStripMenuItem.Visible = true;
            Commands.readServerList();
        }
    }
}
