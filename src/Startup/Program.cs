using System;
using System.Windows.Forms;
using NortaRix;

namespace Startup
{
    static class Program
    {
        /// <summary>
        /// Shows the edition picker (skipped when a pick is stored) and stores the pick.
        /// </summary>
        [STAThread]
        static void Main()
        {
            VersionSelection vs;
            if (FrmSelectVersion.ShowDialog(out vs) == DialogResult.OK)
            {
                VersionSelection.SaveVersionSelection(vs);
            }
        }
    }
}
