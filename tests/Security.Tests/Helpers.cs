using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// .NET Framework 4.8 lacks the attribute; the compiler only needs its name.
namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Security.Tests
{
    internal static class Setup
    {
        /// <summary>
        /// Mono's Control constructor installs a WindowsFormsSynchronizationContext on the thread that makes the control, and a pool
        /// thread can keep it after the dialog test is over. An I/O completion of HttpWebRequest that ran on such a thread posted its
        /// continuation to a message loop that no one runs, and the request timed out after 100 s. The product never uses the context.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void NoAutoInstalledContext() => WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    /// <summary>Keys made by stubs/ukey/make-key.sh, and the one now inserted (GX_UKEY_DIR).</summary>
    public static class Keys
    {
        public const string Pin = "12345678";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "security-tests-" + Process.GetCurrentProcess().Id);

        public static string Repository
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Security.sln"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>A new key of the algorithm, inserted.</summary>
        public static string Insert(string algorithm)
        {
            var dir = Path.Combine(Root, algorithm + "-" + Guid.NewGuid().ToString("N"));
            Run("sh", $"{Path.Combine(Repository, "stubs/ukey/make-key.sh")} {dir} {algorithm} {Pin}");
            Environment.SetEnvironmentVariable("GX_UKEY_DIR", dir);
            return dir;
        }

        public static void Pull() => Environment.SetEnvironmentVariable("GX_UKEY_DIR", Path.Combine(Root, "none"));

        public static string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }
    }

    public static class Pdf
    {
        /// <summary>A one-page PDF; with a title, its /Info dictionary is object 3, between the page objects.</summary>
        public static string Make(string text = "Hello", string title = null)
        {
            var content = $"BT /F1 24 Tf 72 720 Td ({text}) Tj ET";
            var page = title == null ? 3 : 4;
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{page} 0 R] /Count 1 >>",
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {page + 1} 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            }.ToList();
            if (title != null) objects.Insert(2, $"<< /Title ({title}) >>");
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((o, i) => { var at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R {(title == null ? "" : "/Info 3 0 R ")}>>\nstartxref\n{xref}\n%%EOF\n");
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }

    /// <summary>Answers the next modal dialog of this process as a person would: types into its text box and presses a button.</summary>
    public static class Dialogs
    {
        /// <summary>The caption of the last dialog answered.</summary>
        public static string LastCaption;

        /// <summary>The text of the button pressed in it, null where none answered to the result.</summary>
        public static string LastButton;

        public static void Answer(string text, DialogResult result = DialogResult.OK)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (form == null) return;
                timer.Dispose();
                LastCaption = form.Text;
                form.BeginInvoke((Action)(() =>
                {
                    var box = All(form).FirstOrDefault(c => c is TextBox || c is ComboBox combo && combo.DropDownStyle != ComboBoxStyle.DropDownList);
                    if (box != null && text != null) box.Text = text;
                    var button = All(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == result)
                                 ?? (result == DialogResult.OK ? form.AcceptButton : form.CancelButton);
                    LastButton = (button as Control)?.Text;
                    if (button != null) button.PerformClick();
                    else form.DialogResult = result;
                }));
            }, null, 200, 100);
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }
}
