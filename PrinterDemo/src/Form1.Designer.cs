namespace PrinterDemo
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btEnd = new System.Windows.Forms.Button();
            this.btPrint = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // pictureBox1
            //
            this.pictureBox1.BackColor = System.Drawing.Color.White;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(384, 715);
            //
            // btEnd
            //
            this.btEnd.Font = new System.Drawing.Font("Tahoma", 20F);
            this.btEnd.Location = new System.Drawing.Point(340, 731);
            this.btEnd.Name = "btEnd";
            this.btEnd.Size = new System.Drawing.Size(196, 52);
            this.btEnd.TabIndex = 2;
            this.btEnd.Text = "Exit";
            this.btEnd.Click += new System.EventHandler(this.btEnd_Click);
            //
            // btPrint
            //
            this.btPrint.Font = new System.Drawing.Font("Tahoma", 20F);
            this.btPrint.Location = new System.Drawing.Point(60, 731);
            this.btPrint.Name = "btPrint";
            this.btPrint.Size = new System.Drawing.Size(196, 52);
            this.btPrint.TabIndex = 3;
            this.btPrint.Text = "Print";
            this.btPrint.Click += new System.EventHandler(this.btPrint_Click);
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.ClientSize = new System.Drawing.Size(600, 800);
            this.ControlBox = false;
            this.Controls.Add(this.btPrint);
            this.Controls.Add(this.btEnd);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Form1";
            this.Text = "Form1";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Closed += new System.EventHandler(this.Form1_Closed);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btEnd;
        private System.Windows.Forms.Button btPrint;
    }
}
