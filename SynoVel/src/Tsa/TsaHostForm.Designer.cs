using System.ComponentModel;
using System.Windows.Forms;

namespace SynoVel.Tsa
{
    public class TsaHostForm : Form
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public TsaHostForm()
        {
            InitializeComponent();
        }

        public AxTsaActiveXver4Lib.AxTsaActiveXver4 TsaActiveX => axTsaActiveXver41;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TsaHostForm));
            this.axTsaActiveXver41 = new AxTsaActiveXver4Lib.AxTsaActiveXver4();
            ((System.ComponentModel.ISupportInitialize)(this.axTsaActiveXver41)).BeginInit();
            this.SuspendLayout();
            // 
            // axTsaActiveXver41
            // 
            this.axTsaActiveXver41.Enabled = true;
            this.axTsaActiveXver41.Location = new System.Drawing.Point(120, 46);
            this.axTsaActiveXver41.Name = "axTsaActiveXver41";
            this.axTsaActiveXver41.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axTsaActiveXver41.OcxState")));
            this.axTsaActiveXver41.Size = new System.Drawing.Size(100, 50);
            this.axTsaActiveXver41.TabIndex = 0;
            // 
            // TsaHostForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.axTsaActiveXver41);
            this.Name = "TsaHostForm";
            this.Text = "TsaHostForm";
            ((System.ComponentModel.ISupportInitialize)(this.axTsaActiveXver41)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private AxTsaActiveXver4Lib.AxTsaActiveXver4 axTsaActiveXver41;
    }
}
