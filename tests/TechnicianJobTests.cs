/*
 * Drives the technician window end to end through its jobs. Each test gets a Pair from
 * Pair.SignedIn, Pair.Joined or a newly shown TechnicianForm, and acts on the form's private
 * controls by name through the Ui helpers. It then polls with Ui.WaitFor until the status line,
 * chat, lists, clipboard or files show the expected result. The "Server" collection makes xUnit
 * run these tests one at a time, not in parallel. That matters because they share one server, the
 * clipboard, the account's password and a sign-in that outlives a single form.
 */
extern alias customer;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ObteRen.Remote.Tests
{
    /// <summary>
    /// The technician's jobs of ../shared/JOBS.md, through TechnicianForm against the stand-in server.
    /// </summary>
    [Collection("Server")]
    public class TechnicianJobTests
    {
        /// <summary>
        /// Selects a tab page by index through the private "tabs" control on the UI thread; below,
        /// index 2 holds the history list and index 3 holds the password change and reset boxes.
        /// </summary>
        private static void Tab(TechnicianForm tech, int index) => Ui.Do(() => Ui.Field<TabControl>(tech, "tabs").SelectedIndex = index);

        [Fact]
        public void T1_SignsInWithMasterKeyOrAccountInTheKeyBoxAndRemembers()
        {
            // The form is created and shown inside Ui.Run; the using holds the Pair itself, so
            // whichever form Tech points to at disposal is the one it sees, even after Tech is
            // reassigned below.
            var pair = new Pair { Tech = Ui.Run(() => { var f = new TechnicianForm(); f.Show(); return f; }) };
            using (pair)
            {
                // The account box is empty and the master key goes in the key box; the last
                // argument is true only for the account sign-in, which is the one the rebuilt form
                // later picks up.
                Pair.SignIn(pair.Tech, "", Pair.MasterKey, false);
                Ui.WaitFor(() => Ui.Text(pair.Tech, "loginBadge").EndsWith("(Master Admin)"), "the Master Key sign-in");
                Ui.Click(pair.Tech, "logout");
                Ui.WaitFor(() => pair.TechStatus.StartsWith("Đã đăng xuất"), "the sign-out");
                // With the account box empty, the account and password are joined by a colon into
                // the key box.
                Pair.SignIn(pair.Tech, "", Pair.Account + ":" + Pair.Password, true);
                Ui.WaitFor(() => Ui.Text(pair.Tech, "loginBadge") == "Đang đăng nhập: Minh Khoa (KTV)", "the account:password sign-in");
                // Closing and building a fresh form checks that the sign-in outlives the form: an
                // enabled logout button on the new form counts as signed in.
                Ui.Do(() => pair.Tech.Close());
                pair.Tech = Ui.Run(() => { var f = new TechnicianForm(); f.Show(); return f; });
                Ui.WaitFor(() => Ui.Field<Button>(pair.Tech, "logout").Enabled, "the remembered sign-in");
                Ui.Click(pair.Tech, "logout");
                Ui.WaitFor(() => pair.TechStatus.StartsWith("Đã đăng xuất"), "the sign-out");
            }
        }

        [Fact]
        public void T1_EmptyPasswordIsRefused()
        {
            var pair = new Pair { Tech = Ui.Run(() => { var f = new TechnicianForm(); f.Show(); return f; }) };
            using (pair)
            {
                // A whitespace-only password is rejected synchronously, so the status is asserted
                // at once; the wrong password needs WaitFor because that refusal only appears
                // later.
                Pair.SignIn(pair.Tech, Pair.Account, "  ", false);
                Assert.Equal("Hãy nhập Mật khẩu hoặc Master Key.", pair.TechStatus);
                Pair.SignIn(pair.Tech, Pair.Account, "sai-mat-khau", false);
                Ui.WaitFor(() => pair.TechStatus == "Sai tài khoản hoặc mật khẩu.", "the refused sign-in");
                // After a refused sign-in the create button must still be disabled.
                Assert.False(Ui.Run(() => Ui.Field<Button>(pair.Tech, "create").Enabled));
            }
        }

        [Fact]
        public void T2_CreatesACodeAndCopiesKeyAndLink()
        {
            using (var pair = Pair.SignedIn())
            {
                Ui.Click(pair.Tech, "create");
                Ui.WaitFor(() => pair.TechStatus.StartsWith("Đã tạo mã"), "the new code");
                string key = Ui.Text(pair.Tech, "sessionKeyBox");
                // The session key is exactly six digits, and the copied join link must end with
                // key= followed by those same digits.
                Assert.Matches("^[0-9]{6}$", key);
                Ui.Click(pair.Tech, "copyKey");
                // The clipboard needs an STA thread, so it is read through Ui.Run like the other
                // UI access.
                Assert.Equal(key, Ui.Run(() => Clipboard.GetText()));
                Ui.Click(pair.Tech, "copyLink");
                Assert.Equal("obteren-remote://join?key=" + key, Ui.Run(() => Clipboard.GetText()));
                // Session rows are found by the key in their first column; SubItems[2] is the
                // state column, which reads "waiting for the customer" before anyone joins.
                var row = Ui.Run(() => Ui.Field<ListView>(pair.Tech, "list").Items.Cast<ListViewItem>().First(i => i.Text == key));
                Assert.Equal("Chờ khách", Ui.Run(() => row.SubItems[2].Text));
            }
        }

        [Fact]
        public void T3_QueueShowsTheSessionAndItsSystemInfo()
        {
            using (var pair = Pair.Joined())
            {
                var row = Ui.Run(() => Ui.Field<ListView>(pair.Tech, "list").Items.Cast<ListViewItem>().First(i => i.Text == pair.Key));
                // Once the customer has joined, the same state column changes to the chatting
                // state.
                Assert.Equal("Đang chat", Ui.Run(() => row.SubItems[2].Text));
                var info = Ui.Field<ListView>(pair.Tech, "sysInfoList");
                // Both windows run on one machine, so the customer's system info counts as arrived
                // when its machine-name row equals Environment.MachineName.
                Ui.WaitFor(() => info.Items.Cast<ListViewItem>().Any(i => i.Text == "Tên máy" && i.SubItems[1].Text == Environment.MachineName), "the system info tab");
            }
        }

        [Fact]
        public void T4_TechnicianChatReachesTheCustomer()
        {
            using (var pair = Pair.Joined())
            {
                // The technician's own log shows the line with a "you" prefix, while the customer
                // sees it after the technician's display name.
                Ui.Do(() => Ui.Field<TextBox>(pair.Tech, "chatInput").Text = "Chào anh, em kiểm tra nhé");
                Ui.Click(pair.Tech, "sendChat");
                Ui.WaitFor(() => pair.CustomerChat.Contains("Minh Khoa: Chào anh, em kiểm tra nhé"), "the chat at the customer");
                Assert.Contains("Bạn: Chào anh, em kiểm tra nhé", pair.TechChat);
            }
        }

        [Fact]
        public void T5_ViewerReopensByHandAndTheStatusShowsPingAndRate()
        {
            using (var pair = Pair.Joined())
            {
                // The status line must carry a ping in whole milliseconds and a rate in KB/s; the
                // rate may contain dots or commas, and the wait allows 30 instead of the default.
                pair.Share();
                Ui.WaitFor(() => Regex.IsMatch(pair.TechStatus, @"^Đang điều khiển · Ping \d+ ms · Lưu lượng [\d.,]+ KB/s"), "the telemetry in the status line", 30);
                // Closing the viewer window ends the run; the customer's share starts again by itself.
                Ui.Run(() => Ui.Field<System.Diagnostics.Process>(Ui.Field<DesktopTunnel>(pair.Tech, "tunnel"), "process")).Kill();
                // These waits run in order: tunnel cleared, then screenRunning false, then true
                // again. Together they show the share stopped and then restarted on its own.
                Ui.WaitFor(() => Ui.Field<DesktopTunnel>(pair.Tech, "tunnel") == null, "the viewer to close");
                Ui.WaitFor(() => !Ui.Field<bool>(pair.Customer, "screenRunning"), "the customer's share to stop");
                Ui.WaitFor(() => Ui.Field<bool>(pair.Customer, "screenRunning"), "the customer's share to start again", 30);
                // The viewer is reopened by hand once openViewer is enabled, and the reopening
                // counts only when the new tunnel has carried more than 1000 bytes.
                Ui.WaitFor(() => Ui.Field<Button>(pair.Tech, "openViewer").Enabled, "Mở Viewer", 30);
                Ui.Click(pair.Tech, "openViewer");
                Ui.WaitFor(() => Ui.Field<DesktopTunnel>(pair.Tech, "tunnel")?.BytesTransferred > 1000, "the viewer opened by hand", 40);
            }
        }

        [Fact]
        public void T5_ARefreshThatFailsAfterTheViewerOrAnAnswerShowsInTheStatus()
        {
            // The status text shown when the server refuses the sign-in token.
            const string Expired = "Phiên đăng nhập không hợp lệ hoặc đã hết hạn.";
            using (var pair = Pair.Joined())
            {
                pair.Share();
                // The sign-in expires; the 4-second refresh is stopped so that only the message handlers refresh.
                Ui.Do(() => { Ui.Field<Timer>(pair.Tech, "timer").Stop(); typeof(TechnicianForm).GetField("token", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(pair.Tech, "expired"); });
                // Killing the viewer process makes the form run its closing refresh with the
                // invalid token.
                Ui.Run(() => Ui.Field<System.Diagnostics.Process>(Ui.Field<DesktopTunnel>(pair.Tech, "tunnel"), "process")).Kill();
                // A killed viewer may reset its connection, which the console first reports in a box.
                Ui.WaitFor(() => { Application.OpenForms.Cast<Form>().Where(f => f.Text == "Remote Plus · Chi tiết phiên").ToList().ForEach(f => f.Close()); return Ui.Field<DesktopTunnel>(pair.Tech, "tunnel") == null && pair.TechStatus == Expired; }, "the viewer's closing refresh to fail");
                // Clearing the status between steps makes each wait see a new expired message, not
                // the previous one; the three refreshes come from the viewer closing, the
                // restarted share and the customer's answer.
                Ui.Do(() => Ui.Field<Label>(pair.Tech, "status").Text = "");
                Ui.WaitFor(() => pair.TechStatus == Expired, "the refresh on the restarted share to fail", 30);
                Ui.Do(() => Ui.Field<Label>(pair.Tech, "status").Text = "");
                Ui.Click(pair.Tech, "reqScreen");
                Ui.WaitFor(() => pair.TechStatus == Expired, "the refresh on the customer's answer to fail");
                // No ThreadExceptionDialog means none of the failed refreshes escaped as an
                // unhandled exception on the UI thread.
                Assert.DoesNotContain(Ui.Run(() => Application.OpenForms.Cast<Form>().ToList()), f => f is ThreadExceptionDialog);
            }
        }

        [Fact]
        public void T6_ClipboardRequestIsGranted()
        {
            using (var pair = Pair.Joined())
            {
                // Ui.Answer presses Yes on the customer's dialog containing the phrase; the
                // technician's chat must then report clipboard sync switched on.
                Ui.Click(pair.Tech, "reqClipboard");
                Ui.Answer("bật đồng bộ Clipboard", "Yes");
                Ui.WaitFor(() => pair.TechChat.Contains("Khách đã BẬT đồng bộ Clipboard"), "the answer at the technician");
            }
        }

        [Fact]
        public void T7_TechnicianSendsAFileThatTheCustomerSaves()
        {
            using (var pair = Pair.Joined())
            {
                // The "N" format gives 32 hex digits with no dashes, so every run writes into its
                // own temporary folder.
                string dir = Path.Combine(Path.GetTempPath(), "remoteplus-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string source = Path.Combine(dir, "huong-dan.txt"), target = Path.Combine(dir, "nhan.txt");
                File.WriteAllText(source, "bước 1");
                // Dialogs come in this order: the technician's open dialog picks the source, the
                // customer accepts, and the customer's save dialog picks the target.
                Ui.Click(pair.Tech, "sendFileBtn");
                Ui.ChooseFile(source);
                Ui.Answer("Kỹ thuật viên gửi file: huong-dan.txt", "Yes");
                Ui.ChooseFile(target);
                Ui.WaitFor(() => File.Exists(target) && pair.CustomerChat.Contains("Đã lưu file"), "the saved file");
                Assert.Equal("bước 1", File.ReadAllText(target));
            }
        }

        [Fact]
        public void T8_EndingTheSelectedSessionEndsItForTheCustomer()
        {
            using (var pair = Pair.Joined())
            {
                // Finishing the selected session must reach both sides: the technician's status,
                // then the customer's chat notice and status, with a longer wait for the chat.
                Ui.Click(pair.Tech, "finish");
                Ui.WaitFor(() => pair.TechStatus == "Đã kết thúc phiên.", "the end at the technician");
                Ui.WaitFor(() => pair.CustomerChat.Contains("Phiên đã được kỹ thuật viên kết thúc."), "the end at the customer", 30);
                Ui.WaitFor(() => pair.CustomerStatus.StartsWith("Phiên đã kết thúc"), "the customer's window to close the session");
            }
        }

        [Fact]
        public void T9_HistoryListsEndedSessions()
        {
            using (var pair = Pair.Joined())
            {
                // Exactly one customer chat line is sent before the session ends, and the history
                // row is then expected to read 1/0 in column 5.
                Ui.Do(() => Ui.Field<TextBox>(pair.Customer, "chatInput").Text = "xin chào");
                Ui.Click(pair.Customer, "sendBtn");
                Ui.WaitFor(() => pair.TechChat.Contains("xin chào"), "the chat");
                Ui.Click(pair.Tech, "finish");
                Ui.WaitFor(() => pair.TechStatus == "Đã kết thúc phiên.", "the end");
                Tab(pair.Tech, 2);
                Ui.Click(pair.Tech, "refreshHistBtn");
                var history = Ui.Field<ListView>(pair.Tech, "historyList");
                Ui.WaitFor(() => history.Items.Cast<ListViewItem>().Any(i => i.Text == pair.Key), "the session in the history");
                // SubItems includes the first column, so Skip(1).Take(3) compares columns 1 to 3
                // and row[5], row[6] are counted from the key column.
                var row = Ui.Run(() => history.Items.Cast<ListViewItem>().First(i => i.Text == pair.Key).SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray());
                Assert.Equal(new[] { "Minh Khoa", "Hỗ trợ kỹ thuật", Environment.MachineName }, row.Skip(1).Take(3));
                Assert.Equal("1/0", row[5]);
                Assert.Equal("KTV kết thúc", row[6]);
            }
        }

        [Fact]
        public void T10_ChangesThePasswordAndRefusesShortOrMismatched()
        {
            using (var pair = Pair.SignedIn())
            {
                Tab(pair.Tech, 3);
                // Change fills all three password boxes in one UI-thread call, so a click always
                // sees a consistent set.
                void Change(string old, string next, string confirm) => Ui.Do(() =>
                {
                    Ui.Field<TextBox>(pair.Tech, "oldPassBox").Text = old;
                    Ui.Field<TextBox>(pair.Tech, "newPassBox").Text = next;
                    Ui.Field<TextBox>(pair.Tech, "confirmPassBox").Text = confirm;
                });
                // "short" has 5 characters and fails the 8-character minimum synchronously; the
                // mismatched confirmation fails next, again without waiting.
                Change(Pair.Password, "short", "short");
                Ui.Click(pair.Tech, "changePassBtn");
                Assert.Equal("Mật khẩu mới phải có ít nhất 8 ký tự.", pair.TechStatus);
                Change(Pair.Password, "MatKhauMoi#1", "MatKhauMoi#2");
                Ui.Click(pair.Tech, "changePassBtn");
                Assert.Equal("Xác nhận mật khẩu mới không khớp.", pair.TechStatus);
                // The loop changes the password and then back, so the account still has
                // Pair.Password, which the other tests' sign-ins use.
                foreach (var (old, next) in new[] { (Pair.Password, "MatKhauMoi#1"), ("MatKhauMoi#1", Pair.Password) })
                {
                    Change(old, next, next);
                    // Each click waits for the button to be enabled again, so the second change is
                    // not clicked while the first is still running.
                    Ui.WaitFor(() => Ui.Field<Button>(pair.Tech, "changePassBtn").Enabled, "the button after the last change");
                    Ui.Click(pair.Tech, "changePassBtn");
                    Ui.Answer("Đã đổi mật khẩu thành công!", "OK");
                }
            }
        }

        [Fact]
        public void T11_ForgotPasswordMailsACodeThatResetsIt()
        {
            using (var pair = Pair.SignedIn())
            {
                Tab(pair.Tech, 3);
                // The mail is looked for as a file in the server's outbox folder under the
                // repository; "since" starts one second early to allow for timestamp granularity.
                string outbox = Path.Combine(Pair.Repo(), "stubs", "server", "outbox");
                var since = DateTime.UtcNow.AddSeconds(-1);
                Ui.Do(() => Ui.Field<TextBox>(pair.Tech, "forgotAccountBox").Text = "minhkhoa@remoteplus.test");
                Ui.Click(pair.Tech, "sendOtpBtn");
                Ui.Answer("Đã gửi mã xác nhận", "OK");
                // The newest file written since then is taken; if none exists, Last throws and the
                // test fails.
                var mail = new DirectoryInfo(outbox).GetFiles().Where(f => f.LastWriteTimeUtc >= since).OrderBy(f => f.LastWriteTimeUtc).Last();
                string text = File.ReadAllText(mail.FullName);
                Assert.StartsWith("To: minhkhoa@remoteplus.test", text);
                // The code is the first standalone run of six digits in the mail text.
                string code = Regex.Match(text, @"\b\d{6}\b").Value;
                // Dropping the first digit leaves five, which is refused synchronously; the retry
                // inserts a dash after the third digit (123456 becomes 123-456), and the form
                // accepts that.
                Ui.Do(() => { Ui.Field<TextBox>(pair.Tech, "resetCodeBox").Text = code.Substring(1); Ui.Field<TextBox>(pair.Tech, "resetPassBox").Text = Pair.Password; });
                Ui.Click(pair.Tech, "resetPassBtn");
                Assert.Equal("Hãy nhập đúng mã xác nhận 6 số từ Email.", pair.TechStatus);
                Ui.Do(() => Ui.Field<TextBox>(pair.Tech, "resetCodeBox").Text = code.Substring(0, 3) + "-" + code.Substring(3));
                Ui.Click(pair.Tech, "resetPassBtn");
                // The reset sets Pair.Password again, so the account's password is unchanged for
                // later tests.
                Ui.Answer("Đã đặt lại mật khẩu", "OK");
            }
        }
    }
}
