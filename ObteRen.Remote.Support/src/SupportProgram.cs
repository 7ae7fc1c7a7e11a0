using System;
using System.Windows.Forms;

namespace ObteRen.Remote
{
    public static class SupportProgram
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The optional argument is a session key or an obteren-remote:// link; SupportForm parses it.
            Application.Run(new SupportForm(args.Length > 0 ? args[0] : null));
        }
    }
}
