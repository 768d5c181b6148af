namespace CusTouchTest
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btExit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btExit
            // 
            this.btExit.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
            this.btExit.Location = new System.Drawing.Point(53, 23);
            this.btExit.Name = "btExit";
            this.btExit.Size = new System.Drawing.Size(155, 42);
            this.btExit.TabIndex = 0;
            this.btExit.Text = "Exit";
            this.btExit.Click += new System.EventHandler(this.btExit_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.ClientSize = new System.Drawing.Size(262, 88);
            this.ControlBox = false;
            this.Controls.Add(this.btExit);
            this.Name = "Form1";
            this.Text = "Custom Touch Driver Test v1.000a";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Closed += new System.EventHandler(this.Form1_Closed);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button btExit;
    }
}
