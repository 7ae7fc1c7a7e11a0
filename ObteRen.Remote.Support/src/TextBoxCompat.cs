/*
 * Gives a WinForms TextBox a fixed accessible name via an extension method.
 */
using System.Windows.Forms;

namespace ObteRen.Remote
{
    internal static class TextBoxCompat
    {
        public static void PlaceholderTextCompat(this TextBox box)
        {
            box.AccessibleName = "Link hỗ trợ";
        }
    }
}
