extern alias customer;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SupportForm = customer::ObteRen.Remote.SupportForm;

namespace ObteRen.Remote.Tests
{
    /// <summary>
    /// A signed-in technician console and, once joined, a customer window, both as their programs
    /// open them, against the stand-in server.
    /// </summary>
    public sealed class Pair : IDisposable
    {
        public const string Account = "minhkhoa", Password = "KyThuat@2026";
        public TechnicianForm Tech;
        public SupportForm Customer;
        public string Key;

        public static readonly string MasterKey = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(Path.Combine(Repo(), "stubs", "server", "appsettings.json")), "\"MasterKey\": \"([^\"]+)\"").Groups[1].Value;

        /// <summary>
        /// Fills the sign-in fields as typed and presses "Đăng nhập".
        /// </summary>
        public static void SignIn(TechnicianForm tech, string account, string secret, bool remember)
        {
            Ui.Do(() =>
            {
                Ui.Field<TextBox>(tech, "loginUser").Text = account;
                Ui.Field<TextBox>(tech, "key").Text = secret;
                Ui.Field<SmSwitch>(tech, "remember").Checked = remember;
            });
            Ui.Click(tech, "login");
        }

        public static string Repo([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(Path.GetDirectoryName(file));

        public static Pair SignedIn()
        {
            var pair = new Pair { Tech = Ui.Run(() => { var f = new TechnicianForm(); f.Show(); return f; }) };
            SignIn(pair.Tech, Account, Password, false);
            Ui.WaitFor(() => Ui.Field<Button>(pair.Tech, "create").Enabled, "the technician's sign-in");
            return pair;
        }

        /// <summary>
        /// Signs in, creates a code, starts the customer's window with it and opens the control
        /// channel on the technician's side.
        /// </summary>
        public static Pair Joined(Func<string, string> argument = null)
        {
            var pair = SignedIn();
            Ui.Click(pair.Tech, "create");
            Ui.WaitFor(() => Ui.Field<TextBox>(pair.Tech, "sessionKeyBox").Text.Length == 6, "a new support code");
            pair.Key = Ui.Text(pair.Tech, "sessionKeyBox");
            pair.StartCustomer(argument == null ? pair.Key : argument(pair.Key));
            pair.Select();
            return pair;
        }

        public void StartCustomer(string argument)
        {
            Customer = Ui.Run(() => { var f = new SupportForm(argument); f.Show(); return f; });
            Ui.WaitFor(() => Ui.Field<object>(Customer, "controlWs") != null || !Ui.Field<bool>(Customer, "inSession"), "the customer's control channel");
        }

        /// <summary>
        /// Waits for the queue to list this session with its control channel ready, then selects it.
        /// </summary>
        public void Select()
        {
            var list = Ui.Field<ListView>(Tech, "list");
            Ui.WaitFor(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == Key && ((SessionInfo)i.Tag).ControlReady), "the session in the queue", 30);
            Ui.Do(() => list.Items.Cast<ListViewItem>().First(i => i.Text == Key).Selected = true);
            Ui.WaitFor(() => Ui.Field<object>(Tech, "controlWs") != null, "the technician's control channel");
        }

        /// <summary>
        /// The technician asks for screen control, the customer answers Yes, and the viewer opens
        /// by itself on the shared desktop.
        /// </summary>
        public void Share(string button = "reqScreen", string question = "xin quyền xem màn hình")
        {
            Ui.Click(Tech, button);
            Ui.Answer(question, "Yes");
            Ui.WaitFor(() => Ui.Field<DesktopTunnel>(Tech, "tunnel")?.BytesTransferred > 1000, "the viewer to show the customer's desktop", 40);
        }

        public string TechStatus => Ui.Text(Tech, "status");
        public string CustomerStatus => Ui.Text(Customer, "status");
        public string TechChat => Ui.Text(Tech, "chatLog");
        public string CustomerChat => Ui.Text(Customer, "chatLog");

        public void Dispose()
        {
            Ui.Do(() =>
            {
                // A box left open by a failed test would hold up the next one.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) { box.Close(); }
                if (Customer != null && !Customer.IsDisposed) { Customer.Close(); }
                if (Tech != null && !Tech.IsDisposed) { Tech.Close(); }
            });
        }
    }
}
