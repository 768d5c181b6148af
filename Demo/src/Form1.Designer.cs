namespace Demo
{
	partial class Form1
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.btClearLog = new System.Windows.Forms.Button();
			this.panel3 = new System.Windows.Forms.Panel();
			this.tbLog = new System.Windows.Forms.TextBox();
			this.btExit = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.tbPubMemno = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.tbManaPass = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.tbAmount = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.tbOpsn = new System.Windows.Forms.TextBox();
			this.tbMemNo = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.CommPass = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.tbCardno = new System.Windows.Forms.TextBox();
			this.Closeport = new System.Windows.Forms.Button();
			this.Openport = new System.Windows.Forms.Button();
			this.PublishManaCard = new System.Windows.Forms.Button();
			this.PublishUserCard = new System.Windows.Forms.Button();
			this.InitManaCard = new System.Windows.Forms.Button();
			this.InitUserCard = new System.Windows.Forms.Button();
			this.ReadManaCard = new System.Windows.Forms.Button();
			this.WriteCard = new System.Windows.Forms.Button();
			this.SetCommPass = new System.Windows.Forms.Button();
			this.EndThread = new System.Windows.Forms.Button();
			this.ReadCard = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.panel3.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Dock = System.Windows.Forms.DockStyle.Top;
			this.tabControl1.Location = new System.Drawing.Point(0, 0);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(527, 616);
			this.tabControl1.TabIndex = 3;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.btClearLog);
			this.tabPage1.Controls.Add(this.panel3);
			this.tabPage1.Controls.Add(this.btExit);
			this.tabPage1.Controls.Add(this.label8);
			this.tabPage1.Controls.Add(this.textBox1);
			this.tabPage1.Controls.Add(this.tbPubMemno);
			this.tabPage1.Controls.Add(this.label7);
			this.tabPage1.Controls.Add(this.label6);
			this.tabPage1.Controls.Add(this.tbManaPass);
			this.tabPage1.Controls.Add(this.label5);
			this.tabPage1.Controls.Add(this.tbAmount);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Controls.Add(this.label3);
			this.tabPage1.Controls.Add(this.tbOpsn);
			this.tabPage1.Controls.Add(this.tbMemNo);
			this.tabPage1.Controls.Add(this.label2);
			this.tabPage1.Controls.Add(this.CommPass);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Controls.Add(this.tbCardno);
			this.tabPage1.Controls.Add(this.Closeport);
			this.tabPage1.Controls.Add(this.Openport);
			this.tabPage1.Controls.Add(this.PublishManaCard);
			this.tabPage1.Controls.Add(this.PublishUserCard);
			this.tabPage1.Controls.Add(this.InitManaCard);
			this.tabPage1.Controls.Add(this.InitUserCard);
			this.tabPage1.Controls.Add(this.ReadManaCard);
			this.tabPage1.Controls.Add(this.WriteCard);
			this.tabPage1.Controls.Add(this.SetCommPass);
			this.tabPage1.Controls.Add(this.EndThread);
			this.tabPage1.Controls.Add(this.ReadCard);
			this.tabPage1.Location = new System.Drawing.Point(4, 25);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(519, 587);
			this.tabPage1.Text = "RFID Demo";
			this.tabPage1.Click += new System.EventHandler(this.tabPage1_Click);
			// 
			// btClearLog
			// 
			this.btClearLog.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular);
			this.btClearLog.Location = new System.Drawing.Point(261, 347);
			this.btClearLog.Name = "btClearLog";
			this.btClearLog.Size = new System.Drawing.Size(121, 41);
			this.btClearLog.TabIndex = 87;
			this.btClearLog.Text = "Clear Log";
			this.btClearLog.Click += new System.EventHandler(this.btClearLog_Click);
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this.tbLog);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel3.Location = new System.Drawing.Point(0, 394);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(519, 193);
			// 
			// tbLog
			// 
			this.tbLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tbLog.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular);
			this.tbLog.Location = new System.Drawing.Point(0, 0);
			this.tbLog.Multiline = true;
			this.tbLog.Name = "tbLog";
			this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbLog.Size = new System.Drawing.Size(519, 193);
			this.tbLog.TabIndex = 8;
			// 
			// btExit
			// 
			this.btExit.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular);
			this.btExit.Location = new System.Drawing.Point(395, 347);
			this.btExit.Name = "btExit";
			this.btExit.Size = new System.Drawing.Size(121, 41);
			this.btExit.TabIndex = 77;
			this.btExit.Text = "Exit";
			this.btExit.Click += new System.EventHandler(this.btExit_Click);
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(238, 277);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(91, 20);
			this.label8.Text = "UserReadPass";
			this.label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(335, 274);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(163, 23);
			this.textBox1.TabIndex = 67;
			this.textBox1.TabStop = false;
			this.textBox1.Text = "100";
			// 
			// tbPubMemno
			// 
			this.tbPubMemno.Location = new System.Drawing.Point(335, 239);
			this.tbPubMemno.Name = "tbPubMemno";
			this.tbPubMemno.Size = new System.Drawing.Size(163, 23);
			this.tbPubMemno.TabIndex = 66;
			this.tbPubMemno.Text = "123456";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(277, 242);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(52, 20);
			this.label7.Text = "MemNo";
			this.label7.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(258, 206);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(71, 20);
			this.label6.Text = "ManaPass";
			this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tbManaPass
			// 
			this.tbManaPass.Location = new System.Drawing.Point(335, 203);
			this.tbManaPass.Name = "tbManaPass";
			this.tbManaPass.Size = new System.Drawing.Size(163, 23);
			this.tbManaPass.TabIndex = 65;
			this.tbManaPass.Text = "110";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(277, 132);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(52, 20);
			this.label5.Text = "Money";
			this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tbAmount
			// 
			this.tbAmount.Location = new System.Drawing.Point(335, 129);
			this.tbAmount.Name = "tbAmount";
			this.tbAmount.Size = new System.Drawing.Size(163, 23);
			this.tbAmount.TabIndex = 64;
			this.tbAmount.Text = "505";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(277, 90);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(52, 20);
			this.label4.Text = "Opsn";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(277, 52);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(52, 20);
			this.label3.Text = "MemNo";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tbOpsn
			// 
			this.tbOpsn.Location = new System.Drawing.Point(335, 90);
			this.tbOpsn.Name = "tbOpsn";
			this.tbOpsn.Size = new System.Drawing.Size(163, 23);
			this.tbOpsn.TabIndex = 63;
			// 
			// tbMemNo
			// 
			this.tbMemNo.Location = new System.Drawing.Point(335, 52);
			this.tbMemNo.Name = "tbMemNo";
			this.tbMemNo.Size = new System.Drawing.Size(163, 23);
			this.tbMemNo.TabIndex = 62;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(258, 177);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(71, 20);
			this.label2.Text = "CommPass";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// CommPass
			// 
			this.CommPass.Location = new System.Drawing.Point(335, 174);
			this.CommPass.Name = "CommPass";
			this.CommPass.Size = new System.Drawing.Size(163, 23);
			this.CommPass.TabIndex = 61;
			this.CommPass.Text = "0000000000000000";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(277, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(52, 20);
			this.label1.Text = "CardNo";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tbCardno
			// 
			this.tbCardno.Location = new System.Drawing.Point(335, 15);
			this.tbCardno.Name = "tbCardno";
			this.tbCardno.Size = new System.Drawing.Size(163, 23);
			this.tbCardno.TabIndex = 60;
			// 
			// Closeport
			// 
			this.Closeport.Location = new System.Drawing.Point(153, 18);
			this.Closeport.Name = "Closeport";
			this.Closeport.Size = new System.Drawing.Size(118, 20);
			this.Closeport.TabIndex = 51;
			this.Closeport.Text = "CloseDevice";
			this.Closeport.Click += new System.EventHandler(this.Closeport_Click);
			// 
			// Openport
			// 
			this.Openport.Location = new System.Drawing.Point(14, 18);
			this.Openport.Name = "Openport";
			this.Openport.Size = new System.Drawing.Size(118, 20);
			this.Openport.TabIndex = 50;
			this.Openport.Text = "OpenDevice";
			this.Openport.Click += new System.EventHandler(this.Openport_Click);
			// 
			// PublishManaCard
			// 
			this.PublishManaCard.Location = new System.Drawing.Point(14, 287);
			this.PublishManaCard.Name = "PublishManaCard";
			this.PublishManaCard.Size = new System.Drawing.Size(118, 20);
			this.PublishManaCard.TabIndex = 49;
			this.PublishManaCard.Text = "PublishManaCard";
			this.PublishManaCard.Click += new System.EventHandler(this.PublishManaCard_Click_1);
			// 
			// PublishUserCard
			// 
			this.PublishUserCard.Location = new System.Drawing.Point(14, 231);
			this.PublishUserCard.Name = "PublishUserCard";
			this.PublishUserCard.Size = new System.Drawing.Size(118, 20);
			this.PublishUserCard.TabIndex = 48;
			this.PublishUserCard.Text = "PublishUserCard";
			this.PublishUserCard.Click += new System.EventHandler(this.PublishUserCard_Click_1);
			// 
			// InitManaCard
			// 
			this.InitManaCard.Location = new System.Drawing.Point(14, 262);
			this.InitManaCard.Name = "InitManaCard";
			this.InitManaCard.Size = new System.Drawing.Size(118, 20);
			this.InitManaCard.TabIndex = 47;
			this.InitManaCard.Text = "InitManaCard";
			this.InitManaCard.Click += new System.EventHandler(this.InitManaCard_Click_1);
			// 
			// InitUserCard
			// 
			this.InitUserCard.Location = new System.Drawing.Point(14, 203);
			this.InitUserCard.Name = "InitUserCard";
			this.InitUserCard.Size = new System.Drawing.Size(118, 20);
			this.InitUserCard.TabIndex = 46;
			this.InitUserCard.Text = "InitUserCard";
			this.InitUserCard.Click += new System.EventHandler(this.InitUserCard_Click_1);
			// 
			// ReadManaCard
			// 
			this.ReadManaCard.Location = new System.Drawing.Point(14, 87);
			this.ReadManaCard.Name = "ReadManaCard";
			this.ReadManaCard.Size = new System.Drawing.Size(118, 20);
			this.ReadManaCard.TabIndex = 45;
			this.ReadManaCard.Text = "ReadManaCard";
			this.ReadManaCard.Click += new System.EventHandler(this.ReadManaCard_Click_1);
			// 
			// WriteCard
			// 
			this.WriteCard.Location = new System.Drawing.Point(14, 151);
			this.WriteCard.Name = "WriteCard";
			this.WriteCard.Size = new System.Drawing.Size(118, 20);
			this.WriteCard.TabIndex = 44;
			this.WriteCard.Text = "WriteCard";
			this.WriteCard.Click += new System.EventHandler(this.WriteCard_Click_1);
			// 
			// SetCommPass
			// 
			this.SetCommPass.Location = new System.Drawing.Point(14, 55);
			this.SetCommPass.Name = "SetCommPass";
			this.SetCommPass.Size = new System.Drawing.Size(118, 20);
			this.SetCommPass.TabIndex = 43;
			this.SetCommPass.Text = "SetCommPass";
			this.SetCommPass.Click += new System.EventHandler(this.SetCommPass_Click_1);
			// 
			// EndThread
			// 
			this.EndThread.Location = new System.Drawing.Point(14, 347);
			this.EndThread.Name = "EndThread";
			this.EndThread.Size = new System.Drawing.Size(118, 20);
			this.EndThread.TabIndex = 40;
			this.EndThread.Text = "EndThread";
			this.EndThread.Click += new System.EventHandler(this.EndThread_Click);
			// 
			// ReadCard
			// 
			this.ReadCard.Location = new System.Drawing.Point(14, 122);
			this.ReadCard.Name = "ReadCard";
			this.ReadCard.Size = new System.Drawing.Size(118, 20);
			this.ReadCard.TabIndex = 39;
			this.ReadCard.Text = "ReadCard";
			this.ReadCard.Click += new System.EventHandler(this.ReadCard_Click_1);
			// 
			// panel1
			// 
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 616);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(527, 3);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
			this.ClientSize = new System.Drawing.Size(527, 619);
			this.ControlBox = false;
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.tabControl1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "Form1";
			this.Text = "Form1";
			this.TopMost = true;
			this.Closed += new System.EventHandler(this.Form1_Closed);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button Closeport;
		private System.Windows.Forms.Button Openport;
		private System.Windows.Forms.Button PublishManaCard;
		private System.Windows.Forms.Button PublishUserCard;
		private System.Windows.Forms.Button InitManaCard;
		private System.Windows.Forms.Button InitUserCard;
		private System.Windows.Forms.Button ReadManaCard;
		private System.Windows.Forms.Button WriteCard;
		private System.Windows.Forms.Button SetCommPass;
		private System.Windows.Forms.Button EndThread;
		private System.Windows.Forms.Button ReadCard;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.TextBox tbPubMemno;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox tbManaPass;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox tbAmount;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox tbOpsn;
		private System.Windows.Forms.TextBox tbMemNo;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox CommPass;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox tbCardno;
		private System.Windows.Forms.Button btExit;
		private System.Windows.Forms.Button btClearLog;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.TextBox tbLog;
	}
}
