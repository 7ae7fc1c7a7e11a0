/*
 * Checks the registry's .NET Framework release number, then opens the technician form or shows a
 * message and exits.
 */
using System;
using System.Windows.Forms;

namespace ObteRen.Remote
{
    public static class TechnicianProgram
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A missing key or value becomes 0, so the check below fails.
            int release = Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0));
            if (release < 528040) { MessageBox.Show("App cần Microsoft .NET Framework 4.8.", "Remote Plus"); return; }
            Application.Run(new TechnicianForm());
        }
    }
}
