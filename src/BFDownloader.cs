/*
 * Downloads a missing game map from a server and then launches the game. The server is first
 * queried through an external command-line process to learn the current map name. If the map
 * folder is absent locally, a TCP handshake on port 8001 returns a base download URL. Eight files
 * are then fetched one after another through a single shared WebClient. Each completion handler
 * picks the next file and restarts the download, while a one-second timer and progress events keep
 * the size, speed and time labels current. Shared fields carry the file index, timings and paths
 * between these calls.
 */
using System;
using System.IO;
using com.ms.vjsharp.util;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BFDownloader
{
    public class BFDownloader : System.Windows.Forms.Form
    {
        /// <summary>
        /// Index of the current file in the eight-file sequence, from 0 to 7. It is raised to 8
        /// once the sequence is past its end. Its value picks the file name in bytFilAttLaddaNer.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public int filerNerladdade;

        /// <summary>
        /// Seconds spent on the current file, counted by timer1. It is reset to 1 rather than 0, so
        /// the speed division in visaStorlekOchHastighet never divides by zero.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public int nerladdadTid;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public int procent;

        /// <summary>
        /// Sum of the per-file seconds. It starts at 1, so the overall speed in bytFilAttLaddaNer
        /// divides by at least 1.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public int totalTid;

        /// <summary>
        /// Sum of each finished file's rounded size in megabytes.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public double totalFilstorlek;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public long totalNerladdningsHastighet;

        /// <summary>
        /// Content-Length reported by the server for the current file. WebResponse gives -1 when
        /// the length is unknown.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public long filStorlekHTTP;

        /// <summary>
        /// Set only when the eighth file (index 7) completes without error. It decides whether the
        /// end of the sequence counts as success.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public bool clientNerladdad;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public decimal filStorlekLocalAvrundat;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public decimal filStorlekHTTPAvrundat;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public decimal nerladdningsHastighetAvrundat;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public decimal totalFilStorlekAvrundat;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public decimal totalNerladdningsHastighetAvrundat;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public System.IO.FileInfo fi1;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public string IP;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public string port;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public string mapName;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public string dir;

        [com.ms.vjsharp.cor.JavaFlags(0)]
        public string filnamn;

        /// <summary>
        /// Base URL ending in a slash. It has the map's Info path appended, and later trimmed back
        /// off.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public string downloadAdress;

        /// <summary>
        /// Shared by all eight downloads. Event handlers are attached per file and detached before
        /// the next one.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(0)]
        public System.Net.WebClient Client;

        private System.ComponentModel.IContainer components;

        private Label label_tid;
        private Label label_filStorlek;
        private Button button1;
        private ProgressBar progressBar1;
        private Label label_status;
        private Label label_hastighet;
        public System.Windows.Forms.Timer timer1;
        private TextBox textBox_IP;
        private Button button_connect;
        private Label label_mbNerladdat;
        private Label label_statuslog;
        private Label label_mapname;
        private Label label_filnamn;
        private Label label_IPquery;
        private GroupBox groupBox_statuslog;
        private GroupBox groupBox_fileinfo;
        private GroupBox groupBox_options_download;
        private RadioButton radioButton_downloadmaps_yes;
        private GroupBox groupBox_options_launch;
        private RadioButton radioButton_launch_yes;
        private RadioButton radioButton_launch_no;
        private RadioButton radioButton_downloadmaps_ask;
        private GroupBox groupBox_BFDL;
        private Button button_exit;
        private LinkLabel linkLabel_bfdlAdress;
        private System.Windows.Forms.Label label1;
        private Button button_join;
        private TextBox textBox_port;
        private Label label2;
        private Label label_tidkvar;

        /// <summary>
        /// When more than five arguments arrive, args[3] and args[5] become IP and port and the
        /// download starts at once. Otherwise the IP and port boxes and the connect button are
        /// unlocked for manual entry.
        /// </summary>
        public BFDownloader(string[] args)
        {
            filerNerladdade = 0;
            nerladdadTid = 1;
            procent = 1;
            totalTid = 1;
            totalFilstorlek = 0;
            totalNerladdningsHastighet = 0;
            clientNerladdad = false;
            mapName = null;
            downloadAdress = null;
            Client = new System.Net.WebClient();
            InitializeComponent();
            if (args.Length > 5)
            {
                IP = args[3];
                port = args[5];
                textBox_IP.Text = IP;
                textBox_port.Text = port;
                anslutOchLaddaNer(IP);
                return;
            }
            else
            {
                label_statuslog.Text = "*No parameters received, please enter IP manually\n";
                textBox_IP.ReadOnly = false;
                textBox_port.ReadOnly = false;
                button_connect.Enabled = true;
                return;
            }
        }

        /// <summary>
        /// Disposes the designer container, which owns timer1, before the base form cleanup.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(4)]
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls. It sets timer1 to tick every 1000 ms and wires the
        /// connect, join, exit and link handlers. The IP and port boxes start read-only and the
        /// connect button starts disabled, so the constructor decides which become editable.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BFDownloader));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label_mbNerladdat = new System.Windows.Forms.Label();
            this.label_tid = new System.Windows.Forms.Label();
            this.label_hastighet = new System.Windows.Forms.Label();
            this.label_filStorlek = new System.Windows.Forms.Label();
            this.textBox_IP = new System.Windows.Forms.TextBox();
            this.button_connect = new System.Windows.Forms.Button();
            this.label_statuslog = new System.Windows.Forms.Label();
            this.label_tidkvar = new System.Windows.Forms.Label();
            this.label_mapname = new System.Windows.Forms.Label();
            this.label_filnamn = new System.Windows.Forms.Label();
            this.label_IPquery = new System.Windows.Forms.Label();
            this.groupBox_statuslog = new System.Windows.Forms.GroupBox();
            this.groupBox_fileinfo = new System.Windows.Forms.GroupBox();
            this.groupBox_options_download = new System.Windows.Forms.GroupBox();
            this.radioButton_downloadmaps_ask = new System.Windows.Forms.RadioButton();
            this.radioButton_downloadmaps_yes = new System.Windows.Forms.RadioButton();
            this.groupBox_options_launch = new System.Windows.Forms.GroupBox();
            this.radioButton_launch_no = new System.Windows.Forms.RadioButton();
            this.radioButton_launch_yes = new System.Windows.Forms.RadioButton();
            this.groupBox_BFDL = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.linkLabel_bfdlAdress = new System.Windows.Forms.LinkLabel();
            this.button_exit = new System.Windows.Forms.Button();
            this.button_join = new System.Windows.Forms.Button();
            this.textBox_port = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox_statuslog.SuspendLayout();
            this.groupBox_fileinfo.SuspendLayout();
            this.groupBox_options_download.SuspendLayout();
            this.groupBox_options_launch.SuspendLayout();
            this.groupBox_BFDL.SuspendLayout();
            this.SuspendLayout();
            // progressBar1
            this.progressBar1.Location = new System.Drawing.Point(9, 130);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(301, 19);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 3;
            // timer1
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // label_mbNerladdat
            this.label_mbNerladdat.AutoSize = true;
            this.label_mbNerladdat.Location = new System.Drawing.Point(7, 79);
            this.label_mbNerladdat.Name = "label_mbNerladdat";
            this.label_mbNerladdat.Size = new System.Drawing.Size(69, 13);
            this.label_mbNerladdat.TabIndex = 4;
            this.label_mbNerladdat.Text = "Downloaded: ";
            // label_tid
            this.label_tid.AutoSize = true;
            this.label_tid.Location = new System.Drawing.Point(7, 53);
            this.label_tid.Name = "label_tid";
            this.label_tid.Size = new System.Drawing.Size(29, 13);
            this.label_tid.TabIndex = 5;
            this.label_tid.Text = "Time:";
            // label_hastighet
            this.label_hastighet.AutoSize = true;
            this.label_hastighet.Location = new System.Drawing.Point(7, 92);
            this.label_hastighet.Name = "label_hastighet";
            this.label_hastighet.Size = new System.Drawing.Size(74, 13);
            this.label_hastighet.TabIndex = 6;
            this.label_hastighet.Text = "Avg DL-speed:";
            // label_filStorlek
            this.label_filStorlek.AutoSize = true;
            this.label_filStorlek.Location = new System.Drawing.Point(7, 66);
            this.label_filStorlek.Name = "label_filStorlek";
            this.label_filStorlek.Size = new System.Drawing.Size(43, 13);
            this.label_filStorlek.TabIndex = 7;
            this.label_filStorlek.Text = "Filesize: ";
            // textBox_IP
            this.textBox_IP.Location = new System.Drawing.Point(37, 9);
            this.textBox_IP.Name = "textBox_IP";
            this.textBox_IP.ReadOnly = true;
            this.textBox_IP.Size = new System.Drawing.Size(200, 20);
            this.textBox_IP.TabIndex = 8;
            // button_connect
            this.button_connect.Enabled = false;
            this.button_connect.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button_connect.Location = new System.Drawing.Point(389, 8);
            this.button_connect.Name = "button_connect";
            this.button_connect.Size = new System.Drawing.Size(131, 20);
            this.button_connect.TabIndex = 9;
            this.button_connect.Text = "Connect and download";
            this.button_connect.Click += new System.EventHandler(this.button_connect_Click);
            // label_statuslog
            this.label_statuslog.AutoSize = true;
            this.label_statuslog.Location = new System.Drawing.Point(6, 16);
            this.label_statuslog.Name = "label_statuslog";
            this.label_statuslog.Size = new System.Drawing.Size(59, 13);
            this.label_statuslog.TabIndex = 10;
            this.label_statuslog.Text = "label_status";
            // label_tidkvar
            this.label_tidkvar.AutoSize = true;
            this.label_tidkvar.Location = new System.Drawing.Point(7, 105);
            this.label_tidkvar.Name = "label_tidkvar";
            this.label_tidkvar.Size = new System.Drawing.Size(49, 13);
            this.label_tidkvar.TabIndex = 12;
            this.label_tidkvar.Text = "Time left: ";
            // label_mapname
            this.label_mapname.AutoSize = true;
            this.label_mapname.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_mapname.Location = new System.Drawing.Point(6, 16);
            this.label_mapname.Name = "label_mapname";
            this.label_mapname.Size = new System.Drawing.Size(109, 24);
            this.label_mapname.TabIndex = 13;
            this.label_mapname.Text = "Mapname: ";
            // label_filnamn
            this.label_filnamn.AutoSize = true;
            this.label_filnamn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_filnamn.Location = new System.Drawing.Point(8, 40);
            this.label_filnamn.Name = "label_filnamn";
            this.label_filnamn.Size = new System.Drawing.Size(73, 13);
            this.label_filnamn.TabIndex = 14;
            this.label_filnamn.Text = "Current file: ";
            // label_IPquery
            this.label_IPquery.AutoSize = true;
            this.label_IPquery.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_IPquery.Location = new System.Drawing.Point(11, 12);
            this.label_IPquery.Name = "label_IPquery";
            this.label_IPquery.Size = new System.Drawing.Size(19, 13);
            this.label_IPquery.TabIndex = 15;
            this.label_IPquery.Text = "IP:";
            // groupBox_statuslog
            this.groupBox_statuslog.Controls.Add(this.label_statuslog);
            this.groupBox_statuslog.Location = new System.Drawing.Point(12, 35);
            this.groupBox_statuslog.Name = "groupBox_statuslog";
            this.groupBox_statuslog.Size = new System.Drawing.Size(466, 323);
            this.groupBox_statuslog.TabIndex = 16;
            this.groupBox_statuslog.TabStop = false;
            this.groupBox_statuslog.Text = "Status";
            // groupBox_fileinfo
            this.groupBox_fileinfo.Controls.Add(this.label_filnamn);
            this.groupBox_fileinfo.Controls.Add(this.label_mapname);
            this.groupBox_fileinfo.Controls.Add(this.label_tidkvar);
            this.groupBox_fileinfo.Controls.Add(this.label_filStorlek);
            this.groupBox_fileinfo.Controls.Add(this.label_hastighet);
            this.groupBox_fileinfo.Controls.Add(this.label_tid);
            this.groupBox_fileinfo.Controls.Add(this.label_mbNerladdat);
            this.groupBox_fileinfo.Controls.Add(this.progressBar1);
            this.groupBox_fileinfo.Location = new System.Drawing.Point(484, 35);
            this.groupBox_fileinfo.Name = "groupBox_fileinfo";
            this.groupBox_fileinfo.Size = new System.Drawing.Size(316, 163);
            this.groupBox_fileinfo.TabIndex = 17;
            this.groupBox_fileinfo.TabStop = false;
            this.groupBox_fileinfo.Text = "Fileinfo";
            // groupBox_options_download
            this.groupBox_options_download.Controls.Add(this.radioButton_downloadmaps_ask);
            this.groupBox_options_download.Controls.Add(this.radioButton_downloadmaps_yes);
            this.groupBox_options_download.Location = new System.Drawing.Point(484, 254);
            this.groupBox_options_download.Name = "groupBox_options_download";
            this.groupBox_options_download.Size = new System.Drawing.Size(316, 44);
            this.groupBox_options_download.TabIndex = 19;
            this.groupBox_options_download.TabStop = false;
            this.groupBox_options_download.Text = "Download maps you don\'t have?";
            // radioButton_downloadmaps_ask
            this.radioButton_downloadmaps_ask.AutoSize = true;
            this.radioButton_downloadmaps_ask.Enabled = false;
            this.radioButton_downloadmaps_ask.Location = new System.Drawing.Point(80, 19);
            this.radioButton_downloadmaps_ask.Name = "radioButton_downloadmaps_ask";
            this.radioButton_downloadmaps_ask.Size = new System.Drawing.Size(39, 17);
            this.radioButton_downloadmaps_ask.TabIndex = 21;
            this.radioButton_downloadmaps_ask.TabStop = false;
            this.radioButton_downloadmaps_ask.Text = "Ask";
            // radioButton_downloadmaps_yes
            this.radioButton_downloadmaps_yes.AutoSize = true;
            this.radioButton_downloadmaps_yes.Checked = true;
            this.radioButton_downloadmaps_yes.Location = new System.Drawing.Point(9, 21);
            this.radioButton_downloadmaps_yes.Name = "radioButton_downloadmaps_yes";
            this.radioButton_downloadmaps_yes.Size = new System.Drawing.Size(39, 17);
            this.radioButton_downloadmaps_yes.TabIndex = 0;
            this.radioButton_downloadmaps_yes.Text = "Yes";
            // groupBox_options_launch
            this.groupBox_options_launch.Controls.Add(this.radioButton_launch_no);
            this.groupBox_options_launch.Controls.Add(this.radioButton_launch_yes);
            this.groupBox_options_launch.Location = new System.Drawing.Point(484, 204);
            this.groupBox_options_launch.Name = "groupBox_options_launch";
            this.groupBox_options_launch.Size = new System.Drawing.Size(316, 44);
            this.groupBox_options_launch.TabIndex = 20;
            this.groupBox_options_launch.TabStop = false;
            this.groupBox_options_launch.Text = "Launch game when download is complete?";
            // radioButton_launch_no
            this.radioButton_launch_no.AutoSize = true;
            this.radioButton_launch_no.Location = new System.Drawing.Point(80, 21);
            this.radioButton_launch_no.Name = "radioButton_launch_no";
            this.radioButton_launch_no.Size = new System.Drawing.Size(35, 17);
            this.radioButton_launch_no.TabIndex = 1;
            this.radioButton_launch_no.TabStop = false;
            this.radioButton_launch_no.Text = "No";
            // radioButton_launch_yes
            this.radioButton_launch_yes.AutoSize = true;
            this.radioButton_launch_yes.Checked = true;
            this.radioButton_launch_yes.Location = new System.Drawing.Point(9, 21);
            this.radioButton_launch_yes.Name = "radioButton_launch_yes";
            this.radioButton_launch_yes.Size = new System.Drawing.Size(39, 17);
            this.radioButton_launch_yes.TabIndex = 0;
            this.radioButton_launch_yes.Text = "Yes";
            // groupBox_BFDL
            this.groupBox_BFDL.Controls.Add(this.label1);
            this.groupBox_BFDL.Controls.Add(this.linkLabel_bfdlAdress);
            this.groupBox_BFDL.Controls.Add(this.button_exit);
            this.groupBox_BFDL.Location = new System.Drawing.Point(484, 304);
            this.groupBox_BFDL.Name = "groupBox_BFDL";
            this.groupBox_BFDL.Size = new System.Drawing.Size(316, 54);
            this.groupBox_BFDL.TabIndex = 21;
            this.groupBox_BFDL.TabStop = false;
            this.groupBox_BFDL.Text = "BFDL";
            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Version 0.1 beta";
            // linkLabel_bfdlAdress
            this.linkLabel_bfdlAdress.AutoSize = true;
            this.linkLabel_bfdlAdress.Location = new System.Drawing.Point(6, 30);
            this.linkLabel_bfdlAdress.Name = "linkLabel_bfdlAdress";
            this.linkLabel_bfdlAdress.Size = new System.Drawing.Size(120, 13);
            this.linkLabel_bfdlAdress.TabIndex = 1;
            this.linkLabel_bfdlAdress.TabStop = true;
            this.linkLabel_bfdlAdress.Text = "http://downloads.example/bfdl";
            this.linkLabel_bfdlAdress.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel_bfdlAdress_LinkClicked);
            // button_exit
            this.button_exit.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button_exit.Location = new System.Drawing.Point(266, 26);
            this.button_exit.Name = "button_exit";
            this.button_exit.Size = new System.Drawing.Size(44, 18);
            this.button_exit.TabIndex = 0;
            this.button_exit.Text = "EXIT";
            this.button_exit.Click += new System.EventHandler(this.button_exit_Click);
            // button_join
            this.button_join.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button_join.Location = new System.Drawing.Point(526, 9);
            this.button_join.Name = "button_join";
            this.button_join.Size = new System.Drawing.Size(78, 20);
            this.button_join.TabIndex = 22;
            this.button_join.Text = "Join game";
            this.button_join.Click += new System.EventHandler(this.button_join_Click);
            // textBox_port
            this.textBox_port.Location = new System.Drawing.Point(287, 9);
            this.textBox_port.Name = "textBox_port";
            this.textBox_port.ReadOnly = true;
            this.textBox_port.Size = new System.Drawing.Size(95, 20);
            this.textBox_port.TabIndex = 23;
            this.textBox_port.Text = "16567";
            // label2
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(249, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(30, 13);
            this.label2.TabIndex = 24;
            this.label2.Text = "Port:";
            // BFDownloader
            this.AcceptButton = this.button_connect;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(813, 364);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox_port);
            this.Controls.Add(this.button_join);
            this.Controls.Add(this.groupBox_BFDL);
            this.Controls.Add(this.groupBox_options_launch);
            this.Controls.Add(this.groupBox_fileinfo);
            this.Controls.Add(this.groupBox_statuslog);
            this.Controls.Add(this.label_IPquery);
            this.Controls.Add(this.button_connect);
            this.Controls.Add(this.textBox_IP);
            this.Controls.Add(this.groupBox_options_download);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "BFDownloader";
            this.Text = "BFDL";
            this.groupBox_statuslog.ResumeLayout(false);
            this.groupBox_statuslog.PerformLayout();
            this.groupBox_fileinfo.ResumeLayout(false);
            this.groupBox_fileinfo.PerformLayout();
            this.groupBox_options_download.ResumeLayout(false);
            this.groupBox_options_download.PerformLayout();
            this.groupBox_options_launch.ResumeLayout(false);
            this.groupBox_options_launch.PerformLayout();
            this.groupBox_BFDL.ResumeLayout(false);
            this.groupBox_BFDL.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Resets the file counter and success flag, then queries the map name. If the query fails,
        /// getMapName has already restored the controls and nothing more happens. An existing map
        /// folder skips downloading and either launches the game or asks the user to press join.
        /// Otherwise a successful handshake creates the Info folder and starts the first file, the
        /// map's .desc file.
        /// </summary>
        public virtual void anslutOchLaddaNer(string IP)
        {
            this.filerNerladdade = 0;
            this.clientNerladdad = false;
            this.button_join.Enabled = false;
            label_statuslog.Text = "*Connecting to server: " + IP + ":" + port + "\n";
            if (getMapName(IP) == true)
            {
                string mapdir = "mods\\bf2\\levels\\" + mapName;
                if (Directory.Exists(mapdir) == true)
                {
                    textBox_IP.ReadOnly = false;
                    textBox_port.ReadOnly = false;
                    button_connect.Enabled = true;
                    button_join.Enabled = true;
                    label_statuslog.Text = label_statuslog.Text + "*You already have this map.\n";
                    if (radioButton_launch_yes.Checked == true)
                        startaSpelet();
                    else
                        label_statuslog.Text = label_statuslog.Text + "*Press join game to join the game.\n";
                    return;
                }
                else
                {
                    label_statuslog.Text = label_statuslog.Text + "*You don\'t have this map, downloading.\n";
                    if (connectToBfdlServer(IP) == true)
                    {
                        Directory.CreateDirectory("mods\\bf2\\levels\\" + mapName + "\\Info");
                        dir = "mods\\bf2\\levels\\" + mapName + "\\Info\\";
                        label_statuslog.Text = label_statuslog.Text + "Done \n*Downloading files.\n\n";
                        // downloadAdress already ends in a slash, so this yields base/map/Info/.
                        // Step 6 of bytFilAttLaddaNer later removes the trailing "Info/".
                        this.downloadAdress = this.downloadAdress + mapName + "/Info/";
                        filnamn = mapName + ".desc";
                        laddaNerFil();
                        return;
                    }
                    else
                    {
                        textBox_IP.ReadOnly = false;
                        textBox_port.ReadOnly = false;
                        button_connect.Enabled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the query process with XML output against the sanitized IP on port 29900 and keeps
        /// the last stdout line ending in the closing map tag. It then strips the tags, swaps
        /// spaces for underscores and validates the result as a folder name. On any failure it
        /// re-enables the connect and join buttons and both text boxes, and returns false.
        /// </summary>
        public virtual bool getMapName(string IP)
        {
            label_statuslog.Text = label_statuslog.Text + "*Sending query to server\n";
            try
            {
                string processpath = "qstat.exe";
                string processargument = "-xml -gs2 " + rensaArgument(IP) + ":29900";
                ProcessStartInfo startinfo = new ProcessStartInfo(processpath, processargument);
                startinfo.UseShellExecute = false;
                startinfo.RedirectStandardOutput = true;
                Process proc = Process.Start(startinfo);
                int lines = 0;
                string[] temparray = new string[300];
                string temp = null;
                for (; ; )
                {
                    lines++;
                    // lines is incremented before use, so index 0 stays empty and the array
                    // doubles when the index reaches its length. For example, at 300 it grows to
                    // 600 before slot 300 is written.
                    if (lines == temparray.Length)
                        Array.Resize(ref temparray, temparray.Length * 2);
                    // ReadLine returns null at end of stream, which ends the loop. The process is
                    // only waited on after its output has been drained.
                    temparray[lines] = proc.StandardOutput.ReadLine();
                    if (temparray[lines] == null)
                        break;
                    if (temparray[lines].EndsWith("</map>"))
                        temp = temparray[lines];
                }
                proc.WaitForExit();
                if (temp != null)
                {
                    temp = temp.Trim();
                    // Removes the five-character opening tag, then the six-character closing tag.
                    // For example, "<map>Gulf City</map>" becomes "Gulf City", then "Gulf_City".
                    temp = temp.Remove(0, 5);
                    temp = temp.Remove(temp.Length - 6);
                    temp = temp.Replace(' ', '_');
                    // Rejects empty names, "." and "..", and names with invalid file-name
                    // characters. mapName therefore stays one folder name under the levels
                    // directory.
                    if (!arGiltigtMappnamn(temp))
                    {
                        label_statuslog.Text = label_statuslog.Text + "*ERROR: Invalid mapname received from server\n";
                        button_connect.Enabled = true;
                        button_join.Enabled = true;
                        textBox_IP.ReadOnly = false;
                        textBox_port.ReadOnly = false;
                        return false;
                    }
                    mapName = temp;
                    label_statuslog.Text = label_statuslog.Text + "*Mapname: " + mapName + "\n";
                    label_mapname.Text = "Mapname: " + mapName;
                    return true;
                }
                else
                {
                    label_statuslog.Text = label_statuslog.Text + "*ERROR: Could not query server\n";
                    button_connect.Enabled = true;
                    button_join.Enabled = true;
                    textBox_IP.ReadOnly = false;
                    textBox_port.ReadOnly = false;
                    return false;
                }
            }
            catch (Win32Exception ex)
            {
                label_statuslog.Text = label_statuslog.Text + "*ERROR: Could not find qStat\n";
                button_connect.Enabled = true;
                button_join.Enabled = true;
                textBox_IP.ReadOnly = false;
                textBox_port.ReadOnly = false;
                return false;
            }
        }

        /// <summary>
        /// Connects with 3-second send and receive timeouts and writes the version string. It then
        /// takes one Read of at most 100 bytes as the download URL, mapping each byte straight to a
        /// char. A trailing slash is ensured so later path concatenation works. Socket and IO
        /// errors are logged, and the method returns false.
        /// </summary>
        public virtual bool connectToBfdlServer(string IP_nr)
        {
            TcpClient tcpsocket = new TcpClient();
            try
            {
                label_statuslog.Text = label_statuslog.Text + "*Connecting to BFDL-server...";
                tcpsocket.ReceiveTimeout = 3000;
                tcpsocket.SendTimeout = 3000;
                tcpsocket.Connect(IP_nr, 8001);
                label_statuslog.Text = label_statuslog.Text + "Connected.\n";
                string bfdlversion = "BFDL version 0.1";
                byte[] temparray = new byte[100];
                char[] chars = new char[100];
                Stream ns = tcpsocket.GetStream();
                ASCIIEncoding asen = new ASCIIEncoding();
                byte[] ba = asen.GetBytes(bfdlversion);
                ns.Write(ba, 0, ba.Length);
                label_statuslog.Text = label_statuslog.Text + "*Receiving adress to fileserver...";
                // A single Read call: whatever arrives in the first chunk, up to 100 bytes, is the
                // whole address.
                int numberOfBytesRead = ns.Read(temparray, 0, 100);
                for (int i = 0; i < numberOfBytesRead; i++)
                    chars[i] = System.Convert.ToChar(temparray[i]);
                tcpsocket.Close();
                downloadAdress = new String(chars, 0, numberOfBytesRead);
                if (downloadAdress.EndsWith("/"))
                    return true;
                else
                    downloadAdress = downloadAdress + "/";
                return true;
            }
            catch (SocketException se)
            {
                label_statuslog.Text = label_statuslog.Text + "\n*Error: " + se.SocketErrorCode;
                return false;
            }
            catch (IOException ioe)
            {
                label_statuslog.Text = label_statuslog.Text + "\n*Error: IO-ERROR";
                return false;
            }
            finally
            {
                tcpsocket.Close();
            }
        }

        /// <summary>
        /// Attaches the completion and progress handlers and fetches the size with a separate
        /// request. It then starts the asynchronous download into dir and restarts the seconds
        /// counter. A WebException, including one from the size request, logs the error and moves
        /// on to the next file. A malformed URI logs and stops the chain.
        /// </summary>
        public virtual void laddaNerFil()
        {
            try
            {
                Uri URI = new Uri(downloadAdress + filnamn);
                Client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.file_Done);
                Client.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(this.file_Progress);
                taRedaPaFilStorlek(URI);
                Client.DownloadFileAsync(URI, dir + filnamn);
                nerladdadTid = 1;
                timer1.Start();
                label_statuslog.Text = label_statuslog.Text + "*Downloading " + filnamn;
            }
            catch (WebException ex)
            {
                label_statuslog.Text = label_statuslog.Text + "*ERROR:  " + filnamn + "  " + ex.Message + "\n";
                // Skipping still advances the sequence. Only the final file's success decides the
                // outcome, through clientNerladdad.
                if (filerNerladdade < 8)
                    bytFilAttLaddaNer();
                return;
            }
            catch (UriFormatException ex)
            {
                label_statuslog.Text = label_statuslog.Text + "*ERROR: " + ex.Message;
                return;
            }
        }

        /// <summary>
        /// Issues a separate request just to read ContentLength, converted to megabytes with two
        /// decimals. For example, 2,345,678 bytes gives 2.345678, shown as 2.35mb.
        /// </summary>
        public virtual void taRedaPaFilStorlek(System.Uri fileAdress)
        {
            System.Net.WebRequest req = System.Net.WebRequest.Create(fileAdress);
            System.Net.WebResponse resp = req.GetResponse();
            this.filStorlekHTTP = resp.ContentLength;
            this.filStorlekHTTPAvrundat = new Decimal(this.filStorlekHTTP / 1000000.0f);
            this.filStorlekHTTPAvrundat = System.Decimal.Round(this.filStorlekHTTPAvrundat, 2);
            this.label_filStorlek.Text = "Filesize: " + this.filStorlekHTTPAvrundat + "mb:";
            resp.Close();
        }

        public virtual void file_Progress(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            visaStorlekOchHastighet();
        }

        /// <summary>
        /// On error, stops the timer, logs and advances. On success, it refreshes the statistics
        /// once more so the logged size and speed match the finished file. It then adds them to the
        /// totals and advances.
        /// </summary>
        public virtual void file_Done(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                timer1.Stop();
                label_statuslog.Text = label_statuslog.Text + " ERROR! - " + e.Error.Message + "\n";
                bytFilAttLaddaNer();
                return;
            }
            visaStorlekOchHastighet();
            label_statuslog.Text = label_statuslog.Text + " DONE! - " + this.filStorlekLocalAvrundat + "mb in " + nerladdadTid + "sec (" + this.nerladdningsHastighetAvrundat + "kb/s)\n";
            this.totalFilstorlek = this.totalFilstorlek + System.Decimal.ToDouble(filStorlekLocalAvrundat);
            this.totalTid = this.totalTid + nerladdadTid;
            timer1.Stop();
            // Index 7 is client.zip, the last file, so only its success marks the whole download
            // as complete.
            if (filerNerladdade == 7)
                this.clientNerladdad = true;
            bytFilAttLaddaNer();
        }

        /// <summary>
        /// Advances the index and detaches the handlers, so the next laddaNerFil call leaves
        /// exactly one subscription of each. It then either picks the next file name or, past index
        /// 7, reports the overall result. Delegate removal matches on target and method, so the new
        /// delegates here remove the ones added earlier.
        /// </summary>
        public virtual void bytFilAttLaddaNer()
        {
            filerNerladdade++;
            Client.DownloadFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(this.file_Done);
            Client.DownloadProgressChanged -= new System.Net.DownloadProgressChangedEventHandler(this.file_Progress);
            if (filerNerladdade < 8)
            {
                if (filerNerladdade == 1)
                    filnamn = "favoriteMap.png";
                else if (filerNerladdade == 2)
                    filnamn = "gpm_cq_16_menuMap.png";
                else if (filerNerladdade == 3)
                    filnamn = "gpm_cq_32_menuMap.png";
                else if (filerNerladdade == 4)
                    filnamn = "gpm_cq_64_menuMap.png";
                else if (filerNerladdade == 5)
                    filnamn = "loadmap.png";
                else if (filerNerladdade == 6)
                {
                    // Both strings end in five characters of Info plus a separator, so removing
                    // five moves them to the map folder. For example, base/map/Info/ becomes
                    // base/map/. The two zip files are saved there instead of in Info.
                    this.downloadAdress = this.downloadAdress.Remove(this.downloadAdress.Length - 5, 5);
                    dir = dir.Remove(dir.Length - 5, 5);
                    System.Console.WriteLine(this.downloadAdress);
                    this.filnamn = "server.zip";
                }
                else if (filerNerladdade == 7)
                    filnamn = "client.zip";
                this.label_filnamn.Text = "Current file: " + filnamn;
                laddaNerFil();
                return;
            }
            else
            {
                if (this.clientNerladdad == true)
                {
                    this.totalFilStorlekAvrundat = new Decimal(this.totalFilstorlek);
                    // Megabytes times 1000 over seconds gives the kb/s figure. For example, 12 MB
                    // over 60 s gives 200 kb/s.
                    this.totalNerladdningsHastighetAvrundat = new Decimal(1000 * this.totalFilstorlek / this.totalTid);
                    this.totalNerladdningsHastighetAvrundat = System.Decimal.Round(this.totalNerladdningsHastighetAvrundat, 0);
                    label_statuslog.Text = label_statuslog.Text + "\n*All files downloaded - " + this.totalFilStorlekAvrundat + "mb in " + this.totalTid + "sec (" + this.totalNerladdningsHastighetAvrundat + "kb/s)\n";
                    this.button_join.Enabled = true;
                    textBox_IP.ReadOnly = false;
                    textBox_port.ReadOnly = false;
                    button_connect.Enabled = true;
                    if (radioButton_launch_yes.Checked == true)
                        startaSpelet();
                    else
                    {
                        MessageBox.Show("Download complete!", "BFDownloader");
                        label_statuslog.Text = label_statuslog.Text + "*Press join game to join the game.\n";
                    }
                    return;
                }
                else
                {
                    // Reached when client.zip failed. The controls are left locked on this path.
                    label_statuslog.Text = label_statuslog.Text + "\n*ERROR: All files could not be found. Map is not downloaded!";
                    return;
                }
            }
        }

        /// <summary>
        /// Both IP and port pass through rensaArgument before joining the argument string, so
        /// neither can split into extra command-line arguments.
        /// </summary>
        public virtual void startaSpelet()
        {
            label_statuslog.Text = label_statuslog.Text + "*Launching game!\n";
            try
            {
                Process.Start("bf2.exe", "+restart 1 +joinServer " + rensaArgument(IP) + " +port " + rensaArgument(port));
            }
            catch (Win32Exception ex)
            {
                label_statuslog.Text = label_statuslog.Text + "*ERROR: Could not find bf2.exe\n";
                return;
            }
        }

        /// <summary>
        /// Path.GetInvalidFileNameChars includes the directory separators, so a name passing this
        /// check cannot reach outside the levels folder.
        /// </summary>
        private static bool arGiltigtMappnamn(string namn)
        {
            if (string.IsNullOrEmpty(namn) || namn == "." || namn == "..")
                return false;
            return namn.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static string rensaArgument(string varde)
        {
            if (varde == null)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (char c in varde)
            {
                if (!char.IsWhiteSpace(c) && c != '"')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fires every second while a file downloads. It only counts seconds; the speed and
        /// time-left figures are recomputed on progress events.
        /// </summary>
        private void timer1_Tick(object sender, System.EventArgs e)
        {
            nerladdadTid++;
            label_tid.Text = "Time: " + nerladdadTid + "sec";
        }

        /// <summary>
        /// Reads the partial file's length from disk to compute downloaded MB, average speed and
        /// remaining time. For example, 2.35 MB after 10 s gives 235 kb/s. With 1,000,000 bytes
        /// left, that is 1,000,000 / 235 / 1000, or about 4.26 before the conversion to int.
        /// </summary>
        public virtual void visaStorlekOchHastighet()
        {
            this.fi1 = new System.IO.FileInfo(this.dir + this.filnamn);
            double localFileSize = this.fi1.Length;
            double diff = this.filStorlekHTTP - localFileSize;
            this.filStorlekLocalAvrundat = new Decimal(localFileSize / 1000000);
            this.filStorlekLocalAvrundat = System.Decimal.Round(this.filStorlekLocalAvrundat, 2);
            this.label_mbNerladdat.Text = "Downloaded: " + this.filStorlekLocalAvrundat + "mb";
            double nerladdningsHastighet = System.Decimal.ToDouble(filStorlekLocalAvrundat) * 1000 / nerladdadTid;
            int tidKvar = Utilities.doubleToInt(diff / nerladdningsHastighet / 1000);
            this.label_tidkvar.Text = "Time left: " + tidKvar + "sec";
            this.nerladdningsHastighetAvrundat = new Decimal(nerladdningsHastighet);
            this.nerladdningsHastighetAvrundat = System.Decimal.Round(this.nerladdningsHastighetAvrundat, 0);
            this.label_hastighet.Text = "Avg. DL-speed: " + this.nerladdningsHastighetAvrundat + "kb/s";
            // The progress bar keeps its default 0–100 range. The percentage is only applied when
            // the server reported a length, because ContentLength is -1 when unknown.
            procent = Utilities.doubleToInt(localFileSize / filStorlekHTTP * 100);
            if (this.filStorlekHTTP >= 0)
                progressBar1.Value = procent;
        }

        /// <summary>
        /// Locks the inputs and both buttons while the attempt runs, copies the box values into IP
        /// and port, then starts the same flow the constructor uses.
        /// </summary>
        private void button_connect_Click(object sender, System.EventArgs e)
        {
            this.textBox_IP.ReadOnly = true;
            this.textBox_port.ReadOnly = true;
            this.button_connect.Enabled = false;
            this.button_join.Enabled = false;
            this.IP = this.textBox_IP.Text;
            this.port = this.textBox_port.Text;
            anslutOchLaddaNer(this.textBox_IP.Text);
        }

        private void button_exit_Click(object sender, System.EventArgs e)
        {
            // Ends the process immediately with exit code 0, bypassing the normal form-closing
            // sequence.
            System.Environment.Exit(0);
        }

        private void button_join_Click(object sender, System.EventArgs e)
        {
            startaSpelet();
        }

        private void linkLabel_bfdlAdress_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://downloads.example/bfdl/");
        }

        /// <summary>
        /// Calls ObjectImpl.clone on this before returning the base shallow copy.
        /// </summary>
        [com.ms.vjsharp.cor.JavaFlags(4227077)]
        [com.ms.vjsharp.cor.JavaThrownExceptions("1;java/lang/CloneNotSupportedException;")]
        public virtual object MemberwiseClone()
        {
            com.ms.vjsharp.lang.ObjectImpl.clone(this);
            return base.MemberwiseClone();
        }
    }
}
