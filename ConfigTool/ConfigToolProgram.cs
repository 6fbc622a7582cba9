using System;
using System.Windows.Forms;

namespace PC_MAIN {
    /// <summary>
    /// Start of the USB config tool, a program of its own beside the studio.
    /// </summary>
    internal static class ConfigToolProgram {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form_Main());
        }
    }
}
