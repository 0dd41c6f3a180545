namespace SynoVel.Providers
{
    public class HandwriteForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;

        public HandwriteForm()
        {
            InitializeComponent();

            var result = axHWPenSign.HWInitialize();
            if (result == -1)
            {
                System.Windows.Forms.MessageBox.Show("未找到对应的汉王手写设备", "连接设备失败");
                throw new System.Exception();
            }

            if (result == -2)
            {
                System.Windows.Forms.MessageBox.Show("手写模块加载失败", "连接设备失败");
                throw new System.Exception();
            }

            axHWPenSign.HWSetBkColor(14743776u);
            axHWPenSign.HWSetCtlFrame(2, 0u);
            axHWPenSign.HWSetPenColor(16711680u);
        }

        private void HandwriteForm_FormClosed(object sender, System.EventArgs e)
        {
            axHWPenSign.HWFinalize();
        }

        private void CancelButton_Click(object sender, System.EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        private void RetryButton_Click(object sender, System.EventArgs e)
        {
            axHWPenSign.HWClearPenSign();
        }

        private void OkButton_Click(object sender, System.EventArgs e)
        {
            var base64 = axHWPenSign.HWGetBase64Stream(0);
            if (base64 == "")
            {
                System.Windows.Forms.MessageBox.Show("请先签名再确认！", "错误",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            var bytes = System.Convert.FromBase64String(base64);
            var ms = new System.IO.MemoryStream(bytes);
            bitmap = SynoVel.Helper.ImageUtility.CutEdge(new System.Drawing.Bitmap(ms));
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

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

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HandwriteForm));
            this.axHWPenSign = new AxHWPenSignLib.AxHWPenSign();
            this.OkButton = new System.Windows.Forms.Button();
            this.RetryButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.axHWPenSign)).BeginInit();
            this.SuspendLayout();
            // 
            // axHWPenSign
            // 
            this.axHWPenSign.Dock = System.Windows.Forms.DockStyle.Top;
            this.axHWPenSign.Enabled = true;
            this.axHWPenSign.Location = new System.Drawing.Point(0, 0);
            this.axHWPenSign.Name = "axHWPenSign";
            this.axHWPenSign.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axHWPenSign.OcxState")));
            this.axHWPenSign.Size = new System.Drawing.Size(500, 300);
            this.axHWPenSign.TabIndex = 0;
            // 
            // OkButton
            // 
            this.OkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            |System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.OkButton.Location = new System.Drawing.Point(53, 306);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(68, 31);
            this.OkButton.TabIndex = 1;
            this.OkButton.Text = "确认";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // RetryButton
            // 
            this.RetryButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            |System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.RetryButton.Location = new System.Drawing.Point(207, 306);
            this.RetryButton.Name = "RetryButton";
            this.RetryButton.Size = new System.Drawing.Size(68, 31);
            this.RetryButton.TabIndex = 2;
            this.RetryButton.Text = "重新签名";
            this.RetryButton.UseVisualStyleBackColor = true;
            this.RetryButton.Click += new System.EventHandler(this.RetryButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            |System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CancelButton.Location = new System.Drawing.Point(365, 306);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(68, 31);
            this.CancelButton.TabIndex = 3;
            this.CancelButton.Text = "取消";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // HandwriteForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 343);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.RetryButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.axHWPenSign);
            this.Name = "HandwriteForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "手写签名";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HandwriteForm_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.axHWPenSign)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private AxHWPenSignLib.AxHWPenSign axHWPenSign;
        private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.Button RetryButton;
        private System.Windows.Forms.Button CancelButton;
        public System.Drawing.Bitmap bitmap;
    }
}
