using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using hncaSignServer;

namespace SynoVel.Providers
{
    public class SelectBitmapDialog : Form
    {
        private System.ComponentModel.IContainer components = null;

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
            this.listBoxIds = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBoxPreview = new System.Windows.Forms.PictureBox();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPreview)).BeginInit();
            this.SuspendLayout();
            // 
            // listBoxIds
            // 
            this.listBoxIds.FormattingEnabled = true;
            this.listBoxIds.ItemHeight = 12;
            this.listBoxIds.Location = new System.Drawing.Point(24, 55);
            this.listBoxIds.Name = "listBoxIds";
            this.listBoxIds.Size = new System.Drawing.Size(97, 196);
            this.listBoxIds.TabIndex = 0;
            this.listBoxIds.SelectedIndexChanged += new System.EventHandler(this.listBoxIds_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(22, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "图片ID列表";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(149, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "图片预览";
            // 
            // pictureBoxPreview
            // 
            this.pictureBoxPreview.Location = new System.Drawing.Point(151, 55);
            this.pictureBoxPreview.Name = "pictureBoxPreview";
            this.pictureBoxPreview.Size = new System.Drawing.Size(196, 196);
            this.pictureBoxPreview.TabIndex = 3;
            this.pictureBoxPreview.TabStop = false;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(191, 275);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 4;
            this.buttonOk.Text = "确定";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(272, 275);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "取消";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // SelectBitmapDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(369, 310);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.pictureBoxPreview);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listBoxIds);
            this.Name = "SelectBitmapDialog";
            this.Text = "请选择签章图片";
            this.Load += new System.EventHandler(this.SelectBitmapDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPreview)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox listBoxIds;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.PictureBox pictureBoxPreview;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonCancel;
        private StampImage _stampImage;
        private List<string> _ids;
        private readonly Dictionary<string, StampImage> _bitmaps = new Dictionary<string, StampImage>();
        private readonly SignServer _signServer;
        private readonly string _serialNumber;
        public SelectBitmapDialog(SignServer signServer, string serialNumber)
        {
            InitializeComponent();
            _signServer = signServer;
            _serialNumber = serialNumber;
        }

        private void SelectBitmapDialog_Load(object sender, System.EventArgs e)
        {
            Do(() =>
            {
                var data = _signServer.GetSealList(_serialNumber, GetMac(), 4);
                System.Console.WriteLine("\"{0}\"", data);

                _ids = ParseSealList(data);
                foreach (var id in _ids)
                    listBoxIds.Items.Add(id);
            });
        }

        private static string GetMac()
        {
            foreach (ManagementObject mgt in
                     new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration").Get())
                if ((bool)mgt["IPEnabled"])
                    return (string)mgt["MacAddress"];

            return null;
        }

        private List<string> ParseSealList(string listString)
        {
            if (!listString.StartsWith("DataBegin::0::") || !listString.EndsWith("::DataEnd"))
                throw new System.Exception("远程图片列表数据格式非法");

            listString = listString.Substring("DataBegin::0::".Length,
                listString.Length - "DataBegin::0::".Length - "::DataEnd".Length);
            var parts = listString.Split('\n');

            var strings = new List<string>();

            // 第一个是序列号，不是图片ID，不列出
            for (var i = 1; i < parts.Length; i++)
            {
                var s = parts[i];
                var index = s.IndexOf("V*+", System.StringComparison.Ordinal);
                if (index >= 0 && index + "V*+".Length < s.Length)
                    strings.Add(s.Substring(index + "V*+".Length).Trim());
            }

            return strings;
        }

        private StampImage GetBitmap(string id)
        {
            if (_bitmaps.ContainsKey(id)) return _bitmaps[id];

            System.Console.WriteLine("\"{0}\"", id);
            System.Console.WriteLine("\"{0}\"", _serialNumber);

            var curSeal = _signServer.GetCurSeal(id, _serialNumber);
            System.Console.WriteLine("\"{0}\"", curSeal);
            return _bitmaps[id] = new StampImage(_signServer.GetBmp(curSeal));
        }

        public System.Exception Exception { get; private set; }

        public Bitmap Bitmap => _stampImage.ToBitmap();

        public StampImage StampImage => _stampImage;

        private void buttonOk_Click(object sender, System.EventArgs e)
        {
            Do(() =>
            {
                if (listBoxIds.SelectedIndex < 0)
                {
                    MessageBox.Show("请选择图片ID");
                    return;
                }

                _stampImage = GetBitmap(listBoxIds.SelectedItem.ToString());
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void listBoxIds_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            Do(() =>
            {
                if (listBoxIds.SelectedIndex < 0)
                {
                    pictureBoxPreview.Image = null;
                    return;
                }

                var id = listBoxIds.SelectedItem.ToString().Trim();
                pictureBoxPreview.Image = GetBitmap(id).ToImage();
            });
        }

        private delegate void ActionDelegate();

        private void Do(ActionDelegate action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                Close(ex);
            }
        }

        private void Close(System.Exception ex)
        {
            Exception = ex;
            DialogResult = DialogResult.Abort;
            Close();
        }
    }
}
