/*
 * Dialog that collects a PIN in a masked text box: OK stores the text in Pin and closes with
 * DialogResult.OK, while Cancel closes with DialogResult.Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SynoVel.Tsa
{
    /// <summary>
    /// 需要设备使用时要求的信息
    /// </summary>
    public class UkeyPinForm : Form
    {
        private IContainer components;
        private TextBox PinTextBox;
        private Button CloseButton;
        private Button OkButton;

        /// <summary>
        /// The argument only seeds Pin; the text box starts empty, so a cancelled dialog still
        /// reports the initial value.
        /// </summary>
        public UkeyPinForm(string pin = null)
        {
            InitializeComponent();
            Pin = pin;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Empty input keeps the dialog open after an error message, so OK never stores an
            // empty Pin.
            if (string.IsNullOrEmpty(PinTextBox.Text))
            {
                MessageBox.Show(@"用户名不能为空", @"信息不完整", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Pin = PinTextBox.Text;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        public string Pin { get; private set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            PinTextBox = new TextBox();
            CloseButton = new Button();
            OkButton = new Button();
            SuspendLayout();
            // 
            // PinTextBox
            // 
            PinTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            PinTextBox.Location = new Point(12, 12);
            PinTextBox.Name = "PinTextBox";
            PinTextBox.PasswordChar = '*';
            PinTextBox.Size = new Size(355, 26);
            PinTextBox.TabIndex = 0;
            // 
            // CloseButton
            // 
            CloseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            CloseButton.Location = new Point(203, 48);
            CloseButton.Name = "CloseButton";
            CloseButton.Size = new Size(96, 31);
            CloseButton.TabIndex = 3;
            CloseButton.Text = "取消";
            CloseButton.UseVisualStyleBackColor = true;
            CloseButton.Click += CloseButton_Click;
            // 
            // OkButton
            // 
            OkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            OkButton.Location = new Point(74, 48);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(96, 31);
            OkButton.TabIndex = 4;
            OkButton.Text = "确认";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButton_Click;
            // 
            // UkeyPinForm
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(379, 91);
            Controls.Add(CloseButton);
            Controls.Add(OkButton);
            Controls.Add(PinTextBox);
            Font = new Font("微软雅黑", 10.5F, FontStyle.Regular, GraphicsUnit.Point, 134);
            Margin = new Padding(4, 5, 4, 5);
            Name = "UkeyPinForm";
            Text = "请输入UKEY的PIN";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
