extern alias customer;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using CustomerRfbPolicy = customer::ObteRen.Remote.RfbPolicy;
using SupportForm = customer::ObteRen.Remote.SupportForm;

namespace ObteRen.Remote.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, through both forms against the stand-in server.
    /// </summary>
    [Collection("Server")]
    public class JobTests
    {
        private static string TempFile(string name, string content = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "remoteplus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            if (content != null) { File.WriteAllText(path, content); }
            return path;
        }

        [Fact]
        public void C1_JoinsWithTheLinkFromTheTechnician()
        {
            using (var pair = Pair.Joined(key => "obteren-remote://join?key=" + key))
            {
                Assert.Equal("Mã: " + pair.Key, Ui.Text(pair.Customer, "keyLabel"));
                Assert.Contains("Đang chat", Ui.Text(pair.Tech, "activeHeader"));
            }
        }

        [Fact]
        public void C1_AnUnknownKeyFailsToConnect()
        {
            var pair = new Pair();
            using (pair)
            {
                pair.StartCustomer("000-001");
                Ui.WaitFor(() => !Ui.Field<bool>(pair.Customer, "inSession"), "the failed join to clean up");
                Assert.Equal("Không kết nối được: Mã hỗ trợ không tồn tại hoặc đã hết hạn.", pair.CustomerStatus);
                Assert.Equal("MẤT KẾT NỐI", Ui.Text(pair.Customer, "badge"));
            }
        }

        [Fact]
        public void C2_JoinsTheQueueWithThisMachinesName()
        {
            using (var pair = Pair.SignedIn())
            {
                pair.StartCustomer(null);
                string id = (string)Ui.Run(() => Ui.Field<object>(pair.Customer, "accepted").GetType().GetProperty("Id").GetValue(Ui.Field<object>(pair.Customer, "accepted")));
                var list = Ui.Field<ListView>(pair.Tech, "list");
                Ui.WaitFor(() => list.Items.Cast<ListViewItem>().Any(i => ((SessionInfo)i.Tag).Id == id && i.SubItems[3].Text == Environment.MachineName), "the queued session", 30);
            }
        }

        [Fact]
        public void C3_CustomerChatReachesTheTechnicianWhoseNameShows()
        {
            using (var pair = Pair.Joined())
            {
                Ui.WaitFor(() => Ui.Text(pair.Customer, "techLabel") == "KTV đang hỗ trợ: Minh Khoa", "tech_hello");
                Ui.Do(() => Ui.Field<TextBox>(pair.Customer, "chatInput").Text = "Máy tôi bị chậm");
                Ui.Click(pair.Customer, "sendBtn");
                Ui.WaitFor(() => pair.TechChat.Contains("Khách: Máy tôi bị chậm"), "the chat at the technician");
            }
        }

        [Fact]
        public void C4_YesSharesTheDesktopWithTheViewer()
        {
            using (var pair = Pair.Joined())
            {
                pair.Share();
                Assert.Equal("ĐANG CHIA SẺ", Ui.Text(pair.Customer, "badge"));
                var viewer = Ui.Run(() => Ui.Field<Process>(Ui.Field<DesktopTunnel>(pair.Tech, "tunnel"), "process"));
                Assert.False(viewer.HasExited);
                Assert.Contains("xtightvncviewer", viewer.StartInfo.FileName);
            }
        }

        [Fact]
        public void C4_NoDeclinesTheShare()
        {
            using (var pair = Pair.Joined())
            {
                Ui.Click(pair.Tech, "reqScreen");
                Ui.Answer("xin quyền xem màn hình", "No");
                Ui.WaitFor(() => pair.TechChat.Contains("TỪ CHỐI chia sẻ màn hình"), "the refusal at the technician");
                Assert.False(Ui.Run(() => Ui.Field<bool>(pair.Customer, "screenDesired")));
            }
        }

        [Fact]
        public void C5_FullControlRestartsTheShareElevated()
        {
            using (var pair = Pair.Joined())
            {
                pair.Share();
                Ui.Click(pair.Tech, "reqFull");
                Ui.Answer("FULL CONTROL", "Yes");
                Ui.WaitFor(() => Ui.Text(pair.Customer, "badge") == "FULL CONTROL (UAC)", "the elevated share", 40);
                // The share that the restart replaced leaves the elevated one its tunnel and controls.
                Assert.True(Ui.Run(() => Ui.Field<bool>(pair.Customer, "screenDesired") && Ui.Field<Control>(pair.Customer, "toggleInputBtn").Visible && Ui.Field<Control>(pair.Customer, "pauseScreen").Visible));
                var server = Ui.Run(() => Ui.Field<Process>(Ui.Field<object>(pair.Customer, "tunnel"), "process"));
                Assert.Equal("runas", server.StartInfo.Verb);
            }
        }

        [Fact]
        public void C6_LocksInputAndPausesTheScreen()
        {
            using (var pair = Pair.Joined())
            {
                pair.Share();
                var policy = Ui.Field<CustomerRfbPolicy>(pair.Customer, "rfbPolicy");
                Ui.Click(pair.Customer, "toggleInputBtn");
                Assert.False(policy.AllowInput);
                Assert.Equal("Mở chuột", Ui.Text(pair.Customer, "toggleInputBtn"));
                Ui.Click(pair.Customer, "toggleInputBtn");
                Assert.True(policy.AllowInput);
                Ui.Click(pair.Customer, "pauseScreen");
                Ui.WaitFor(() => pair.TechChat.Contains("Khách đã dừng chia sẻ màn hình."), "the pause at the technician");
                Ui.WaitFor(() => Ui.Field<DesktopTunnel>(pair.Tech, "tunnel") == null, "the viewer to close");
            }
        }

        [Fact]
        public void C7_ScreenshotIsOfferedToTheTechnician()
        {
            using (var pair = Pair.Joined())
            {
                Ui.Click(pair.Tech, "screenshotBtn");
                Ui.Answer("xin chụp 1 ảnh màn hình", "Yes");
                string offer = Ui.Answer("Khách hàng gửi file: screenshot-", "No");
                Assert.Contains(".png", offer);
                Assert.Contains("Đã gửi ảnh chụp màn hình", pair.CustomerChat);
            }
        }

        [Fact]
        public void C8_ClipboardRequestSetsThePolicy()
        {
            using (var pair = Pair.Joined())
            {
                Ui.Click(pair.Tech, "reqClipboard");
                Ui.Answer("bật đồng bộ Clipboard", "No");
                Ui.WaitFor(() => pair.TechChat.Contains("TỪ CHỐI đồng bộ Clipboard"), "the answer at the technician");
                Assert.False(Ui.Field<CustomerRfbPolicy>(pair.Customer, "rfbPolicy").AllowClipboard);
            }
        }

        [Fact]
        public void C9_CustomerSendsAFileThatTheTechnicianSaves()
        {
            using (var pair = Pair.Joined())
            {
                string source = TempFile("nhat-ky.txt", "lỗi máy in");
                string target = TempFile("da-luu.txt");
                Ui.Click(pair.Customer, "sendFileBtn");
                Ui.ChooseFile(source);
                Ui.Answer("Khách hàng gửi file: nhat-ky.txt", "Yes");
                Ui.ChooseFile(target);
                Ui.WaitFor(() => File.Exists(target), "the saved file");
                Assert.Equal("lỗi máy in", File.ReadAllText(target));
            }
        }

        [Fact]
        public void C10_CopiesTheSessionKey()
        {
            using (var pair = Pair.Joined())
            {
                Ui.Click(pair.Customer, "copyKeyBtn");
                Assert.Equal(pair.Key, Ui.Run(() => Clipboard.GetText()));
            }
        }

        [Fact]
        public void C11_EndEndsTheSessionOnTheServer()
        {
            using (var pair = Pair.Joined())
            {
                Ui.Click(pair.Customer, "endBtn");
                Ui.WaitFor(() => pair.Customer.IsDisposed, "the customer's window to close");
                Ui.WaitFor(() => Ui.Text(pair.Tech, "activeHeader").Contains("Đã kết thúc") || Ui.Field<object>(pair.Tech, "activeSessionId") == null, "the technician to see the end", 30);
                Ui.Do(() => Ui.Field<TabControl>(pair.Tech, "tabs").SelectedIndex = 2);
                Ui.Click(pair.Tech, "refreshHistBtn");
                var history = Ui.Field<ListView>(pair.Tech, "historyList");
                Ui.WaitFor(() => history.Items.Cast<ListViewItem>().Any(i => i.Text == pair.Key && i.SubItems[6].Text == "Khách kết thúc"), "the ended session in the history");
            }
        }

        [Fact]
        public void C12_ReconnectsAndSendsSystemInfoAgain()
        {
            using (var pair = Pair.Joined())
            {
                var info = Ui.Field<ListView>(pair.Tech, "sysInfoList");
                Ui.WaitFor(() => info.Items.Count > 0, "the first system info");
                var first = Ui.Run(() => Ui.Field<object>(pair.Customer, "controlWs"));
                Ui.Do(() => info.Items.Clear());
                // A second customer socket makes the server drop the window's one, as a lost line would.
                var accepted = Ui.Run(() => Ui.Field<object>(pair.Customer, "accepted"));
                string Get(string property) => (string)accepted.GetType().GetProperty(property).GetValue(accepted);
                using (var other = new System.Net.WebSockets.ClientWebSocket())
                {
                    other.Options.SetRequestHeader("Authorization", "Bearer " + Get("CustomerToken"));
                    other.ConnectAsync(Wire.WebSocketUri(Wire.ConfiguredOrigin(), "api/sessions/" + Get("Id") + "/control/customer"), System.Threading.CancellationToken.None).Wait();
                    Ui.WaitFor(() => Ui.Field<object>(pair.Customer, "controlWs") is object ws && ws != first, "the new control socket");
                    Ui.WaitFor(() => info.Items.Count > 0, "the system info after the reconnect");
                }
            }
        }

        [Fact]
        public void C13_T12_UpdateNoticeFromANewerServer()
        {
            string dir = Path.Combine(Pair.Repo(), "stubs", "server");
            using (var newer = Process.Start(new ProcessStartInfo("dotnet", "bin/out/RemotePlusStubServer.dll --Port 8444 --Version 0.6.0") { WorkingDirectory = dir, UseShellExecute = false }))
            {
                var pair = new Pair();
                try
                {
                    var origin = new Uri("https://localhost:8444/remote/");
                    for (int i = 0; i < 100 && !Server.Answers(origin); i++) { System.Threading.Thread.Sleep(200); }
                    // Both windows pointed at the newer server, as its ServerUrl setting would.
                    T Open<T>(Func<T> create) where T : Form => Ui.Run(() => { var f = create(); f.GetType().GetField("origin", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, origin); f.Show(); return f; });
                    pair.Tech = Open(() => new TechnicianForm());
                    pair.Customer = Open(() => new SupportForm(null));
                    Ui.WaitFor(() => pair.CustomerChat.Contains("Đã có phiên bản Remote Plus 0.6.0"), "the customer's update notice");
                    Ui.WaitFor(() => pair.TechStatus.Contains("Đã có bản cập nhật Remote Plus 0.6.0"), "the technician's update notice");
                }
                finally
                {
                    pair.Dispose();
                    newer.Kill();
                }
            }
        }

        [Fact]
        public void C14_T12_ThemeToggleSwitchesEachWindow()
        {
            using (var pair = Pair.Joined())
            {
                foreach (Form form in new Form[] { pair.Customer, pair.Tech })
                {
                    var dark = Ui.Run(() => Palette(form));
                    var before = Ui.Run(() => Colours(form));
                    Ui.Do(() => InvokeClick(form));
                    var light = Ui.Run(() => Palette(form));
                    var now = Ui.Run(() => Colours(form));
                    // Each colour of the dark palette that a control wore is now the same shade of the light one.
                    int Shade(int colour) => Array.IndexOf(dark, colour) is int i && i >= 0 ? light[i] : colour;
                    Assert.Empty(before.Where(c => !now[c.Key].Equals((Shade(c.Value.Back), Shade(c.Value.Fore)))).Select(c => c.Key));
                    // None wears a colour of the dark palette that the light one replaces.
                    var replaced = dark.Except(light).ToList();
                    Assert.Empty(now.Where(c => replaced.Contains(c.Value.Back) || replaced.Contains(c.Value.Fore)).Select(c => c.Key));
                    Ui.Do(() => InvokeClick(form));
                    now = Ui.Run(() => Colours(form));
                    Assert.Empty(before.Where(c => !now[c.Key].Equals(c.Value)).Select(c => c.Key));
                }
            }
        }

        // The colours of the palette that the form's own assembly holds.
        private static int[] Palette(Form form) => form.GetType().Assembly.GetType("ObteRen.Remote.AiPalette").GetProperties()
            .Where(p => p.PropertyType == typeof(System.Drawing.Color)).Select(p => ((System.Drawing.Color)p.GetValue(null)).ToArgb()).ToArray();

        // BackColor and ForeColor of each control and list item of the window (the console's queue title,
        // chat tab page, chat box and history list among them), by their type and place in the walk.
        private static System.Collections.Generic.Dictionary<string, (int Back, int Fore)> Colours(Form form)
        {
            var all = new System.Collections.Generic.Dictionary<string, (int, int)>();
            foreach (Control c in new Control[] { form }.Concat(Ui.Descendants(form)))
            {
                all[c.GetType().Name + "#" + all.Count] = (c.BackColor.ToArgb(), c.ForeColor.ToArgb());
                if (c is ListView list) { foreach (ListViewItem item in list.Items) { all["ListViewItem#" + all.Count] = (item.BackColor.ToArgb(), item.ForeColor.ToArgb()); } }
            }
            return all;
        }

        private static void InvokeClick(Form form)
        {
            var toggle = Ui.Descendants(form).Single(x => x.GetType().Name == "SmThemeToggle");
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(toggle, new object[] { EventArgs.Empty });
        }
    }
}
