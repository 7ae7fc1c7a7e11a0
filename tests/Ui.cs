using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ObteRen.Remote.Tests
{
    /// <summary>
    /// One UI thread for the whole run (Mono's WinForms keeps to one), on which the tests create
    /// the forms and act as the user does.
    /// </summary>
    public static class Ui
    {
        private static readonly Control Host;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control host = null;
            var thread = new Thread(() =>
            {
                host = new Control();
                host.CreateControl();
                _ = host.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            Host = host;
        }

        public static T Run<T>(Func<T> work) => (T)Host.Invoke(work);
        public static void Do(Action work) => Host.Invoke(work);

        /// <summary>
        /// Polls the condition on the UI thread until it holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > until) { throw new TimeoutException("Timed out waiting for " + what); }
                Thread.Sleep(100);
            }
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static string Text(object owner, string name) => Run(() => Field<Control>(owner, name).Text);

        /// <summary>
        /// Posts the click, so that a dialog it opens does not block the test, and returns once the
        /// click has run up to its first wait.
        /// </summary>
        public static void Click(object owner, string name)
        {
            Host.BeginInvoke(new Action(() => Field<Button>(owner, name).PerformClick()));
            Do(() => { });
        }

        /// <summary>
        /// Waits for a message box whose text contains the given words, presses the button with the
        /// given caption (Yes, No, OK) and returns the box's text.
        /// </summary>
        public static string Answer(string contains, string button, int seconds = 20)
        {
            Form box = null;
            string text = null;
            WaitFor(() =>
            {
                box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box == null) { return false; }
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                return text.Contains(contains);
            }, "a message box with \"" + contains + "\"", seconds);
            Do(() => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick());
            return text;
        }

        /// <summary>
        /// Waits for an open or save file dialog, types the path into its file name box and presses
        /// its open/save button.
        /// </summary>
        public static void ChooseFile(string path, int seconds = 20)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal && f.GetType().Name != "MessageBoxForm")) != null, "a file dialog", seconds);
            Do(() =>
            {
                var all = Descendants(dialog).ToList();
                all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
            });
        }

        public static System.Collections.Generic.IEnumerable<Control> Descendants(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
    }
}
