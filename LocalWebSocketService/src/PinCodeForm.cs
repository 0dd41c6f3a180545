using System.Drawing;
using System.Windows.Forms;

namespace LocalWebSocketService
{
    /// <summary>
    /// 输入UKEY密码的对话框。
    /// </summary>
    public class PinCodeForm : Form
    {
        private static PinCodeForm _instance;
        private readonly TextBox _pin = new TextBox { PasswordChar = '*', Location = new Point(12, 36), Width = 200 };

        private PinCodeForm()
        {
            Text = "请输入UKEY密码";
            ClientSize = new Size(310, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            var ok = new Button { Text = "确定", Location = new Point(222, 34), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Location = new Point(222, 65), DialogResult = DialogResult.Cancel };
            Controls.Add(new Label { Text = "UKEY密码：", Location = new Point(12, 12), AutoSize = true });
            Controls.Add(_pin);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public static PinCodeForm GetInstance()
        {
            return _instance ?? (_instance = new PinCodeForm());
        }

        /// <summary>
        /// 显示对话框，返回输入的密码；取消时返回 null。
        /// </summary>
        public string GetPinCode()
        {
            _pin.Text = string.Empty;
            var result = ShowDialog();
            // Under Mono a dialog shown on this (non-UI) thread stays on the display after ShowDialog returns.
            Hide();
            Application.DoEvents();
            return result == DialogResult.OK ? _pin.Text : null;
        }
    }
}
