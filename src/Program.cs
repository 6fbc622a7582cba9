/*
 * Starts the WinForms application by reading command-line switches and building the main form. The
 * form is either shown normally or, in preview mode, run hidden so it can save a preview and then
 * close. Any failure sets exit code 1. The error goes to a side error file in preview mode and to
 * a message box otherwise.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PC_MAIN {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The --demo switch may appear anywhere in the arguments, and --preview also turns
            // demo mode on.
            bool demo = Array.IndexOf(args, "--demo") >= 0;
            string preview = null;
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AD7779StrainStudio");
            for (int i = 0; i < args.Length; i++) {
                // The bounds check ignores a trailing switch that has no value, leaving the
                // default. The ++i consumes the value so it is not scanned again as a switch.
                if (args[i] == "--preview" && i + 1 < args.Length) {
                    preview = Path.GetFullPath(args[++i]);
                    demo = true;
                } else if (args[i] == "--data" && i + 1 < args.Length) {
                    data = Path.GetFullPath(args[++i]);
                }
            }
            try {
                using (var form = new StudioForm(data, demo, preview != null)) {
                    if (preview != null) {
                        form.Opacity = 0;
                        form.ShowInTaskbar = false;
                        Directory.CreateDirectory(Path.GetDirectoryName(preview));
                        // This handler runs once Application.Run has shown the form. The finally
                        // block closes the form whether or not saving fails, which ends Run and so
                        // the process.
                        form.Shown += async (s, e) => {
                            try {
                                await form.SavePreviewAsync(preview);
                            } catch (Exception exception) {
                                File.WriteAllText(preview + ".error.txt", exception.ToString());
                                Environment.ExitCode = 1;
                            } finally {
                                form.Close();
                            }
                        };
                    }
                    Application.Run(form);
                }
            } catch (Exception exception) {
                Environment.ExitCode = 1;
                if (preview != null) File.WriteAllText(preview + ".error.txt", exception.ToString());
                else MessageBox.Show(exception.Message, "AD7779 平台启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
