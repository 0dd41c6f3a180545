/*
 * Calls MainWindow.Register with MainWindow's own type and reports success or failure in a message
 * box.
 */
using System;
using System.Windows.Forms;
using XdPdfSigner;

namespace OleRegister
{
    internal class Program
    {
        private static void Main()
        {
            // Any exception from Register skips the success box and shows its full text instead.
            try
            { MainWindow.Register(typeof(MainWindow)); MessageBox.Show("注册成功", "成功"); }
            catch (Exception e) { MessageBox.Show(e.ToString(), "注册失败"); }
        }
    }
}
