/*
 * Runs a technician console that signs in to a configured server, polls its support sessions every
 * four seconds and lets the technician chat with, and remotely control, a chosen customer. Login
 * stores a bearer token in `token`, and each HTTP call and each control WebSocket depends on it.
 * Selecting a consented session starts `ControlLoop` on a pool task; it keeps one socket per
 * active session and hands chat, system info, permission replies, file offers and pongs to
 * `HandleControlMessage`. A granted screen request opens a `DesktopTunnel` through `OpenViewer`.
 * `DetachControl` and `CloseViewer` tear down these two channels, and both guard the shared fields
 * by checking `activeSessionId`, `viewerSessionId` and reference identity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObteRen.Remote
{
    /// <summary>
    /// The form owns every piece of per-login state: token, active channel, viewer tunnel and the
    /// polling timer. All of it lives in fields shared between UI-thread handlers and the
    /// background control loop.
    /// </summary>
    public sealed class TechnicianForm : Form
    {
        private readonly AiButton sendChat;

        /// <summary>
        /// These toolbar buttons start disabled. Only `UpdateButtons` turns them on, based on the
        /// flags of the selected session.
        /// </summary>
        private readonly AiButton? reqScreen;
        private readonly AiButton? reqFull;
        private readonly AiButton? openViewer;
        private readonly AiButton? reqClipboard;
        private readonly AiButton? sendFileBtn;
        private readonly AiButton? screenshotBtn;

        private readonly AiButton? finish;
        /// <summary>
        /// Kept in a field so `FormClosing` can unsubscribe the same delegate instance it
        /// subscribed; a new lambda would not match.
        /// </summary>
        private readonly Action? onThemeChanged;
        /// <summary>
        /// The bearer token for API calls and the control socket. Null or empty means logged out,
        /// and `RefreshSessions`, `LoadHistory` and `ChangePassword` return early in that case.
        /// </summary>
        private string? token;
        /// <summary>
        /// Id of the session whose control channel is running. `ControlLoop`,
        /// `HandleControlMessage` and the async callbacks compare against it to drop work for a
        /// session that is no longer selected.
        /// </summary>
        private string? activeSessionId;
        /// <summary>
        /// Session the viewer was opened for. Ending or refreshing a session closes the viewer only
        /// when this matches.
        /// </summary>
        private string? viewerSessionId;
        /// <summary>
        /// Re-entrancy guard: a timer tick that arrives while an earlier refresh is still awaiting
        /// the server is skipped rather than rebuilding the list twice.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set when the technician asks for screen or full control. It is consumed once by the
        /// `screen_state` handler to open the viewer, and cleared by teardown or by the customer
        /// stopping sharing.
        /// </summary>
        private bool autoOpenViewer;
        /// <summary>
        /// True while code rebuilds or clears the session list, so the resulting
        /// `SelectedIndexChanged` events do not restart or detach the control channel.
        /// </summary>
        private bool suppressSelection;
        /// <summary>
        /// Byte counter of the tunnel at the previous telemetry sample. Together with `lastKbps` it
        /// gives the rate shown in the footer.
        /// </summary>
        private long lastBytes;
        private double lastKbps;
        /// <summary>
        /// `controlCancel` stops the current `ControlLoop`, and `viewerCancel` stops the current
        /// viewer attempt. Both are linked to `lifetime`.
        /// </summary>
        private CancellationTokenSource? controlCancel, viewerCancel;
        /// <summary>
        /// Published by `ControlLoop` once connected and cleared when it drops. Send methods read
        /// it into a local first, since the background loop can replace it at any time.
        /// </summary>
        private ClientWebSocket? controlWs;
        private DesktopTunnel? tunnel;
        private readonly RichTextBox chatLog = new RichTextBox();
        private readonly TextBox loginUser = new TextBox();
        private readonly TextBox key = new TextBox();
        private readonly AiButton login;
        private readonly AiButton logout;
        private readonly TextBox name = new TextBox();
        private readonly TextBox label = new TextBox();
        private readonly AiButton create;
        private readonly TextBox sessionKeyBox = new TextBox();
        private readonly AiButton copyKey;
        private readonly AiButton copyLink;
        private readonly TextBox invitation = new TextBox();
        private readonly ListView list = new ListView();
        private readonly TextBox chatInput = new TextBox();
        /// <summary>
        /// -1 means no round trip measured yet. The status text shows a ping only when this is
        /// greater than zero.
        /// </summary>
        private int lastRttMs = -1;
        private readonly ListView sysInfoList = new ListView();
        private readonly ListView historyList = new ListView();
        private readonly TextBox oldPassBox = new TextBox();
        private readonly TextBox newPassBox = new TextBox();
        private readonly TextBox confirmPassBox = new TextBox();
        private readonly AiButton changePassBtn;
        private readonly TextBox forgotAccountBox = new TextBox();
        private readonly TextBox resetCodeBox = new TextBox();
        private readonly TextBox resetPassBox = new TextBox();
        private readonly AiButton sendOtpBtn;
        private readonly AiButton resetPassBtn;
        private readonly AiButton refreshHistBtn;
        private readonly Label status = new Label();
        private readonly Label activeHeader = new Label();
        private readonly Label loginBadge = new Label();
        private readonly SmSwitch remember = new SmSwitch();
        private readonly Label accountHint = new Label();
        /// <summary>
        /// A Windows Forms timer, so `Tick` handlers run on the UI thread and can touch controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly AiTabControl tabs = new AiTabControl();
        private readonly Uri origin = Wire.ConfiguredOrigin();
        /// <summary>
        /// Cancelled on `FormClosing`. Every API call and the linked control and viewer sources use
        /// it, so closing the form stops all outstanding network work.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Passed to every `Wire.SendJson` call so that hello, ping, chat and permission frames
        /// sent from the UI thread and the loop never overlap on one socket.
        /// </summary>
        private readonly SemaphoreSlim controlSendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Builds the whole layout and wires events only. No network traffic starts until `Shown`
        /// fires.
        /// </summary>
        public TechnicianForm() {
            Text = "Remote Plus · Rep Console 0.5";
            ClientSize = new Size(1260, 760);
            MinimumSize = new Size(1040, 650);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = AiPalette.Bg;
            ForeColor = AiPalette.Text;
            AiChrome.ApplyDarkWindow(this);
            // ── Header bar ──
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 76,
                BackColor = AiPalette.HeaderBg, Tag = "header",
                ColumnCount = 8, RowCount = 1,
                Padding = new Padding(16, 8, 16, 8)
            };
            // Eight columns, one per control added at column indexes 0–7 below. Only the fourth,
            // holding the password field, is percent-sized, so it takes whatever width the fixed
            // columns leave.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 232));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var logo = new AiLogoBox { Size = new Size(38, 38), Anchor = AnchorStyles.Left };
            var titleHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            titleHost.Controls.Add(new Label
            {
                Text = "Remote Plus · Console",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = AiPalette.Text, AutoSize = true, Location = new Point(2, 4)
            });
            // Until login succeeds, the badge shows only the server host taken from the configured
            // origin.
            loginBadge.Text = origin.Host + " · Chưa đăng nhập";
            loginBadge.Font = new Font("Segoe UI", 8.2f, FontStyle.Bold);
            loginBadge.ForeColor = AiPalette.Primary; loginBadge.AutoSize = true;
            loginBadge.Location = new Point(3, 29);
            titleHost.Controls.Add(loginBadge);

            var userHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(4, 2, 8, 2) };
            userHost.Controls.Add(new Label { Text = "Tài khoản KTV (trống nếu dùng Master Key)", Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI", 7.6f), ForeColor = AiPalette.Muted });
            var userCard = new SmCard { Dock = DockStyle.Fill, CornerRadius = 7, Padding = new Padding(8, 6, 8, 4) };
            loginUser.Dock = DockStyle.Fill; loginUser.BorderStyle = BorderStyle.None;
            loginUser.BackColor = AiPalette.Surface; loginUser.ForeColor = AiPalette.Text;
            loginUser.AccessibleName = "Tài khoản KTV";
            userCard.Controls.Add(loginUser);
            userHost.Controls.Add(userCard);
            // Docking is laid out from the back of the z-order. Bringing the fill card to the
            // front makes it dock last, so it fills the space under the caption label instead of
            // sitting beneath it.
            userCard.BringToFront();

            var keyHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(4, 2, 10, 2) };
            keyHost.Controls.Add(new Label { Text = "Mật khẩu hoặc Master Key", Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI", 7.6f), ForeColor = AiPalette.Muted });
            var keyCard = new SmCard { Dock = DockStyle.Fill, CornerRadius = 7, Padding = new Padding(8, 6, 8, 4) };
            key.Dock = DockStyle.Fill; key.BorderStyle = BorderStyle.None; key.UseSystemPasswordChar = true;
            key.BackColor = AiPalette.Surface; key.ForeColor = AiPalette.Text; key.AccessibleName = "Mật khẩu hoặc Master Key";
            keyCard.Controls.Add(key);
            keyHost.Controls.Add(keyCard);
            keyCard.BringToFront();

            // On by default. When checked at login, `DoLogin` writes the resulting token to the
            // protected file that is read back on the next start.
            remember.Text = "Nhớ ĐN"; remember.Checked = true;
            remember.Anchor = AnchorStyles.Left; remember.Size = new Size(128, 24);
            login = new AiButton("Đăng nhập", AiPalette.Primary, AiPalette.PrimaryDark, null, 7, false) { Size = new Size(100, 34), Anchor = AnchorStyles.Right };
            // Disabled until a login succeeds, and disabled again by its own handler.
            logout = new AiButton("Đăng xuất", AiPalette.Rose, Color.FromArgb(190, 18, 60), null, 7, false) { Size = new Size(92, 34), Anchor = AnchorStyles.Right, Enabled = false };
            var theme = new SmThemeToggle { Anchor = AnchorStyles.Right };
            header.Controls.Add(logo, 0, 0);
            header.Controls.Add(titleHost, 1, 0);
            header.Controls.Add(userHost, 2, 0);
            header.Controls.Add(keyHost, 3, 0);
            header.Controls.Add(remember, 4, 0);
            header.Controls.Add(login, 5, 0);
            header.Controls.Add(logout, 6, 0);
            header.Controls.Add(theme, 7, 0);

            // ── Footer ──
            var topLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = AiPalette.Border };
            var bottomLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = AiPalette.Border };
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = AiPalette.HeaderBg, Tag = "footer", Padding = new Padding(16, 8, 16, 6) };
            status.Dock = DockStyle.Fill; status.Font = new Font("Segoe UI", 8.6f);
            status.ForeColor = AiPalette.TextSecondary;
            status.Text = "Nhập Tài khoản + Mật khẩu KTV (hoặc để trống Tài khoản và dán Master Key) để đăng nhập.";
            footer.Controls.Add(status);

            // ── Body ──
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14), BackColor = AiPalette.Bg, Tag = "canvas" };
            // `FixedPanel.Panel1` keeps the session rail at its width while resizing goes to the
            // workspace.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, SplitterWidth = 12, FixedPanel = FixedPanel.Panel1,
                BackColor = AiPalette.Bg
            };
            split.Panel1.BackColor = AiPalette.Bg;
            split.Panel2.BackColor = AiPalette.Bg;
            body.Controls.Add(split);
            // Minimum sizes and the splitter position are set once the form has its real size. Any
            // exception from these setters is swallowed, leaving the default split.
            Load += (_, _) =>
            {
                try
                {
                    split.Panel1MinSize = 350;
                    split.Panel2MinSize = 560;
                    // Rail width is the split width minus 620, held between 350 and 420. At 1000
                    // px that gives 380. At 1200 px it gives 580, capped to 420. At 900 px it
                    // gives 280, raised to 350, but 900 − 350 = 550 is below the 560 minimum, so
                    // the distance is not set.
                    var target = Math.Min(420, Math.Max(350, split.Width - 620));
                    if (target >= split.Panel1MinSize && split.Width - target >= split.Panel2MinSize)
                    {
                        split.SplitterDistance = target;
                    }
                }
                catch { }
            };

            // ── Left rail ──
            var rail = split.Panel1;
            var createCard = new SmCard { Dock = DockStyle.Top, Height = 168, Padding = new Padding(14) };
            var cardTitle = new Label { Text = "TẠO MÃ HỖ TRỢ NHANH", Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI", 8.3f, FontStyle.Bold), ForeColor = AiPalette.Primary };
            var createRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 40, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 4, 0, 4), BackColor = Color.Transparent };
            createRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            createRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            createRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106));
            createRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // `TechDisplayName` reads this box for the technician's name in hello, chat and
            // permission frames. A server login replaces it with the account's display name.
            name.Dock = DockStyle.Fill; name.Text = "MinhKhoa"; AiPalette.StyleInput(name); name.Margin = new Padding(0, 2, 8, 2);
            label.Dock = DockStyle.Fill; label.Text = "Hỗ trợ kỹ thuật"; AiPalette.StyleInput(label); label.Margin = new Padding(0, 2, 10, 2);
            // Creating a code needs a token, so this stays disabled until `DoLogin` succeeds.
            create = new AiButton("Tạo mã", AiPalette.Primary, AiPalette.PrimaryDark, null, 7, false) { Size = new Size(98, 32), Anchor = AnchorStyles.Right, Enabled = false };
            createRow.Controls.Add(name, 0, 0); createRow.Controls.Add(label, 1, 0); createRow.Controls.Add(create, 2, 0);
            var keyRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 4, 0, 4), BackColor = Color.Transparent };
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            keyRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Read-only: it only shows the key returned by the last create call, which the copy
            // buttons put on the clipboard.
            sessionKeyBox.Dock = DockStyle.Fill; sessionKeyBox.ReadOnly = true;
            sessionKeyBox.Font = new Font("Consolas", 14.5f, FontStyle.Bold);
            sessionKeyBox.ForeColor = AiPalette.Primary; sessionKeyBox.TextAlign = HorizontalAlignment.Center;
            sessionKeyBox.BackColor = AiPalette.SurfaceAlt; sessionKeyBox.BorderStyle = BorderStyle.FixedSingle;
            sessionKeyBox.Margin = new Padding(0, 1, 8, 1);
            copyKey = AiButton.Secondary("Copy mã", 7); copyKey.Size = new Size(92, 34); copyKey.Anchor = AnchorStyles.Right;
            copyLink = AiButton.Secondary("Copy link", 7); copyLink.Size = new Size(92, 34); copyLink.Anchor = AnchorStyles.Right;
            keyRow.Controls.Add(sessionKeyBox, 0, 0); keyRow.Controls.Add(copyKey, 1, 0); keyRow.Controls.Add(copyLink, 2, 0);
            invitation.Dock = DockStyle.Top; invitation.ReadOnly = true; invitation.BorderStyle = BorderStyle.None;
            invitation.BackColor = AiPalette.Surface; invitation.ForeColor = AiPalette.Muted; invitation.Height = 24;
            createCard.Controls.Add(invitation);
            createCard.Controls.Add(keyRow);
            createCard.Controls.Add(createRow);
            createCard.Controls.Add(cardTitle);

            var queueHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0), BackColor = AiPalette.Bg, Tag = "canvas" };
            var queueTitle = new Label { Text = "HÀNG ĐỢI PHIÊN HỖ TRỢ", Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 8.4f, FontStyle.Bold), ForeColor = AiPalette.TextSecondary };
            var queueCard = new SmCard { Dock = DockStyle.Fill, Padding = new Padding(6) };
            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false;
            // The column order must match the subitem array built in `RefreshSessions`: key,
            // label, state text, machine.
            list.Columns.Add("Mã 6 số", 84); list.Columns.Add("Nội dung", 140); list.Columns.Add("Trạng thái", 118); list.Columns.Add("Máy khách", 110);
            SmListViewStyle.Apply(list);
            queueCard.Controls.Add(list);
            queueHost.Controls.Add(queueCard);
            queueHost.Controls.Add(queueTitle);
            rail.Controls.Add(queueHost);
            rail.Controls.Add(createCard);

            // ── Workspace ──
            var center = split.Panel2;
            var wsTopHost = new Panel { Dock = DockStyle.Top, Height = 130, Padding = new Padding(0, 0, 0, 10), BackColor = AiPalette.Bg, Tag = "canvas" };
            var wsTop = new SmCard { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 8) };
            activeHeader.Dock = DockStyle.Top; activeHeader.Height = 28; activeHeader.UseMnemonic = false;
            activeHeader.Font = new Font("Segoe UI", 10.8f, FontStyle.Bold); activeHeader.ForeColor = AiPalette.Text;
            activeHeader.Text = "Chọn một phiên trong hàng đợi để trò chuyện & điều khiển";
            var flpTools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 82, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 2) };
            reqScreen = new AiButton("Điều khiển", AiPalette.Primary, AiPalette.PrimaryDark, null, 7, false) { Size = new Size(112, 34), Margin = new Padding(0, 0, 8, 6), Enabled = false };
            reqFull = new AiButton("Full Control (UAC)", AiPalette.Indigo, AiPalette.Violet, null, 7, false) { Size = new Size(154, 34), Margin = new Padding(0, 0, 8, 6), Enabled = false };
            openViewer = AiButton.Secondary("Mở Viewer", 7); openViewer.Size = new Size(106, 34); openViewer.Margin = new Padding(0, 0, 8, 6); openViewer.Enabled = false;
            sendFileBtn = new AiButton("Gửi file", AiPalette.Emerald, Color.FromArgb(10, 112, 68), null, 7, false) { Size = new Size(96, 34), Margin = new Padding(0, 0, 8, 6), Enabled = false };
            screenshotBtn = new AiButton("Chụp ảnh", AiPalette.Amber, Color.FromArgb(217, 119, 6), null, 7, false) { Size = new Size(104, 34), Margin = new Padding(0, 0, 8, 6), Enabled = false };
            reqClipboard = AiButton.Secondary("Clipboard", 7); reqClipboard.Size = new Size(100, 34); reqClipboard.Margin = new Padding(0, 0, 8, 6); reqClipboard.Enabled = false;
            finish = new AiButton("Kết thúc phiên", AiPalette.Rose, Color.FromArgb(190, 18, 60), null, 7, false) { Size = new Size(124, 34), Margin = new Padding(0, 0, 0, 6), Enabled = false };
            flpTools.Controls.AddRange(new Control[] { reqScreen, reqFull, openViewer, sendFileBtn, screenshotBtn, reqClipboard, finish });
            wsTop.Controls.Add(flpTools);
            wsTop.Controls.Add(activeHeader);
            wsTopHost.Controls.Add(wsTop);

            // Fits the toolbar card to the wrapped height of its buttons at the current width.
            // With the minimum 46 px button area, the host height is 28 + 46 + 20 (card padding) +
            // 10 (host padding) + 4 = 108.
            Action syncWsTopHeight = () =>
            {
                var innerW = Math.Max(260, center.ClientSize.Width - wsTop.Padding.Horizontal);
                var bestH = flpTools.GetPreferredSize(new Size(innerW, 0)).Height;
                flpTools.Height = Math.Max(46, bestH);
                wsTopHost.Height = activeHeader.Height + flpTools.Height + wsTop.Padding.Vertical + wsTopHost.Padding.Vertical + 4;
            };
            // Runs on every resize and once on `Shown`, because before `Shown` the panel does not
            // yet have its final width and the wrap would be measured wrongly.
            center.Resize += (_, _) => syncWsTopHeight();
            Shown += (_, _) => syncWsTopHeight();

            tabs.Dock = DockStyle.Fill;
            tabs.ItemSize = new Size(154, 36);

            // Tab 1: Chat
            var tabChat = new TabPage("Trò chuyện (Chat)") { BackColor = AiPalette.Bg, Padding = new Padding(8) };

            var inputHost = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 0),
                BackColor = AiPalette.Bg,
                Tag = "canvas"
            };
            inputHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inputHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
            inputHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var inputCard = new SmCard
            {
                Dock = DockStyle.Fill,
                CornerRadius = 8,
                Padding = new Padding(10, 7, 10, 6),
                Margin = new Padding(0, 2, 10, 2)
            };
            chatInput.Dock = DockStyle.Fill;
            chatInput.BorderStyle = BorderStyle.None;
            chatInput.BackColor = AiPalette.Surface;
            chatInput.ForeColor = AiPalette.Text;
            chatInput.Font = new Font("Segoe UI", 9.8f);
            chatInput.Enabled = false;
            inputCard.Controls.Add(chatInput);
            sendChat = new AiButton("Gửi", AiPalette.Primary, AiPalette.PrimaryDark, null, 7, false)
            {
                Size = new Size(88, 34), Anchor = AnchorStyles.Right, Enabled = false
            };

            // The send button sits in the fixed 98 px column to the right of the input card.
            inputHost.Controls.Add(inputCard, 0, 0);
            inputHost.Controls.Add(sendChat, 1, 0);

            var logCard = new SmCard { Dock = DockStyle.Fill, Padding = new Padding(12) };
            chatLog.Dock = DockStyle.Fill;
            chatLog.ReadOnly = true;
            chatLog.BorderStyle = BorderStyle.None;
            chatLog.BackColor = AiPalette.Surface;
            chatLog.ForeColor = AiPalette.Text;
            chatLog.Font = new Font("Segoe UI", 9.6f);
            chatLog.ScrollBars = RichTextBoxScrollBars.Vertical;
            logCard.Controls.Add(chatLog);

            // Fill is added before Bottom so the Bottom strip docks first and the log takes the
            // rest.
            tabChat.Controls.Add(logCard); // Fill
            tabChat.Controls.Add(inputHost); // Bottom

            // Tab 2: System Info
            var tabInfo = new TabPage("Thông tin máy khách") { BackColor = AiPalette.Bg, Padding = new Padding(8) };
            var infoCard = new SmCard { Dock = DockStyle.Fill, Padding = new Padding(6) };
            sysInfoList.Dock = DockStyle.Fill;
            sysInfoList.View = View.Details;
            sysInfoList.FullRowSelect = true;
            sysInfoList.Columns.Add("Thuộc tính", 180);
            sysInfoList.Columns.Add("Giá trị", 400);
            SmListViewStyle.Apply(sysInfoList);
            infoCard.Controls.Add(sysInfoList);
            tabInfo.Controls.Add(infoCard);

            // Tab 3: History
            var tabHist = new TabPage("Lịch sử phiên") { BackColor = AiPalette.Bg, Padding = new Padding(8) };
            var histHeaderHost = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = AiPalette.Bg, Tag = "canvas", Padding = new Padding(0, 0, 0, 6) };
            refreshHistBtn = AiButton.Secondary("Tải lịch sử", 7);
            refreshHistBtn.Size = new Size(116, 34); refreshHistBtn.Dock = DockStyle.Right;
            histHeaderHost.Controls.Add(refreshHistBtn);
            var histCard = new SmCard { Dock = DockStyle.Fill, Padding = new Padding(6) };
            historyList.Dock = DockStyle.Fill;
            historyList.View = View.Details;
            historyList.FullRowSelect = true;
            // The column order must match the array built in `LoadHistory`.
            historyList.Columns.Add("Mã", 76); historyList.Columns.Add("KTV", 110); historyList.Columns.Add("Nội dung", 135);
            historyList.Columns.Add("Máy khách", 110); historyList.Columns.Add("Thời lượng", 76);
            historyList.Columns.Add("Chat/File", 72); historyList.Columns.Add("Lý do", 76);
            SmListViewStyle.Apply(historyList);
            histCard.Controls.Add(historyList);
            tabHist.Controls.Add(histCard);
            tabHist.Controls.Add(histHeaderHost);

            // Tab 4: Account / Change Password
            var tabAccount = new TabPage("Tài khoản") { BackColor = AiPalette.Bg, Padding = new Padding(10), AutoScroll = true };

            var changeCard = new SmCard { Dock = DockStyle.Top, Height = 176, Padding = new Padding(14) };
            var changeTitle = new Label { Text = "ĐỔI MẬT KHẨU TÀI KHOẢN KTV", Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 8.6f, FontStyle.Bold), ForeColor = AiPalette.Primary };
            var changeLabels = new TableLayoutPanel { Dock = DockStyle.Top, Height = 62, ColumnCount = 3, RowCount = 2, Padding = new Padding(0, 4, 0, 4), BackColor = Color.Transparent };
            changeLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            changeLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            changeLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            changeLabels.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            changeLabels.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            changeLabels.Controls.Add(new Label { Text = "Mật khẩu hiện tại", ForeColor = AiPalette.Muted, Font = new Font("Segoe UI", 8.2f), Dock = DockStyle.Fill }, 0, 0);
            changeLabels.Controls.Add(new Label { Text = "Mật khẩu mới (≥ 8 ký tự)", ForeColor = AiPalette.Muted, Font = new Font("Segoe UI", 8.2f), Dock = DockStyle.Fill }, 1, 0);
            changeLabels.Controls.Add(new Label { Text = "Nhập lại mật khẩu mới", ForeColor = AiPalette.Muted, Font = new Font("Segoe UI", 8.2f), Dock = DockStyle.Fill }, 2, 0);
            oldPassBox.Dock = DockStyle.Fill; AiPalette.StyleInput(oldPassBox); oldPassBox.UseSystemPasswordChar = true; oldPassBox.Margin = new Padding(0, 0, 10, 0);
            newPassBox.Dock = DockStyle.Fill; AiPalette.StyleInput(newPassBox); newPassBox.UseSystemPasswordChar = true; newPassBox.Margin = new Padding(0, 0, 10, 0);
            confirmPassBox.Dock = DockStyle.Fill; AiPalette.StyleInput(confirmPassBox); confirmPassBox.UseSystemPasswordChar = true;
            changeLabels.Controls.Add(oldPassBox, 0, 1);
            changeLabels.Controls.Add(newPassBox, 1, 1);
            changeLabels.Controls.Add(confirmPassBox, 2, 1);

            var changeBtnFlp = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 0) };
            // Enabled only after login, because changing the password sends the current token.
            changePassBtn = new AiButton("Đổi mật khẩu", AiPalette.Primary, AiPalette.PrimaryDark, null, 7, false) { Size = new Size(146, 34), Enabled = false };
            changeBtnFlp.Controls.Add(changePassBtn);
            changeCard.Controls.Add(changeBtnFlp);
            changeCard.Controls.Add(changeLabels);
            changeCard.Controls.Add(changeTitle);

            var forgotSpacer = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = AiPalette.Bg, Tag = "canvas" };
            var forgotCard = new SmCard { Dock = DockStyle.Top, Height = 228, Padding = new Padding(14) };
            var forgotTitle = new Label { Text = "QUÊN MẬT KHẨU (GỬI MÃ XÁC NHẬN VỀ EMAIL)", Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 8.6f, FontStyle.Bold), ForeColor = AiPalette.Amber };
            var forgotLabels = new TableLayoutPanel { Dock = DockStyle.Top, Height = 116, ColumnCount = 2, RowCount = 4, Padding = new Padding(0, 4, 0, 4), BackColor = Color.Transparent };
            forgotLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            forgotLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            forgotLabels.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            forgotLabels.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            forgotLabels.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            forgotLabels.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            forgotLabels.Controls.Add(new Label { Text = "Tài khoản KTV hoặc Email đã đăng ký", ForeColor = AiPalette.Muted, Font = new Font("Segoe UI", 8.2f), Dock = DockStyle.Fill }, 0, 0);
            forgotLabels.Controls.Add(new Label { Text = "Mã xác nhận 6 số (gửi qua Email)", ForeColor = AiPalette.Muted, Font = new Font("Segoe UI", 8.2f), Dock = DockStyle.Fill }, 1, 0);
            forgotAccountBox.Dock = DockStyle.Fill; AiPalette.StyleInput(forgotAccountBox); forgotAccountBox.Margin = new Padding(0, 0, 12, 6);
            resetCodeBox.Dock = DockStyle.Fill; AiPalette.StyleInput(resetCodeBox); resetCodeBox.Margin = new Padding(0, 0, 0, 6);
            forgotLabels.Controls.Add(forgotAccountBox, 0, 1);
            forgotLabels.Controls.Add(resetCodeBox, 1, 1);
            forgotLabels.Controls.Add(new Label { Text = "Mật khẩu mới (tối thiểu 8 ký tự)", ForeColor = AiPalette.Muted, Font = new Font("Segoe UI", 8.2f), Dock = DockStyle.Fill }, 0, 2);
            resetPassBox.Dock = DockStyle.Fill; AiPalette.StyleInput(resetPassBox); resetPassBox.UseSystemPasswordChar = true; resetPassBox.Margin = new Padding(0, 0, 12, 4);
            forgotLabels.Controls.Add(resetPassBox, 0, 3);

            var forgotBtnFlp = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 0) };
            sendOtpBtn = new AiButton("Gửi mã về Email", AiPalette.Amber, Color.FromArgb(217, 119, 6), null, 7, false) { Size = new Size(156, 34), Margin = new Padding(0, 0, 12, 0) };
            resetPassBtn = new AiButton("Đặt lại mật khẩu", AiPalette.Emerald, Color.FromArgb(10, 112, 68), null, 7, false) { Size = new Size(156, 34) };
            forgotBtnFlp.Controls.Add(sendOtpBtn);
            forgotBtnFlp.Controls.Add(resetPassBtn);

            accountHint.Dock = DockStyle.Top; accountHint.Height = 22;
            accountHint.Font = new Font("Segoe UI", 8.2f); accountHint.ForeColor = AiPalette.Muted;
            accountHint.Text = "Quản trị viên cấp tài khoản & Email trên VPS Server Manager; KTV tự đổi hoặc lấy lại mật khẩu tại đây.";
            forgotCard.Controls.Add(accountHint);
            forgotCard.Controls.Add(forgotBtnFlp);
            forgotCard.Controls.Add(forgotLabels);
            forgotCard.Controls.Add(forgotTitle);

            // Added in reverse of the visual order: the card added last docks first at the top.
            // The result is the change card on top, then the spacer, then the forgot-password
            // card.
            tabAccount.Controls.Add(forgotCard);
            tabAccount.Controls.Add(forgotSpacer);
            tabAccount.Controls.Add(changeCard);

            tabs.TabPages.Add(tabChat);
            tabs.TabPages.Add(tabInfo);
            tabs.TabPages.Add(tabHist);
            tabs.TabPages.Add(tabAccount);
            center.Controls.Add(tabs);
            center.Controls.Add(wsTopHost);

            // The header is added last so it docks first at the very top, with `topLine` under it.
            // The footer docks to the bottom with `bottomLine` above it, and the body, added
            // first, fills what remains.
            Controls.Add(body);
            Controls.Add(bottomLine);
            Controls.Add(footer);
            Controls.Add(topLine);
            Controls.Add(header);

            // ── Events ──
            onThemeChanged = () =>
            {
                // The handler hangs off a palette-wide event, so it checks disposal before
                // touching any control.
                if (IsDisposed) return;
                // After the recursive sweep, the boxes and titles below are reset by hand to their
                // specific palette colors.
                AiPalette.ApplyThemeRecursive(this);
                // Re-sync custom surfaces that aren't swept by shade mapping
                loginUser.BackColor = AiPalette.Surface;
                key.BackColor = AiPalette.Surface;
                chatInput.BackColor = AiPalette.Surface;
                sessionKeyBox.BackColor = AiPalette.SurfaceAlt;
                sessionKeyBox.ForeColor = AiPalette.Primary;
                cardTitle.ForeColor = AiPalette.Primary;
                changeTitle.ForeColor = AiPalette.Primary;
            };
            AiPalette.ThemeChanged += onThemeChanged;
            // Both fields are trimmed here, so a password with leading or trailing spaces is sent
            // without them.
            login.Click += async (_, _) => await DoLogin(loginUser.Text.Trim(), key.Text.Trim(), remember.Checked);
            // Enter in the account box moves focus to the password box instead of logging in.
            loginUser.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; key.Focus(); } };
            key.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await DoLogin(loginUser.Text.Trim(), key.Text.Trim(), remember.Checked); } };
            // Local teardown happens first and does not depend on the server: timer, viewer,
            // control channel, token, buttons, lists and the saved token file. The old token is
            // kept only to tell the server; a failed logout call is ignored.
            logout.Click += async (_, _) =>
            {
                string? oldToken = token;
                timer.Stop(); CloseViewer(); DetachControl();
                token = null; create.Enabled = false; logout.Enabled = false;
                changePassBtn.Enabled = false;
                loginBadge.Text = origin.Host + " · Chưa đăng nhập";
                loginBadge.ForeColor = AiPalette.Muted;
                suppressSelection = true;
                // Clearing the list raises selection events, which must not start or stop channels
                // here.
                try { list.Items.Clear(); } finally { suppressSelection = false; }
                chatLog.Clear(); sysInfoList.Items.Clear(); historyList.Items.Clear();
                // With null, every session action is disabled and the header is left alone, so the
                // next line sets it.
                UpdateButtons(null);
                activeHeader.Text = "Đã đăng xuất.";
                DeleteSavedKey();
                if (!string.IsNullOrEmpty(oldToken))
                {
                    try { await Wire.Api<object>(origin, "api/auth/logout", oldToken, new { }, CancellationToken.None); } catch { }
                }
                status.Text = "Đã đăng xuất, đã đóng Viewer và xóa phiên đăng nhập đã lưu.";
            };
            // The update check runs without being awaited. A saved token is replayed with an empty
            // account name and `save` false, because it is already on disk.
            Shown += async (_, _) =>
            {
                _ = CheckForUpdate();
                var savedKey = LoadSavedKey();
                if (!string.IsNullOrEmpty(savedKey))
                {
                    await DoLogin("", savedKey, false);
                }
            };
            // Sends the label and technician name. The returned key and invitation link fill the
            // two read-only boxes, and the list is refreshed so the new session shows up. A
            // failure only shows its message.
            create.Click += async (_, _) =>
            {
                try
                {
                    var created = await Wire.Api<CreatedSession>(origin, "api/sessions", token, new { label = label.Text, technician = TechDisplayName() }, lifetime.Token);
                    sessionKeyBox.Text = created.SessionKey;
                    invitation.Text = created.Link;
                    await RefreshSessions();
                    status.Text = "Đã tạo mã " + created.SessionKey + " (hiệu lực 15 phút).";
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            // Only copies when a key has been created. An empty box would make `Clipboard.SetText`
            // throw.
            copyKey.Click += (_, _) => { if (sessionKeyBox.Text.Length > 0) { Clipboard.SetText(sessionKeyBox.Text); status.Text = "Đã copy mã " + sessionKeyBox.Text; } };
            copyLink.Click += (_, _) => { if (invitation.Text.Length > 0) { Clipboard.SetText(invitation.Text); status.Text = "Đã copy link mời."; } };
            list.SelectedIndexChanged += (_, _) => OnSessionSelected();
            // The flag is set before sending so that the later `screen_state` message from the
            // customer opens the viewer without another click.
            reqScreen.Click += async (_, _) => { autoOpenViewer = true; await RequestPermission("screen_control", "Đã gửi yêu cầu xem & điều khiển màn hình tới khách."); };
            reqFull.Click += async (_, _) => { autoOpenViewer = true; await RequestPermission("full_control", "Đã gửi yêu cầu Full Control (Admin/UAC/Switch User) tới khách."); };
            // Clipboard and screenshot requests use the same permission frame but leave
            // `autoOpenViewer` unset, so they never open a viewer.
            reqClipboard.Click += async (_, _) => await RequestPermission("clipboard", "Đã gửi yêu cầu bật đồng bộ Clipboard tới khách.");
            sendFileBtn.Click += async (_, _) => await SendFileToCustomer();
            screenshotBtn.Click += async (_, _) => await RequestPermission("screenshot", "Đã yêu cầu chụp ảnh màn hình khách...");
            refreshHistBtn.Click += async (_, _) => await LoadHistory();
            changePassBtn.Click += async (_, _) => await ChangePassword();
            sendOtpBtn.Click += async (_, _) => await SendForgotOtp();
            resetPassBtn.Click += async (_, _) => await ResetPassword();
            openViewer.Click += async (_, _) => await OpenViewer();
            // Ends the session on the server first. The viewer and the control channel are torn
            // down only if they belong to the ended session. If the call fails, local state is
            // left unchanged and only the message is shown.
            finish.Click += async (_, _) =>
            {
                var selected = Selected();
                if (selected == null) { return; }
                try
                {
                    await Wire.Api<object>(origin, "api/sessions/" + selected.Id + "/end", token, new { }, lifetime.Token);
                    if (viewerSessionId == selected.Id) { CloseViewer(); }
                    if (activeSessionId == selected.Id) { DetachControl(); }
                    await RefreshSessions();
                    status.Text = "Đã kết thúc phiên.";
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            sendChat.Click += async (_, _) => await SendChatMessage();
            chatInput.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendChatMessage(); } };
            // The 4000 ms interval is also the divisor `UpdateTelemetryStatus` uses to turn bytes
            // per tick into KB/s.
            timer.Interval = 4000;
            timer.Tick += async (_, _) =>
            {
                // The refresh runs before the probe, so a channel detached because its session
                // ended is not pinged.
                try { await RefreshSessions(); await ProbeTelemetry(); }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            // Teardown order: stop the palette event and the timer, close the viewer, detach the
            // channel, then cancel `lifetime` to stop any remaining API calls.
            FormClosing += (_, _) => { AiPalette.ThemeChanged -= onThemeChanged; timer.Stop(); CloseViewer(); DetachControl(); lifetime.Cancel(); };
        }

        /// <summary>
        /// Falls back to a fixed name when the box is blank, so frames never carry an empty sender.
        /// </summary>
        private string TechDisplayName() => string.IsNullOrWhiteSpace(name.Text) ? "Kỹ thuật viên" : name.Text.Trim();

        /// <summary>
        /// Each item's `Tag` holds the `SessionInfo` set by `RefreshSessions`; null when nothing is
        /// selected.
        /// </summary>
        private SessionInfo? Selected() => list.SelectedItems.Count == 0 ? null : (SessionInfo?)list.SelectedItems[0].Tag;

        /// <summary>
        /// A per-user file under local application data. Only the token is stored here, never the
        /// password.
        /// </summary>
        private static string AuthFile() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObteRen.Remote", "rep-auth.dat");

        /// <summary>
        /// Encrypts with DPAPI in `CurrentUser` scope, so only the same Windows account can decrypt
        /// it; no extra entropy is used. Any I/O or crypto error is swallowed, and login then just
        /// proceeds without a saved token.
        /// </summary>
        private static void SaveKey(string token)
        {
            try
            {
                string file = AuthFile();
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var raw = Encoding.UTF8.GetBytes(token);
                var secret = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(file, secret);
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string when the file is missing, unreadable or cannot be decrypted by
        /// this user. The `Shown` handler treats empty as nothing saved.
        /// </summary>
        private static string LoadSavedKey()
        {
            try
            {
                string file = AuthFile();
                if (!File.Exists(file)) { return ""; }
                var secret = File.ReadAllBytes(file);
                var raw = ProtectedData.Unprotect(secret, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Removes the saved token on logout. Errors are ignored, so a locked file is simply left
        /// in place.
        /// </summary>
        private static void DeleteSavedKey()
        {
            try
            {
                string file = AuthFile();
                if (File.Exists(file)) { File.Delete(file); }
            }
            catch { }
        }

        /// <summary>
        /// Picks one of three paths. A non-blank account means account plus password. A blank
        /// account with an `user:pass` secret has it split and sent as a login. Otherwise the
        /// secret itself becomes the bearer token. Then the list and history are loaded, and timers
        /// and buttons are enabled only after the session refresh succeeds.
        /// </summary>
        private async Task DoLogin(string usernameInput, string secretInput, bool save)
        {
            if (string.IsNullOrWhiteSpace(secretInput))
            {
                status.Text = "Hãy nhập Mật khẩu hoặc Master Key.";
                key.Focus();
                return;
            }
            // The password box is cleared before any network call, so the secret does not stay on
            // screen even when login fails.
            key.Clear();
            try
            {
                // Default label for the direct-token path. The two login paths overwrite it from
                // the server's role.
                string roleLabel = "Master Admin";
                if (!string.IsNullOrWhiteSpace(usernameInput))
                {
                    var result = await Wire.Api<AuthResult>(origin, "api/auth/login", null, new { username = usernameInput.Trim(), password = secretInput }, lifetime.Token);
                    token = result.Token;
                    if (!string.IsNullOrEmpty(result.DisplayName)) { name.Text = result.DisplayName; }
                    // Only the role string "admin" gets the administrator label. Any other role,
                    // including null, is shown as a technician.
                    roleLabel = result.Role == "admin" ? "Quản trị" : "KTV";
                }
                else
                {
                    var idx = secretInput.IndexOf(':');
                    // Split at the first colon, which must not be at position 0. For
                    // `alice:pa:ss`, the account is "alice" and the password is "pa:ss". A secret
                    // of exactly 43 characters is never split and is always used as a token.
                    if (idx > 0 && secretInput.Length != 43)
                    {
                        var u = secretInput.Substring(0, idx).Trim();
                        var p = secretInput.Substring(idx + 1);
                        var result = await Wire.Api<AuthResult>(origin, "api/auth/login", null, new { username = u, password = p }, lifetime.Token);
                        token = result.Token;
                        if (!string.IsNullOrEmpty(result.DisplayName)) { name.Text = result.DisplayName; }
                        roleLabel = result.Role == "admin" ? "Quản trị" : "KTV";
                    }
                    else
                    {
                        // No request is made here. The token is first used by `RefreshSessions`
                        // below, and an exception there reaches the catch, which clears it.
                        token = secretInput;
                    }
                }

                // `token` must already be set: both calls return immediately when it is empty.
                // `LoadHistory` swallows its own errors, so only a failed session refresh fails
                // the login.
                await RefreshSessions();
                await LoadHistory();
                // Saved only after the refresh succeeded, and what is saved is the token, never
                // the typed password.
                if (save) { SaveKey(token); }
                create.Enabled = true; logout.Enabled = true;
                changePassBtn.Enabled = true;
                // The timer starts only now, so polling never runs without a token.
                timer.Start();
                loginBadge.Text = "Đang đăng nhập: " + TechDisplayName() + " (" + roleLabel + ")";
                loginBadge.ForeColor = AiPalette.Emerald;
                status.Text = "Đã đăng nhập AI Rep Console (" + TechDisplayName() + " · " + roleLabel + ") · " + origin.Host;
            }
            catch (Exception ex)
            {
                // On failure the token is dropped and the badge turns to the failure color; the
                // exception message goes to the status bar.
                token = null; loginBadge.Text = origin.Host + " · Đăng nhập thất bại";
                loginBadge.ForeColor = AiPalette.Rose;
                status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Requires a login. New-password length (at least 8) and the confirmation match are
        /// checked locally; the old password is checked only by the server. The button stays
        /// disabled while the request runs.
        /// </summary>
        private async Task ChangePassword()
        {
            if (string.IsNullOrEmpty(token))
            {
                status.Text = "Hãy đăng nhập bằng tài khoản KTV trước khi đổi mật khẩu.";
                return;
            }
            string oldPass = oldPassBox.Text;
            string newPass = newPassBox.Text;
            string confirm = confirmPassBox.Text;
            if (newPass.Length < 8)
            {
                status.Text = "Mật khẩu mới phải có ít nhất 8 ký tự.";
                newPassBox.Focus();
                return;
            }
            if (newPass != confirm)
            {
                status.Text = "Xác nhận mật khẩu mới không khớp.";
                confirmPassBox.Focus();
                return;
            }
            changePassBtn.Enabled = false;
            try
            {
                await Wire.Api<object>(origin, "api/auth/change-password", token, new
                {
                    oldPassword = oldPass,
                    newPassword = newPass
                }, lifetime.Token);
                oldPassBox.Clear(); newPassBox.Clear(); confirmPassBox.Clear();
                status.Text = "Đã đổi mật khẩu thành công!";
                MessageBox.Show(this, "Đã đổi mật khẩu thành công!", "Tài khoản KTV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                status.Text = "Lỗi đổi mật khẩu: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Đổi mật khẩu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Re-enabled only if the form is alive and still logged in. A logout during the
                // await leaves it disabled.
                if (!IsDisposed && !string.IsNullOrEmpty(token))
                {
                    changePassBtn.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Needs no token: the request is sent without authorization. When the server reply has a
        /// "message" key, that text is shown; otherwise a built-in confirmation is used.
        /// </summary>
        private async Task SendForgotOtp()
        {
            var account = forgotAccountBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(account))
            {
                status.Text = "Hãy nhập tài khoản KTV hoặc Email đã đăng ký.";
                forgotAccountBox.Focus();
                return;
            }
            sendOtpBtn.Enabled = false;
            try
            {
                var result = await Wire.Api<Dictionary<string, object>>(origin, "api/auth/forgot-password", null, new { account }, lifetime.Token);
                // `Convert.ToString` turns whatever JSON value was deserialized under "message"
                // into text.
                var message = result is not null && result.ContainsKey("message") ? Convert.ToString(result["message"]) : "Đã gửi mã xác nhận về Email.";
                accountHint.ForeColor = AiPalette.Emerald;
                accountHint.Text = message;
                status.Text = message;
                MessageBox.Show(this, message, "Quên mật khẩu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                accountHint.ForeColor = AiPalette.Amber;
                accountHint.Text = ex.Message;
                status.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "Quên mật khẩu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Always re-enabled after the request, success or failure, so the technician can
                // ask for another code.
                if (!IsDisposed) { sendOtpBtn.Enabled = true; }
            }
        }

        /// <summary>
        /// Validates in order (account, 6-character code, password of at least 8) and stops at the
        /// first failure, focusing that box. The length check uses `Wire.NormalizeKey` on the code,
        /// but the request sends the trimmed code as typed.
        /// </summary>
        private async Task ResetPassword()
        {
            var account = forgotAccountBox.Text.Trim();
            var code = resetCodeBox.Text.Trim();
            var newPassword = resetPassBox.Text;
            if (string.IsNullOrWhiteSpace(account))
            {
                status.Text = "Hãy nhập tài khoản hoặc Email.";
                forgotAccountBox.Focus();
                return;
            }
            if (Wire.NormalizeKey(code).Length != 6)
            {
                status.Text = "Hãy nhập đúng mã xác nhận 6 số từ Email.";
                resetCodeBox.Focus();
                return;
            }
            if (newPassword.Length < 8)
            {
                status.Text = "Mật khẩu mới phải có ít nhất 8 ký tự.";
                resetPassBox.Focus();
                return;
            }
            resetPassBtn.Enabled = false;
            try
            {
                var result = await Wire.Api<Dictionary<string, object>>(origin, "api/auth/reset-password", null, new { account, code, newPassword }, lifetime.Token);
                var message = result is not null && result.ContainsKey("message") ? Convert.ToString(result["message"]) : "Đã đặt lại mật khẩu thành công.";
                // On success the code and new password are cleared, but the account stays filled
                // in for another attempt.
                resetCodeBox.Clear(); resetPassBox.Clear();
                accountHint.ForeColor = AiPalette.Emerald;
                accountHint.Text = message;
                status.Text = message;
                MessageBox.Show(this, message, "Đặt lại mật khẩu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                accountHint.ForeColor = AiPalette.Rose;
                accountHint.Text = ex.Message;
                status.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "Đặt lại mật khẩu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (!IsDisposed) { resetPassBtn.Enabled = true; }
            }
        }

        /// <summary>
        /// Started from `Shown` without being awaited and needs no token, so it can show its notice
        /// before or after the saved-token login.
        /// </summary>
        private async Task CheckForUpdate()
        {
            try
            {
                var health = await Wire.Api<HealthInfo>(origin, "api/health", null, null, lifetime.Token);
                // Compared as a version number against the built-in AppVersion; a version that does
                // not parse, such as one with a prerelease suffix, is not announced. Any failure is
                // ignored, since this only sets a notice.
                if (health is not null && Version.TryParse(health.version, out var version) && version > new Version(Wire.AppVersion))
                {
                    status.Text = "Đã có bản cập nhật Remote Plus " + health.version + " trên máy chủ (hiện tại " + Wire.AppVersion + ").";
                }
            }
            catch { }
        }

        /// <summary>
        /// Requires a token. The whole table is rebuilt from the server list, and any failure is
        /// swallowed, leaving the previous rows.
        /// </summary>
        private async Task LoadHistory()
        {
            if (string.IsNullOrEmpty(token)) { return; }
            try
            {
                var history = await Wire.Api<SessionHistoryItem[]>(origin, "api/history", token, null, lifetime.Token);
                // The form may have closed during the await, so no control is touched after
                // disposal.
                if (IsDisposed) { return; }
                historyList.BeginUpdate();
                historyList.Items.Clear();
                int row = 0;
                foreach (var h in history)
                {
                    // Negative durations are clamped to zero. For example, 3725 s becomes `62m 5s`
                    // (`TotalMinutes` truncated to 62, `Seconds` 5), and −10 s becomes `0m 0s`.
                    var ts = TimeSpan.FromSeconds(Math.Max(0, h.DurationSec));
                    var item = new ListViewItem(new string[]
                    {
                        h.SessionKey ?? "",
                        string.IsNullOrEmpty(h.Technician) ? "—" : h.Technician!,
                        h.Label ?? "",
                        string.IsNullOrEmpty(h.MachineName) ? "—" : h.MachineName!,
                        $"{(int)ts.TotalMinutes}m {ts.Seconds}s",
                        $"{h.ChatCount}/{h.FileCount}",
                        h.Reason ?? ""
                    });
                    // Odd rows (1, 3, …) get the alternate surface color, giving striped rows.
                    if (row++ % 2 == 1) item.BackColor = AiPalette.SurfaceAlt;
                    historyList.Items.Add(item);
                }
                historyList.EndUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Writes one line in three styled runs: a gray timestamp, the sender and the text. Each
        /// style is set on the empty selection at the end of the box before appending. Italic marks
        /// system notices.
        /// </summary>
        private void AppendChat(string sender, string text, Color senderColor, bool italic = false)
        {
            if (IsDisposed) { return; }
            // Callers include the background control loop, so calls from other threads are posted
            // to the UI thread and return at once.
            if (InvokeRequired) { BeginInvoke(new Action(() => AppendChat(sender, text, senderColor, italic))); return; }
            chatLog.SelectionStart = chatLog.TextLength;
            chatLog.SelectionLength = 0;
            chatLog.SelectionColor = Color.FromArgb(100, 116, 139);
            chatLog.SelectionFont = new Font("Segoe UI", 8.3f);
            chatLog.AppendText("[" + DateTime.Now.ToString("HH:mm") + "] ");
            chatLog.SelectionColor = senderColor;
            chatLog.SelectionFont = new Font("Segoe UI", 9.5f, italic ? FontStyle.Italic : FontStyle.Bold);
            chatLog.AppendText(sender + ": ");
            chatLog.SelectionColor = italic ? AiPalette.Muted : AiPalette.Text;
            chatLog.SelectionFont = new Font("Segoe UI", 9.5f, italic ? FontStyle.Italic : FontStyle.Regular);
            chatLog.AppendText(text + Environment.NewLine);
            chatLog.ScrollToCaret();
        }

        /// <summary>
        /// Replaces the info table with the received pairs. Known keys get display names and
        /// unknown keys are shown as sent. A null dictionary leaves the table unchanged.
        /// </summary>
        private void UpdateSysInfo(Dictionary<string, string>? data)
        {
            if (IsDisposed || data == null) { return; }
            // `HandleControlMessage` calls this from the control loop's thread, so the update is
            // posted to the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(() => UpdateSysInfo(data))); return; }
            var labels = new Dictionary<string, string>
            {
                ["machine"] = "Tên máy",
                ["user"] = "Người dùng",
                ["os"] = "Hệ điều hành",
                ["cpu"] = "Bộ xử lý (CPU)",
                ["ram"] = "Bộ nhớ (RAM)",
                ["ip"] = "IP nội bộ",
                ["uptime"] = "Thời gian chạy máy"
            };
            sysInfoList.BeginUpdate();
            sysInfoList.Items.Clear();
            int row = 0;
            foreach (var kv in data)
            {
                string display = labels.TryGetValue(kv.Key, out var l) ? l : kv.Key;
                var item = new ListViewItem(new string[] { display, kv.Value });
                if (row++ % 2 == 1) item.BackColor = AiPalette.SurfaceAlt;
                sysInfoList.Items.Add(item);
            }
            sysInfoList.EndUpdate();
        }

        /// <summary>
        /// Rebuilds the queue from the server and restores the earlier selection by id. If the
        /// active session is missing or ended, it closes its viewer and detaches its channel.
        /// Finally it updates the buttons for the restored selection, which is null when there is
        /// none.
        /// </summary>
        private async Task RefreshSessions()
        {
            if (refreshing || string.IsNullOrEmpty(token)) { return; }
            refreshing = true;
            try
            {
                // The active channel's session is preferred over the list selection, so the row
                // the technician works in stays selected across refreshes.
                var previousId = activeSessionId ?? Selected()?.Id;
                var sessions = await Wire.Api<SessionInfo[]>(origin, "api/sessions", token, null, lifetime.Token);
                if (IsDisposed) { return; }
                // Selecting rows during the rebuild must not trigger `OnSessionSelected`, which
                // would restart the channel.
                suppressSelection = true;
                SessionInfo selected = null;
                try
                {
                    list.BeginUpdate();
                    list.Items.Clear();
                    int row = 0;
                    foreach (var session in sessions)
                    {
                        var item = new ListViewItem(new string[] { session.SessionKey ?? "", session.Label, StateText(session), string.IsNullOrEmpty(session.MachineName) ? "—" : session.MachineName });
                        if (row++ % 2 == 1) item.BackColor = AiPalette.SurfaceAlt;
                        // Color precedence: ended is muted, screen active or connected is cyan,
                        // control ready or chat is green; anything else keeps the default color.
                        if (session.State == "ended") { item.ForeColor = AiPalette.Muted; }
                        else if (session.ScreenActive || session.State == "connected") { item.ForeColor = AiPalette.CyanGlow; }
                        else if (session.ControlReady || session.State == "chat") { item.ForeColor = AiPalette.Emerald; }
                        item.Tag = session;
                        list.Items.Add(item);
                        // Selected while suppressed, so restoring the row raises no selection
                        // handling.
                        if (previousId != null && previousId == session.Id) { item.Selected = true; selected = session; }
                    }
                    list.EndUpdate();
                }
                finally { suppressSelection = false; }
                // The channel is dropped only when the active session's row did not come back or
                // came back ended.
                if (activeSessionId != null)
                {
                    if (selected == null || selected.State == "ended")
                    {
                        if (viewerSessionId == activeSessionId) { CloseViewer(); }
                        DetachControl();
                    }
                }
                UpdateButtons(selected);
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// The checks are ordered and the first match wins. A session in state "connected" that is
        /// also `CustomerReady` reads as being controlled, not as viewer-ready, and "invited" wins
        /// over every flag.
        /// </summary>
        private static string StateText(SessionInfo session)
        {
            if (session.State == "invited") { return "Chờ khách"; }
            if (session.State == "ended") { return "Đã kết thúc"; }
            if (session.ScreenActive || session.State == "connected") { return "Đang điều khiển"; }
            if (session.CustomerReady) { return "Sẵn sàng Viewer"; }
            if (session.ControlReady || session.State == "chat") { return "Đang chat"; }
            return "Đang mở app";
        }

        /// <summary>
        /// A null or ended session disables everything. Chat, file, screenshot and permission
        /// actions need `ControlReady`. The viewer button also needs `CustomerReady` and no open
        /// tunnel. The header changes only for a non-null session.
        /// </summary>
        private void UpdateButtons(SessionInfo? s)
        {
            bool inSession = s is not null && s.State != "ended";
            finish.Enabled = inSession;
            reqScreen.Enabled = inSession && s!.ControlReady;
            reqFull.Enabled = inSession && s!.ControlReady;
            sendFileBtn.Enabled = inSession && s!.ControlReady;
            screenshotBtn.Enabled = inSession && s!.ControlReady;
            reqClipboard.Enabled = inSession && s!.ControlReady;
            openViewer.Enabled = inSession && s!.CustomerReady && tunnel is null;
            chatInput.Enabled = inSession && s!.ControlReady;
            sendChat.Enabled = inSession && s!.ControlReady;
            if (s is not null)
            {
                activeHeader.Text = s.Label + "  ·  Mã " + s.SessionKey + (string.IsNullOrEmpty(s.MachineName) ? "" : "  ·  " + s.MachineName) + " (" + StateText(s) + ")";
            }
        }

        /// <summary>
        /// Ignores programmatic selection. Deselecting, or picking an ended or unconsented session,
        /// detaches any channel. Reselecting the active session does nothing. A new session
        /// detaches the old channel, clears chat and info, and starts a fresh loop.
        /// </summary>
        private void OnSessionSelected()
        {
            if (suppressSelection) { return; }
            var selected = Selected();
            UpdateButtons(selected);
            if (selected == null || selected.State == "ended" || !selected.Consent)
            {
                if (activeSessionId != null) { DetachControl(); }
                return;
            }
            if (activeSessionId == selected.Id) { return; }
            DetachControl();
            // Set before the loop starts, because the loop compares it after connecting and gives
            // up if the selection has moved on.
            activeSessionId = selected.Id;
            chatLog.Clear();
            sysInfoList.Items.Clear();
            // Linked to `lifetime`, so either `DetachControl` or closing the form stops this loop.
            controlCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var ct = controlCancel.Token;
            // Captured in a local so the loop keeps its own id while `activeSessionId` changes
            // under it.
            string sessionId = selected.Id;
            _ = Task.Run(async () => await ControlLoop(sessionId, ct));
        }

        /// <summary>
        /// Fields are swapped to null before cancelling and disposing, so the `finally` in
        /// `OpenViewer` sees they no longer hold its attempt. Teardown errors are ignored.
        /// </summary>
        private void CloseViewer()
        {
            autoOpenViewer = false;
            viewerSessionId = null;
            var source = viewerCancel;
            viewerCancel = null;
            if (source is not null) { try { source.Cancel(); source.Dispose(); } catch { } }
            var oldTunnel = tunnel;
            tunnel = null;
            if (oldTunnel is not null) { try { oldTunnel.Dispose(); } catch { } }
        }

        /// <summary>
        /// Cancelling the token and aborting the socket together make a pending receive fail, so
        /// `ControlLoop` leaves its read and exits instead of reconnecting. The cleared RTT stops
        /// the status line from showing a stale ping.
        /// </summary>
        private void DetachControl()
        {
            activeSessionId = null;
            autoOpenViewer = false;
            lastRttMs = -1;
            var source = controlCancel;
            controlCancel = null;
            if (source is not null) { try { source.Cancel(); source.Dispose(); } catch { } }
            var socket = controlWs;
            controlWs = null;
            if (socket is not null) { try { socket.Abort(); } catch { } }
        }

        /// <summary>
        /// Keeps one control socket open for `sessionId` until `ct` is cancelled. When the server
        /// closes the socket cleanly, it reconnects at once. After an error it waits 2 s, 4 s, then
        /// 8 s for each later failure: attempt 0→2000, 1→4000, 2 and above→8000. A successful
        /// connect resets the count.
        /// </summary>
        private async Task ControlLoop(string sessionId, CancellationToken ct)
        {
            int[] delays = new[] { 2000, 4000, 8000 };
            int attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using (var ws = new ClientWebSocket())
                    {
                        // The token is read on each attempt, so a reconnect uses whatever token is
                        // current at that moment.
                        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
                        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            // The connect gets its own 15-second limit on top of `ct`; the limit
                            // does not apply to reading.
                            timeout.CancelAfter(15000);
                            await ws.ConnectAsync(Wire.WebSocketUri(origin, "api/sessions/" + sessionId + "/control/technician"), timeout.Token);
                        }
                        // The selection may have changed while connecting. Breaking here disposes
                        // the new socket through the `using`.
                        if (ct.IsCancellationRequested || activeSessionId != sessionId) { break; }
                        controlWs = ws;
                        attempt = 0;
                        // A failed hello is ignored; the read loop below then notices the broken
                        // socket.
                        try { await Wire.SendJson(ws, new ControlMessage { Type = "tech_hello", Sender = TechDisplayName() }, controlSendLock, ct); } catch { }
                        if (!IsDisposed)
                        {
                            BeginInvoke(new Action(() => status.Text = "Kênh chat & điều khiển đã kết nối (" + TechDisplayName() + ")."));
                        }
                        while (!ct.IsCancellationRequested)
                        {
                            var raw = await Wire.ReceiveJson(ws, ct);
                            // Null from `ReceiveJson` ends the read. The outer loop then
                            // reconnects straight away, since no exception sets off the backoff.
                            if (raw == null) { break; }
                            HandleControlMessage(sessionId, raw);
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // The shared socket field is cleared only while this session is still the
                    // active one.
                    if (controlWs != null && activeSessionId == sessionId) { controlWs = null; }
                    if (ct.IsCancellationRequested) { break; }
                    try { await Task.Delay(delays[Math.Min(attempt++, delays.Length - 1)], ct); }
                    catch { break; }
                }
                finally
                {
                    // Runs on every exit from an attempt, so the send methods never pick up a
                    // disposed socket for this session.
                    if (activeSessionId == sessionId) { controlWs = null; }
                }
            }
        }

        /// <summary>
        /// Runs on the control loop's thread. Messages for a session that is no longer active,
        /// frames that fail to decode and frames without a type are dropped. Everything that
        /// touches controls goes through `AppendChat`, `UpdateSysInfo` or `BeginInvoke`.
        /// </summary>
        private void HandleControlMessage(string sessionId, string raw)
        {
            if (sessionId != activeSessionId) { return; }
            ControlMessage? msg;
            try { msg = Wire.Decode<ControlMessage>(raw); } catch { return; }
            if (msg is null || string.IsNullOrEmpty(msg.Type)) { return; }

            if (msg.Type == "chat")
            {
                bool fromTech = msg.From == "technician";
                // Frames marked as coming from the technician are shown under the local "you"
                // label. Otherwise the customer's sender name is used, with a default when it is
                // missing.
                string senderName = fromTech ? "Bạn" : msg.Sender ?? "Khách";
                AppendChat(senderName, msg.Text!, fromTech ? AiPalette.CyanGlow : Color.FromArgb(165, 180, 252));
            }
            else if (msg.Type == "sysinfo")
            {
                UpdateSysInfo(msg.Data);
            }
            else if (msg.Type == "perm_response")
            {
                if (msg.Scope == "screen_control" || msg.Scope == "full_control")
                {
                    AppendChat("Hệ thống", "Khách đã " + (msg.Granted ? "ĐỒNG Ý " + (msg.Scope == "full_control" ? "Full Control (Admin/UAC)" : "chia sẻ màn hình") + ". Đang mở Viewer..." : "TỪ CHỐI chia sẻ màn hình."), AiPalette.Muted, true);
                    // A screen reply changes the session's ready flags, so the list and buttons
                    // are refreshed on the UI thread.
                    if (!IsDisposed) { BeginInvoke(new Action(async () => { try { await RefreshSessions(); } catch (Exception ex) { status.Text = ex.Message; } })); }
                }
                else if (msg.Scope == "clipboard")
                {
                    AppendChat("Hệ thống", "Khách đã " + (msg.Granted ? "BẬT đồng bộ Clipboard (áp dụng khi mở Viewer)." : "TỪ CHỐI đồng bộ Clipboard."), AiPalette.Muted, true);
                }
            }
            else if (msg.Type == "file_offer")
            {
                // File offers show dialogs, so the whole handling moves to the UI thread.
                if (!IsDisposed) { BeginInvoke(new Action(async () => await HandleFileOffer(sessionId, msg))); }
            }
            else if (msg.Type == "pong")
            {
                // The pong echoes the UTC tick count sent in the ping, at 10,000 ticks per ms. A
                // difference of 2,500,000 ticks gives 250 ms. The result is clamped to at least 1
                // so that a sub-millisecond trip still counts as measured.
                if (long.TryParse(msg.Text, out long ticks))
                {
                    lastRttMs = Math.Max(1, (int)((DateTime.UtcNow.Ticks - ticks) / TimeSpan.TicksPerMillisecond));
                    // Passes `false` so the pong updates the ping without taking a bandwidth
                    // sample between timer ticks.
                    UpdateTelemetryStatus(false);
                }
            }
            else if (msg.Type == "screen_state")
            {
                if (msg.Active)
                {
                    AppendChat("Hệ thống", "Kênh màn hình khách đã sẵn sàng.", AiPalette.Muted, true);
                    // Refreshes first so `CustomerReady` is current, then opens the viewer only if
                    // it was requested, no tunnel exists and this session is still active. The
                    // session id is passed so `OpenViewer` also refuses a changed selection.
                    if (!IsDisposed) { BeginInvoke(new Action(async () => { if (activeSessionId != sessionId) { return; } try { await RefreshSessions(); } catch (Exception ex) { status.Text = ex.Message; return; } if (autoOpenViewer && tunnel is null && activeSessionId == sessionId) { autoOpenViewer = false; await OpenViewer(sessionId); } })); }
                }
                else if (msg.From == "customer")
                {
                    // The customer stopping the share cancels any pending automatic viewer open.
                    autoOpenViewer = false;
                    AppendChat("Hệ thống", "Khách đã dừng chia sẻ màn hình.", AiPalette.Muted, true);
                }
            }
        }

        /// <summary>
        /// Called by the timer. The socket and source are copied to locals because the loop can
        /// clear the fields. A ping is sent only on an open socket and its failure is ignored; the
        /// status update with a bandwidth sample always follows.
        /// </summary>
        private async Task ProbeTelemetry()
        {
            var socket = controlWs;
            var cancel = controlCancel;
            if (socket is not null && socket.State == WebSocketState.Open && cancel is not null)
            {
                try { await Wire.SendJson(socket, new ControlMessage { Type = "ping", Text = DateTime.UtcNow.Ticks.ToString() }, controlSendLock, cancel.Token); } catch { }
            }
            UpdateTelemetryStatus();
        }

        /// <summary>
        /// Marshals to the UI thread. With a tunnel it shows ping, rate and total; without one it
        /// resets the byte counters and shows the ping only for an active channel.
        /// </summary>
        private void UpdateTelemetryStatus(bool sample = true)
        {
            if (IsDisposed) { return; }
            if (InvokeRequired) { BeginInvoke(new Action(() => UpdateTelemetryStatus(sample))); return; }
            var activeTunnel = tunnel;
            if (activeTunnel != null)
            {
                long current = activeTunnel.BytesTransferred;
                // Only the timer's call takes a sample. Bytes moved since the previous sample are
                // divided by 4 s, the timer interval. For example, 409,600 bytes in one tick is
                // 400 KB / 4 = 100 KB/s. A call triggered by a pong between ticks shows the last
                // sample with the new ping.
                if (sample)
                {
                    long delta = Math.Max(0, current - lastBytes);
                    lastBytes = current;
                    lastKbps = Math.Round(delta / 1024.0 / 4.0, 1);
                }
                // The total is shown in MB with two decimals: 5,242,880 bytes becomes 5 MB, and
                // 1,572,864 becomes 1.5 MB.
                status.Text = "Đang điều khiển" + (lastRttMs > 0 ? " · Ping " + lastRttMs + " ms" : "") + " · Lưu lượng " + lastKbps + " KB/s (" + Math.Round(current / 1048576.0, 2) + " MB)";
            }
            else
            {
                // Reset so the first sample after a later viewer opens starts counting from zero.
                lastBytes = 0; lastKbps = 0;
                if (lastRttMs > 0 && activeSessionId != null) { status.Text = "Đang kết nối kênh chat · Ping " + lastRttMs + " ms"; }
            }
        }

        /// <summary>
        /// Sends to the selected session. Files over 52,428,800 bytes (50 × 1024 × 1024) are
        /// refused before reading. The file is read on the thread pool and uploaded in one request.
        /// Afterwards the buttons are recomputed from the current selection rather than simply
        /// re-enabled.
        /// </summary>
        private async Task SendFileToCustomer()
        {
            var selected = Selected();
            if (selected is null || string.IsNullOrEmpty(token)) { return; }
            using (var dlg = new OpenFileDialog { Title = "Chọn file gửi cho khách (tối đa 50 MB)" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                var fi = new FileInfo(dlg.FileName);
                if (fi.Length > 52428800) { MessageBox.Show(this, "File vượt quá giới hạn 50 MB.", "Remote Plus", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                sendFileBtn.Enabled = false;
                try
                {
                    status.Text = "Đang gửi file " + fi.Name + "...";
                    var bytes = await Task.Run(() => File.ReadAllBytes(dlg.FileName));
                    await Wire.UploadFile(origin, "api/sessions/" + selected.Id + "/files", token, fi.Name, bytes, lifetime.Token);
                    // The KB figure is floored and at least 1: 1500 bytes shows as 1 KB, and 500
                    // bytes also shows as 1 KB.
                    AppendChat("Bạn", "Đã gửi file: " + fi.Name + " (" + Math.Max(1, fi.Length / 1024) + " KB)", AiPalette.CyanGlow);
                    status.Text = "Đã gửi file " + fi.Name + " thành công.";
                }
                catch (Exception ex) { status.Text = "Lỗi gửi file: " + ex.Message; AppendChat("Hệ thống", "Lỗi gửi file: " + ex.Message, AiPalette.Rose, true); }
                finally { if (!IsDisposed) { UpdateButtons(Selected()); } }
            }
        }

        /// <summary>
        /// In a file offer, `Sender` carries the file name, `Text` the id used in the download
        /// path, and `Data["size"]` an optional byte count. The technician confirms twice, once to
        /// accept and once choosing where to save, before anything is downloaded.
        /// </summary>
        private async Task HandleFileOffer(string sessionId, ControlMessage msg)
        {
            if (IsDisposed || sessionId != activeSessionId || string.IsNullOrEmpty(token)) { return; }
            string fname = string.IsNullOrEmpty(msg.Sender) ? "file.bin" : msg.Sender;
            string sizeLabel = "";
            // A size of "204800" adds " (200 KB)". A missing or non-numeric size adds nothing.
            if (msg.Data != null && msg.Data.ContainsKey("size") && long.TryParse(msg.Data["size"], out long sz)) { sizeLabel = " (" + Math.Max(1, sz / 1024) + " KB)"; }
            if (MessageBox.Show(this, "Khách hàng gửi file: " + fname + sizeLabel + "\r\n\r\nLưu file về máy kỹ thuật viên?", "Nhận file từ khách", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            using (var dlg = new SaveFileDialog { FileName = fname, Title = "Lưu file nhận từ khách" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    status.Text = "Đang tải file " + fname + "...";
                    var bytes = await Wire.DownloadFile(origin, "api/sessions/" + sessionId + "/files/" + msg.Text, token, lifetime.Token);
                    File.WriteAllBytes(dlg.FileName, bytes);
                    AppendChat("Hệ thống", "Đã lưu file: " + dlg.FileName, AiPalette.Emerald, true);
                    status.Text = "Đã lưu file " + fname + " thành công.";
                }
                catch (Exception ex) { status.Text = "Lỗi tải file: " + ex.Message; AppendChat("Hệ thống", "Lỗi tải file: " + ex.Message, AiPalette.Rose, true); }
            }
        }

        /// <summary>
        /// Needs an open control socket. The notice goes to chat and status only after the frame
        /// was sent, and a send failure only shows its message.
        /// </summary>
        private async Task RequestPermission(string scope, string notice)
        {
            var socket = controlWs;
            if (socket is null || socket.State != WebSocketState.Open || controlCancel is null) { status.Text = "Kênh điều khiển chưa sẵn sàng."; return; }
            try
            {
                await Wire.SendJson(socket, new ControlMessage { Type = "perm_request", Scope = scope, Sender = TechDisplayName() }, controlSendLock, controlCancel.Token);
                AppendChat("Hệ thống", notice, AiPalette.Muted, true);
                status.Text = notice;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// Blank input or a closed channel does nothing and keeps the text. Otherwise the box is
        /// cleared before sending, and the line is added to the local log only after the send
        /// succeeds.
        /// </summary>
        private async Task SendChatMessage()
        {
            string text = (chatInput.Text ?? "").Trim();
            var socket = controlWs;
            if (text.Length == 0 || socket is null || socket.State != WebSocketState.Open || controlCancel is null) { return; }
            chatInput.Clear();
            try { await Wire.SendJson(socket, new ControlMessage { Type = "chat", Text = text, Sender = TechDisplayName() }, controlSendLock, controlCancel.Token); AppendChat("Bạn", text, AiPalette.CyanGlow); }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// Opens the viewer for the selected session when it has consent and the customer is ready.
        /// `expectedSessionId`, passed by the automatic path, stops the viewer opening for a
        /// session that is no longer selected. The method stays awaited for the viewer's whole
        /// lifetime and cleans up in `finally`.
        /// </summary>
        private async Task OpenViewer(string expectedSessionId = null)
        {
            var selected = Selected();
            if (selected is null || tunnel is not null) { return; }
            if (expectedSessionId != null && selected.Id != expectedSessionId) { return; }
            if (!selected.Consent || !selected.CustomerReady) { status.Text = "Hãy bấm 'Điều khiển' hoặc 'Full Control (UAC)' và chờ khách đồng ý."; return; }
            openViewer.Enabled = false;
            var targetId = selected.Id;
            // Set before the first await so that finishing or refreshing the session can close
            // this viewer while it is still starting.
            viewerSessionId = targetId;
            var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            viewerCancel = source;
            DesktopTunnel? attempt = null;
            try
            {
                var ticket = await Wire.Api<AttachTicket>(origin, "api/sessions/" + targetId + "/attach", token, new { protocol = Wire.ProtocolVersion }, source.Token);
                // A ticket without a managed tunnel is treated as an older server and reported as
                // an error.
                if (!ticket.ManagedTunnel) { throw new InvalidOperationException("Máy chủ chưa hỗ trợ phiên 0.4. Hãy cập nhật VPS."); }
                // Stops quietly if the viewer was closed or the technician logged out while the
                // ticket was being fetched.
                if (source.IsCancellationRequested || string.IsNullOrEmpty(token)) { return; }
                // Publishing the tunnel right away disables the viewer button in `UpdateButtons`
                // and blocks a second automatic open.
                tunnel = attempt = new DesktopTunnel(source.Token);
                await attempt.Run(origin, targetId, ticket.Ticket, false, () =>
                {
                    // Invoked by the tunnel; it posts the status change to the UI thread.
                    if (!IsDisposed) { BeginInvoke(new Action(() => status.Text = "Đang điều khiển · " + selected.Label + " (Clipboard: BẬT)")); }
                }, true, false, null);
                if (!IsDisposed && !string.IsNullOrEmpty(token)) { status.Text = "Đã đóng cửa sổ Viewer (phiên chat vẫn hoạt động)."; }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors after a cancellation are not reported. The dialog adds the tunnel's trace
                // file path when a tunnel had been created.
                if (!IsDisposed && !source.IsCancellationRequested) { status.Text = "Không mở được Viewer: " + ex.Message; MessageBox.Show(this, ex.Message + (attempt is not null ? "\r\nNhật ký: " + attempt.TraceFile : ""), "Remote Plus · Chi tiết phiên", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
            finally
            {
                // The viewer fields are cleared only if they still belong to this attempt; a later
                // `CloseViewer` or a new viewer has already replaced them.
                if (ReferenceEquals(viewerCancel, source)) { viewerCancel = null; viewerSessionId = null; }
                try { source.Dispose(); } catch { }
                // Run returns once the viewer closes. The tunnel field must be null again before
                // UpdateButtons will enable the viewer button, which the refresh below does. It is
                // cleared only while it still holds this attempt's tunnel, since a viewer opened
                // after CloseViewer has its own.
                if (attempt is not null) { try { attempt.Dispose(); } catch { } if (ReferenceEquals(tunnel, attempt)) { tunnel = null; } }
                // The refresh re-enables the viewer button and updates the session state once the
                // viewer has closed.
                if (!IsDisposed && !string.IsNullOrEmpty(token)) { try { await RefreshSessions(); } catch (Exception ex) { status.Text = ex.Message; } }
            }
        }
    }
}
