/*
 * Shows a form whose four worker threads each pin themselves to one core with SetThreadCPU and
 * then count in a busy loop, but only while that core's ManualResetEvent is set. Form1_Load starts
 * the workers. Each one blocks at once, because every event starts unsignalled. The ON and OFF
 * buttons set and reset the events from the UI thread, and each worker checks its event before
 * every batch of 100 increments. Closing the form runs Form1_Closed, which aborts all four
 * workers.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace SMPDemo
{
    static class Program
    {
        /// <summary>
        /// Main应用程序入口点。
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // Run shows Form1 and pumps its messages on this thread, returning once the form has
            // closed; by then Form1_Closed has already aborted the workers.
            Application.Run(new Form1());
        }
    }

    /// <summary>
    /// Four workers, one per labelled core, each gated by its own event; the ON and OFF buttons for
    /// a core only touch that core's event.
    /// </summary>
    public class Form1 : Form
    {
        private System.ComponentModel.IContainer components;
        private Button btCpuOn1;
        private Button btExit;
        private Button btCpuOff1;
        private Button btCpuOff2;
        private Button btCpuOn2;
        private Button btCpuOff4;
        private Button btCpuOn4;
        private Button btCpuOff3;
        private Button btCpuOn3;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;

        /// <summary>
        /// Each worker calls this on its own thread before its loop, with 1 to 4 matching the CPU1
        /// to CPU4 labels.
        /// </summary>
        [DllImport("tvout.dll")]
        public static extern void SetThreadCPU(int dwProcessor);

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.btCpuOn1 = new System.Windows.Forms.Button();
            this.btExit = new System.Windows.Forms.Button();
            this.btCpuOff1 = new System.Windows.Forms.Button();
            this.btCpuOff2 = new System.Windows.Forms.Button();
            this.btCpuOn2 = new System.Windows.Forms.Button();
            this.btCpuOff4 = new System.Windows.Forms.Button();
            this.btCpuOn4 = new System.Windows.Forms.Button();
            this.btCpuOff3 = new System.Windows.Forms.Button();
            this.btCpuOn3 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btCpuOn1
            // 
            this.btCpuOn1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOn1.Location = new System.Drawing.Point(90, 18);
            this.btCpuOn1.Name = "btCpuOn1";
            this.btCpuOn1.Size = new System.Drawing.Size(72, 51);
            this.btCpuOn1.TabIndex = 0;
            this.btCpuOn1.Text = "ON";
            this.btCpuOn1.Click += new System.EventHandler(this.btCpuOn1_Click);
            // 
            // btExit
            // 
            this.btExit.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btExit.Location = new System.Drawing.Point(28, 251);
            this.btExit.Name = "btExit";
            this.btExit.Size = new System.Drawing.Size(212, 51);
            this.btExit.TabIndex = 1;
            this.btExit.Text = "Exit";
            this.btExit.Click += new System.EventHandler(this.btExit_Click);
            // 
            // btCpuOff1
            // 
            this.btCpuOff1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOff1.Location = new System.Drawing.Point(168, 18);
            this.btCpuOff1.Name = "btCpuOff1";
            this.btCpuOff1.Size = new System.Drawing.Size(72, 51);
            this.btCpuOff1.TabIndex = 2;
            this.btCpuOff1.Text = "OFF";
            this.btCpuOff1.Click += new System.EventHandler(this.btCpuOff1_Click);
            // 
            // btCpuOff2
            // 
            this.btCpuOff2.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOff2.Location = new System.Drawing.Point(168, 75);
            this.btCpuOff2.Name = "btCpuOff2";
            this.btCpuOff2.Size = new System.Drawing.Size(72, 51);
            this.btCpuOff2.TabIndex = 4;
            this.btCpuOff2.Text = "OFF";
            this.btCpuOff2.Click += new System.EventHandler(this.btCpuOff2_Click);
            // 
            // btCpuOn2
            // 
            this.btCpuOn2.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOn2.Location = new System.Drawing.Point(90, 75);
            this.btCpuOn2.Name = "btCpuOn2";
            this.btCpuOn2.Size = new System.Drawing.Size(72, 51);
            this.btCpuOn2.TabIndex = 3;
            this.btCpuOn2.Text = "ON";
            this.btCpuOn2.Click += new System.EventHandler(this.btCpuOn2_Click);
            // 
            // btCpuOff4
            // 
            this.btCpuOff4.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOff4.Location = new System.Drawing.Point(168, 189);
            this.btCpuOff4.Name = "btCpuOff4";
            this.btCpuOff4.Size = new System.Drawing.Size(72, 51);
            this.btCpuOff4.TabIndex = 8;
            this.btCpuOff4.Text = "OFF";
            this.btCpuOff4.Click += new System.EventHandler(this.btCpuOff4_Click);
            // 
            // btCpuOn4
            // 
            this.btCpuOn4.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOn4.Location = new System.Drawing.Point(89, 189);
            this.btCpuOn4.Name = "btCpuOn4";
            this.btCpuOn4.Size = new System.Drawing.Size(72, 51);
            this.btCpuOn4.TabIndex = 7;
            this.btCpuOn4.Text = "ON";
            this.btCpuOn4.Click += new System.EventHandler(this.btCpuOn4_Click);
            // 
            // btCpuOff3
            // 
            this.btCpuOff3.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOff3.Location = new System.Drawing.Point(168, 132);
            this.btCpuOff3.Name = "btCpuOff3";
            this.btCpuOff3.Size = new System.Drawing.Size(72, 51);
            this.btCpuOff3.TabIndex = 6;
            this.btCpuOff3.Text = "OFF";
            this.btCpuOff3.Click += new System.EventHandler(this.btCpuOff3_Click);
            // 
            // btCpuOn3
            // 
            this.btCpuOn3.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btCpuOn3.Location = new System.Drawing.Point(90, 132);
            this.btCpuOn3.Name = "btCpuOn3";
            this.btCpuOn3.Size = new System.Drawing.Size(72, 51);
            this.btCpuOn3.TabIndex = 5;
            this.btCpuOn3.Text = "ON";
            this.btCpuOn3.Click += new System.EventHandler(this.btCpuOn3_Click);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.label1.ForeColor = System.Drawing.Color.Blue;
            this.label1.Location = new System.Drawing.Point(28, 36);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 20);
            this.label1.Text = "CPU1";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.label2.ForeColor = System.Drawing.Color.Blue;
            this.label2.Location = new System.Drawing.Point(28, 92);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(55, 20);
            this.label2.Text = "CPU2";
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.label3.ForeColor = System.Drawing.Color.Blue;
            this.label3.Location = new System.Drawing.Point(28, 144);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(55, 20);
            this.label3.Text = "CPU3";
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.label4.ForeColor = System.Drawing.Color.Blue;
            this.label4.Location = new System.Drawing.Point(28, 203);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(55, 20);
            this.label4.Text = "CPU4";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.ClientSize = new System.Drawing.Size(269, 316);
            this.ControlBox = false;
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btCpuOff4);
            this.Controls.Add(this.btCpuOn4);
            this.Controls.Add(this.btCpuOff3);
            this.Controls.Add(this.btCpuOn3);
            this.Controls.Add(this.btCpuOff2);
            this.Controls.Add(this.btCpuOn2);
            this.Controls.Add(this.btCpuOff1);
            this.Controls.Add(this.btExit);
            this.Controls.Add(this.btCpuOn1);
            this.Name = "Form1";
            this.Text = "SMP Test v1.000a" ;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Closed += new System.EventHandler(this.Form1_Closed);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Events start unsignalled, so every worker blocks at its first WaitOne until ON is
        /// pressed. Manual reset keeps a core running until OFF.
        /// </summary>
        private ManualResetEvent cpu1Event = new ManualResetEvent(false);
        private ManualResetEvent cpu2Event = new ManualResetEvent(false);
        private ManualResetEvent cpu3Event = new ManualResetEvent(false);
        private ManualResetEvent cpu4Event = new ManualResetEvent(false);
        /// <summary>
        /// These stay null until Form1_Load starts them, which is why Form1_Closed tests each one
        /// before aborting it.
        /// </summary>
        private Thread thd1;
        private Thread thd2;
        private Thread thd3;
        private Thread thd4;

        #endregion


        public Form1()
        {
            // Creates the controls and attaches the Load and Closed handlers; no worker thread
            // exists until Load fires.
            InitializeComponent();
        }
        
        private void Form1_Load(object sender, EventArgs e)
        {
            // These are foreground threads, so the process keeps running until they end;
            // Form1_Closed aborts them.
            thd1 = new Thread(new ThreadStart(CPU1Thread));
            thd1.Start();

            thd2 = new Thread(new ThreadStart(CPU2Thread));
            thd2.Start();

            thd3 = new Thread(new ThreadStart(CPU3Thread));
            thd3.Start();

            thd4 = new Thread(new ThreadStart(CPU4Thread));
            thd4.Start();

            // Centres on the primary working area. For example, (1920 - 285) / 2 = 817.
            this.Location = new System.Drawing.Point((Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2, (Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2);
        }

        /// <summary>
        /// Runs on the UI thread after the form closes, including the close that btExit_Click
        /// starts.
        /// </summary>
        private void Form1_Closed(object sender, EventArgs e)
        {
            if (thd1 != null)
            {
                thd1.Abort();
            }

            if (thd2 != null)
            {
                thd2.Abort();
            }
            if (thd3 != null)
            {
                thd3.Abort();
            }
            if (thd4 != null)
            {
                thd4.Abort();
            }
            // Abort does not wait for the workers to finish, so this gives them a short pause to
            // unwind.
            Thread.Sleep(100);
        }

        /// <summary>
        /// The counter i is a local, so a worker shares no state with the other workers or the UI;
        /// its only link to them is cpu1Event.
        /// </summary>
        private void CPU1Thread()
        {
            int i = 0;

            SetThreadCPU(1);

            while (true)
            {
                // One pass is 1000 × 100 = 100,000 increments followed by a 10 ms sleep. OFF takes
                // effect within 100 increments.
                for (int k = 0; k < 1000; k++)
                {
                    // Returns at once while cpu1Event is set. After OFF the thread blocks here in
                    // the middle of a pass, and the next ON resumes that same pass because k is
                    // not reset.
                    cpu1Event.WaitOne();

                    for (int j = 0; j < 100; j++)
                    {
                        // Unchecked int arithmetic wraps after about 21,475 passes (2^31 /
                        // 100,000).
                        i++;
                    }
                }

                // Reached only after all 1000 batches of a pass. A core left ON therefore yields
                // for 10 ms per 100,000 increments, while a core turned OFF waits in WaitOne
                // instead.
                Thread.Sleep(10);

                if (i == 0)
                   continue;
            }
        }

        /// <summary>
        /// Same loop as CPU1Thread, pinned to core 2 and gated by cpu2Event.
        /// </summary>
        private void CPU2Thread()
        {
            int i = 0;

            SetThreadCPU(2);

            while (true)
            {
                for (int k = 0; k < 1000; k++)
                {
                    cpu2Event.WaitOne();

                    for (int j = 0; j < 100; j++)
                    {
                        i++;
                    }
                }

                Thread.Sleep(10);

                if (i == 0)
                    continue;
            }
        }

        /// <summary>
        /// Same loop as CPU1Thread, pinned to core 3 and gated by cpu3Event.
        /// </summary>
        private void CPU3Thread()
        {
            int i = 0;

            SetThreadCPU(3);

            while (true)
            {
                for (int k = 0; k < 1000; k++)
                {
                    cpu3Event.WaitOne();

                    for (int j = 0; j < 100; j++)
                    {
                        i++;
                    }
                }

                Thread.Sleep(10);

                if (i == 0)
                    continue;
            }
        }

        /// <summary>
        /// Same loop as CPU1Thread, pinned to core 4 and gated by cpu4Event.
        /// </summary>
        private void CPU4Thread()
        {
            int i = 0;

            SetThreadCPU(4);

            while (true)
            {
                for (int k = 0; k < 1000; k++)
                {
                    cpu4Event.WaitOne();

                    for (int j = 0; j < 100; j++)
                    {
                        i++;
                    }
                }

                Thread.Sleep(10);

                if (i == 0)
                    continue;
            }
        }

        private void btExit_Click(object sender, EventArgs e)
        {
            // ControlBox is false, so the form has no close box and this button is its shown way
            // to close; closing raises Form1_Closed.
            this.Close();
        }

        private void btCpuOn1_Click(object sender, EventArgs e)
        {
            // Set and Reset can be repeated; a second press of the same button changes nothing.
            cpu1Event.Set();
        }

        /// <summary>
        /// A worker already inside its batch of 100 finishes that batch, then blocks at its next
        /// WaitOne.
        /// </summary>
        private void btCpuOff1_Click(object sender, EventArgs e)
        {
            cpu1Event.Reset();
        }

        private void btCpuOn2_Click(object sender, EventArgs e)
        {
            cpu2Event.Set();
        }

        private void btCpuOff2_Click(object sender, EventArgs e)
        {
            cpu2Event.Reset();
        }

        private void btCpuOn3_Click(object sender, EventArgs e)
        {
            cpu3Event.Set();
        }

        private void btCpuOff3_Click(object sender, EventArgs e)
        {
            cpu3Event.Reset();
        }

        private void btCpuOn4_Click(object sender, EventArgs e)
        {
            cpu4Event.Set();
        }

        private void btCpuOff4_Click(object sender, EventArgs e)
        {
            cpu4Event.Reset();
        }
    }

}
