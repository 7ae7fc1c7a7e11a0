/*
 * This form is the customer side of a remote support session. When it is first shown, it joins a
 * session through Wire.Api calls, either with a key taken from the startup argument or by joining
 * a queue. It then holds a control WebSocket that carries chat, pings, file offers and permission
 * requests. Screen sharing starts only after the user agrees to a request. It runs in a background
 * loop of DesktopTunnel attempts, under a token linked to the session token, which is itself
 * linked to the form's lifetime token. The handlers share accepted, controlWs, tunnel and the
 * inSession, screenDesired and screenRunning flags. CleanupSession, EndAndClose and StopLocal take
 * all of these down again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObteRen.Remote {
/// <summary>
/// The form runs at most one session at a time. AutoConnect is the only place that sets inSession
/// to true, and CleanupSession is the only place that clears it, so every handler checks inSession
/// and accepted before touching the server.
/// </summary>
public sealed class SupportForm : Form {
 readonly AiButton copyKeyBtn,toggleInputBtn,pauseScreen,endBtn,sendFileBtn, sendBtn;
 readonly string startupArg;
 readonly RichTextBox chatLog=new RichTextBox();
 readonly TextBox chatInput=new TextBox();
 readonly Label status=new Label(),keyLabel=new Label(),techLabel=new Label();
 readonly AiBadge badge=new AiBadge();
 /// <summary>
 /// Cancelled on FormClosing. sessionCancel is linked to it and screenCancel is linked to
 /// sessionCancel, so cancelling this token cancels the whole chain.
 /// </summary>
 readonly CancellationTokenSource lifetime=new CancellationTokenSource();
 /// <summary>
 /// Passed to every Wire.SendJson call on the control socket. This keeps sysinfo, chat, pong,
 /// perm_response and screen_state sends one at a time, because ClientWebSocket allows only one
 /// send in progress.
 /// </summary>
 readonly SemaphoreSlim controlSendLock=new SemaphoreSlim(1,1);
 /// <summary>
 /// Handed to each DesktopTunnel.Run call. AllowInput is flipped by the lock button and set by the
 /// start and stop paths, and AllowClipboard is set by the clipboard permission answer.
 /// </summary>
 readonly RfbPolicy rfbPolicy=new RfbPolicy();
 readonly Uri origin=Wire.ConfiguredOrigin();
 string remoteTechName="";
 /// <summary>
 /// accepted is null until a join succeeds, and EndSessionOnServer sets it back to null. Handlers
 /// that run later therefore treat null as "no session".
 /// </summary>
 AcceptedSession accepted; CancellationTokenSource sessionCancel,screenCancel;
 /// <summary>
 /// screenDesired means the user wants sharing and keeps the loop retrying. screenRunning is true
 /// only from the tunnel's connected callback until that attempt's finally block.
 /// </summary>
 ClientWebSocket controlWs; DesktopTunnel tunnel; bool inSession,screenDesired,screenRunning;
 /// <summary>
 /// Kept in a field so that the exact same delegate can be removed from the static
 /// AiPalette.ThemeChanged event when the form closes.
 /// </summary>
 readonly Action onThemeChanged;
 /// <summary>
 /// These static fonts are shared by every AppendChat call, so adding a message does not create new
 /// Font objects.
 /// </summary>
 static readonly Font ChatTimeFont = new Font("Segoe UI",8.3F);
 static readonly Font ChatSenderBold = new Font("Segoe UI",9.5F,FontStyle.Bold);
 static readonly Font ChatSenderItalic = new Font("Segoe UI",9.5F,FontStyle.Italic);
 static readonly Font ChatBodyRegular = new Font("Segoe UI",9.5F,FontStyle.Regular);
 public SupportForm(string initialArg){
  startupArg=initialArg;
  Text="Remote Plus · Hỗ trợ từ xa";
  ClientSize=new Size(640,560);MinimumSize=new Size(540,460);StartPosition=FormStartPosition.CenterScreen;
  BackColor=AiPalette.Bg;ForeColor=AiPalette.Text;Font=new Font("Segoe UI",9.5F);
  AiChrome.ApplyDarkWindow(this);
  var header=new TableLayoutPanel{Dock=DockStyle.Top,Height=66,BackColor=AiPalette.HeaderBg,Tag="header",ColumnCount=4,RowCount=1,Padding=new Padding(16,10,16,10)};
  header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,46));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,176));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,42));
  header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  var logo=new AiLogoBox{Size=new Size(38,38),Anchor=AnchorStyles.Left};
  var titlePanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.Transparent};
  titlePanel.Controls.Add(new Label{Text="Remote Plus",Font=new Font("Segoe UI",13.5F,FontStyle.Bold),ForeColor=AiPalette.Text,AutoSize=true,Location=new Point(2,2)});
  techLabel.Text="Đang chờ kỹ thuật viên kết nối...";techLabel.Font=new Font("Segoe UI",8.5F,FontStyle.Bold);
  techLabel.ForeColor=AiPalette.Muted;techLabel.AutoSize=true;techLabel.Location=new Point(3,26);titlePanel.Controls.Add(techLabel);
  badge.Size=new Size(166,28);badge.Anchor=AnchorStyles.Right;badge.SetState("ĐANG KẾT NỐI...",AiPalette.Amber);
  var themeToggle=new SmThemeToggle{Anchor=AnchorStyles.Right};
  header.Controls.Add(logo,0,0);header.Controls.Add(titlePanel,1,0);
  header.Controls.Add(badge,2,0);header.Controls.Add(themeToggle,3,0);
  var headerLine=new Panel{Dock=DockStyle.Top,Height=1,BackColor=AiPalette.Border};
  var infoStrip=new Panel{Dock=DockStyle.Top,Height=72,BackColor=AiPalette.Bg,Tag="canvas",Padding=new Padding(16,12,16,4)};
  var infoCard=new SmCard{Dock=DockStyle.Fill,Padding=new Padding(14,10,14,10)};
  var keyFlow=new FlowLayoutPanel{Dock=DockStyle.Left,AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,BackColor=Color.Transparent};
  keyLabel.AutoSize=true;keyLabel.Font=new Font("Consolas",13F,FontStyle.Bold);keyLabel.ForeColor=AiPalette.Primary;keyLabel.Text="Mã: ...";
  keyLabel.Margin=new Padding(0,5,10,0);
  copyKeyBtn=AiButton.Secondary("Copy",7);copyKeyBtn.Size=new Size(62,30);copyKeyBtn.Margin=new Padding(0,3,0,0);copyKeyBtn.Visible=false;
  keyFlow.Controls.Add(keyLabel);keyFlow.Controls.Add(copyKeyBtn);
  var rightFlow=new FlowLayoutPanel{Dock=DockStyle.Right,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,BackColor=Color.Transparent};
  endBtn=new AiButton("Kết thúc",AiPalette.Rose,Color.FromArgb(190,18,60),null,7,false){Size=new Size(94,34),Margin=new Padding(8,1,0,0)};
  pauseScreen=AiButton.Secondary("Dừng hình",7);pauseScreen.Size=new Size(96,34);pauseScreen.Margin=new Padding(8,1,0,0);pauseScreen.Visible=false;
  toggleInputBtn=new AiButton("Khóa chuột",AiPalette.Amber,Color.FromArgb(217,119,6),null,7,false){Size=new Size(98,34),Margin=new Padding(8,1,0,0),Visible=false};
  rightFlow.Controls.Add(endBtn);rightFlow.Controls.Add(pauseScreen);rightFlow.Controls.Add(toggleInputBtn);
  infoCard.Controls.Add(rightFlow);infoCard.Controls.Add(keyFlow);
  infoStrip.Controls.Add(infoCard);
  var footer=new Panel{Dock=DockStyle.Bottom,Height=30,BackColor=AiPalette.HeaderBg,Tag="footer",Padding=new Padding(16,6,16,6)};
  status.Dock=DockStyle.Fill;status.Font=new Font("Segoe UI",8.3F);status.ForeColor=AiPalette.Muted;
  status.Text="Đang tự động kết nối tới máy chủ hỗ trợ...";footer.Controls.Add(status);
  var footerLine=new Panel{Dock=DockStyle.Bottom,Height=1,BackColor=AiPalette.Border};
  var inputStrip=new TableLayoutPanel{Dock=DockStyle.Bottom,Height=58,BackColor=AiPalette.HeaderBg,Tag="header",ColumnCount=3,RowCount=1,Padding=new Padding(16,10,16,10)};
  inputStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  inputStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,92));
  inputStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,80));
  inputStrip.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  var inputBox=new SmCard{Dock=DockStyle.Fill,CornerRadius=8,Padding=new Padding(10,7,10,6),Margin=new Padding(0,1,8,1)};
  chatInput.Dock=DockStyle.Fill;chatInput.BorderStyle=BorderStyle.None;chatInput.BackColor=AiPalette.Surface;chatInput.ForeColor=AiPalette.Text;
  chatInput.Font=new Font("Segoe UI",9.8F);chatInput.Enabled=false;
  inputBox.Controls.Add(chatInput);
  sendFileBtn=AiButton.Secondary("Gửi file",7);sendFileBtn.Size=new Size(84,34);sendFileBtn.Anchor=AnchorStyles.Right;sendFileBtn.Enabled=false;
  sendBtn=new AiButton("Gửi",AiPalette.Primary,AiPalette.PrimaryDark,null,7,false){Size=new Size(72,34),Anchor=AnchorStyles.Right,Enabled=false};
  inputStrip.Controls.Add(inputBox,0,0);inputStrip.Controls.Add(sendFileBtn,1,0);inputStrip.Controls.Add(sendBtn,2,0);
  var chatHost=new Panel{Dock=DockStyle.Fill,Padding=new Padding(16,8,16,12),BackColor=AiPalette.Bg,Tag="canvas"};
  var chatCard=new SmCard{Dock=DockStyle.Fill,Padding=new Padding(14)};
  chatLog.Dock=DockStyle.Fill;chatLog.ReadOnly=true;chatLog.BorderStyle=BorderStyle.None;chatLog.BackColor=AiPalette.Surface;chatLog.ForeColor=AiPalette.Text;
  chatLog.Font=new Font("Segoe UI",9.6F);chatLog.ScrollBars=RichTextBoxScrollBars.Vertical; chatCard.Controls.Add(chatLog);
  chatHost.Controls.Add(chatCard);
  // WinForms lays out docked controls from the last one added to the first. So header sits
  // topmost, with headerLine and infoStrip below it. footer sits at the very bottom, with
  // inputStrip and footerLine above it. chatHost, which was added first, fills whatever space
  // remains.
  Controls.Add(chatHost); Controls.Add(footerLine); Controls.Add(inputStrip); Controls.Add(footer);Controls.Add(infoStrip);Controls.Add(headerLine);Controls.Add(header);
  // The theme change repaints every child recursively, then sets the key label and input colours
  // explicitly afterwards. The IsDisposed check covers events that fire after the form is gone.
  onThemeChanged=()=>{ if(IsDisposed) return; AiPalette.ApplyThemeRecursive(this); keyLabel.ForeColor=AiPalette.Primary; chatInput.BackColor=AiPalette.Surface; };
  AiPalette.ThemeChanged+=onThemeChanged;
  // Copy does nothing when the session has no key, which can happen with a queue join whose
  // SessionKey is empty.
  copyKeyBtn.Click+=(s,e)=>{if(accepted!=null&&!string.IsNullOrEmpty(accepted.SessionKey)){Clipboard.SetText(accepted.SessionKey);status.Text="Đã copy mã phiên "+accepted.SessionKey;}};
  // The button text names the action the next click will take. It shows "Khóa chuột" while input
  // is allowed. Only rfbPolicy changes here; the tunnel reads AllowInput itself.
  toggleInputBtn.Click+=(s,e)=>{
   rfbPolicy.AllowInput=!rfbPolicy.AllowInput;
   toggleInputBtn.Text=rfbPolicy.AllowInput?"Khóa chuột":"Mở chuột";
   toggleInputBtn.ColorA=rfbPolicy.AllowInput?AiPalette.Amber:AiPalette.Emerald;
   toggleInputBtn.ColorB=rfbPolicy.AllowInput?Color.FromArgb(217,119,6):Color.FromArgb(5,150,105);
   toggleInputBtn.Invalidate();
   AppendChat("Hệ thống","Bạn đã "+(rfbPolicy.AllowInput?"MỞ LẠI":"KHÓA (chỉ cho xem màn hình)")+" quyền điều khiển chuột/phím.",AiPalette.Muted,true);
   status.Text=rfbPolicy.AllowInput?"Đã mở lại quyền điều khiển chuột/phím.":"Chế độ chỉ xem (View-Only): đã khóa chuột & bàn phím từ xa.";
  };
  pauseScreen.Click+=async(s,e)=>await StopScreenOnly(true);
  endBtn.Click+=async(s,e)=>await EndAndClose();
  sendFileBtn.Click+=async(s,e)=>await SendFileToTech();
  sendBtn.Click+=async(s,e)=>await SendChat();
  // SuppressKeyPress stops Enter from reaching the TextBox after SendChat has cleared it.
  chatInput.KeyDown+=async(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await SendChat();}};
  // StopLocal cancels the session and screen tokens synchronously. If AutoConnect is still
  // running, its finally block then performs CleanupSession and sends the end request to the
  // server.
  FormClosing+=(s,e)=>{AiPalette.ThemeChanged-=onThemeChanged;StopLocal();lifetime.Cancel();};
  // The connection starts on Shown, so the window handle exists before background code calls
  // BeginInvoke.
  Shown+=async(s,e)=>await AutoConnect();
 }

 /// <summary>
 /// Returns a normalized six-character key, or "" if none is found. AutoConnect treats any result
 /// that is not six characters long as "join the queue".
 /// </summary>
 static string ExtractStartupKey(string arg){
  if(string.IsNullOrWhiteSpace(arg))return "";
  arg=arg.Trim();
  string n=Wire.NormalizeKey(arg);
  // A bare key is accepted directly whenever the whole argument normalizes to exactly six
  // characters.
  if(n.Length==6)return n;
  if(arg.StartsWith("obteren-remote://",StringComparison.OrdinalIgnoreCase)){
   int k=arg.IndexOf("key=",StringComparison.OrdinalIgnoreCase);
   if(k>=0){string tail=arg.Substring(k+4);int amp=tail.IndexOf('&');if(amp>=0)tail=tail.Substring(0,amp);return Wire.NormalizeKey(tail);}
  }
  return "";
 }
 /// <summary>
 /// Each optional probe sits in its own try block, so a failing probe only leaves its key out of
 /// the dictionary. machine, user, os, cpu and uptime are always filled.
 /// </summary>
 static Dictionary<string,string> CollectSystemInfo(){
  var d=new Dictionary<string,string>();
  d["machine"]=Environment.MachineName;
  d["user"]=Environment.UserName;
  d["os"]=Environment.OSVersion.VersionString+(Environment.Is64BitOperatingSystem?" (64-bit)":" (32-bit)");
  d["cpu"]=Environment.ProcessorCount+" luồng";
  try{
   // The Win32 contract requires Length to be set to the struct's size before GlobalMemoryStatusEx
   // is called.
   MemoryStatusEx ms=new MemoryStatusEx();ms.Length=(uint)Marshal.SizeOf(typeof(MemoryStatusEx));
   // 1073741824 is 2^30 bytes. For example, 17179869184 bytes of total memory shows as 16 GB.
   if(GlobalMemoryStatusEx(ref ms))d["ram"]=Math.Round(ms.TotalPhys/1073741824.0,1)+" GB (trống "+Math.Round(ms.AvailPhys/1073741824.0,1)+" GB)";
  }catch{}
  try{
   // Picks the first IPv4 address that is not a loopback address. If there is none, no "ip" entry
   // is added.
   var ip=Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a));
   if(ip!=null)d["ip"]=ip.ToString();
  }catch{}
  // Environment.TickCount turns negative after about 24.9 days. Masking it with int.MaxValue
  // clears the sign bit, so the value stays non-negative. For example, 90061000 ms gives 25 hours
  // and 1 minute.
  TimeSpan up=TimeSpan.FromMilliseconds(Environment.TickCount&int.MaxValue);
  d["uptime"]=((int)up.TotalHours)+" giờ "+up.Minutes+" phút";
  return d;
 }
 [DllImport("kernel32.dll",SetLastError=true)]
 static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
 /// <summary>
 /// The field order must match the native MEMORYSTATUSEX layout, because the struct is passed by
 /// reference and filled in place.
 /// </summary>
 struct MemoryStatusEx{public uint Length,MemoryLoad;public ulong TotalPhys,AvailPhys,TotalPageFile,AvailPageFile,TotalVirtual,AvailVirtual,AvailExtendedVirtual;}
 /// <summary>
 /// Safe to call from any thread: when called off the UI thread, it re-posts itself to the UI
 /// thread.
 /// </summary>
 void SetBadge(string text,Color accent){if(IsDisposed)return;if(InvokeRequired){BeginInvoke(new Action(()=>SetBadge(text,accent)));return;}badge.SetState(text,accent);}
 /// <summary>
 /// Writes three runs (time, sender, body), each with its own colour and font. It marshals to the
 /// UI thread like SetBadge does.
 /// </summary>
 void AppendChat(string sender,string text,Color senderColor,bool italic=false){
  if(IsDisposed)return;
  if(InvokeRequired){BeginInvoke(new Action(()=>AppendChat(sender,text,senderColor,italic)));return;}
  // Moving the caret to the end with an empty selection makes the Selection* settings apply to the
  // appended text, not to whatever the user has selected.
  chatLog.SelectionStart=chatLog.TextLength;chatLog.SelectionLength=0;
  chatLog.SelectionColor=AiPalette.Muted;chatLog.SelectionFont=ChatTimeFont;
  chatLog.AppendText("["+DateTime.Now.ToString("HH:mm")+"] ");
  chatLog.SelectionColor=senderColor;
  chatLog.SelectionFont=italic?ChatSenderItalic:ChatSenderBold;
  chatLog.AppendText(sender+": ");
  chatLog.SelectionColor=italic?AiPalette.Muted:AiPalette.Text;
  chatLog.SelectionFont=italic?ChatSenderItalic:ChatBodyRegular;
  chatLog.AppendText(text+Environment.NewLine);
  chatLog.ScrollToCaret();
 }
 async Task AutoConnect(){
  // inSession is set before the first await, so a second entry returns at once.
  if(inSession)return;inSession=true;
  sessionCancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);var ct=sessionCancel.Token;
  try{
   string key=ExtractStartupKey(startupArg);
   // With a key, a lookup yields an invitation, and accepting that invitation yields the session.
   // Without a key, the customer joins the queue, labelled with the machine name.
   if(key.Length==6){
    KeyLookupResult lookup=await Wire.Api<KeyLookupResult>(origin,"api/keys/lookup",null,new { key },ct);
    accepted=await Wire.Api<AcceptedSession>(origin,"api/invites/"+lookup.Invitation+"/accept",null,new { consent=true, protocol=Wire.ProtocolVersion },ct);
   } else {
    accepted=await Wire.Api<AcceptedSession>(origin,"api/queue/join",null,new { label="Hỗ trợ "+Environment.MachineName, machine=Environment.MachineName, protocol=Wire.ProtocolVersion },ct);
   }
   // This throw is caught by the general handler below, which shows the message and the MẤT KẾT
   // NỐI badge.
   if(!accepted.ManagedTunnel)throw new InvalidOperationException("Máy chủ chưa hỗ trợ phiên 0.4.");
   if(!string.IsNullOrEmpty(accepted.SessionKey)){keyLabel.Text="Mã: "+accepted.SessionKey;copyKeyBtn.Visible=true;this.Text="Remote Plus · Mã "+accepted.SessionKey;}
   // Placeholder technician names are ignored, so the header keeps its waiting text until a real
   // name arrives.
   if(!string.IsNullOrWhiteSpace(accepted.Technician)&&accepted.Technician!="Kỹ thuật viên"&&accepted.Technician!="Hàng đợi")
    UpdateRemoteTech(accepted.Technician,false);
   chatInput.Enabled=sendBtn.Enabled=sendFileBtn.Enabled=true; chatInput.Focus();
   // The update check runs without being awaited. Its failures are swallowed inside
   // CheckForUpdate.
   _ = CheckForUpdate();
   SetBadge("ĐANG CHỜ KTV",AiPalette.Emerald);status.Text="Đã kết nối bảo mật. Bạn có thể chat ngay; màn hình chỉ chia sẻ khi bạn chọn Có.";
   AppendChat("Hệ thống","Đã kết nối"+(string.IsNullOrEmpty(accepted.SessionKey)?"":" (Mã phiên: "+accepted.SessionKey+")")+". Bạn có thể nhắn tin tại đây.",AiPalette.Muted,true);
   // ControlLoop only returns when the session ends or is cancelled, and every exit path then
   // reaches CleanupSession in the finally block.
   await ControlLoop(ct);
  }catch(OperationCanceledException){if(!IsDisposed)status.Text="Đã kết thúc phiên hỗ trợ.";}
  catch(Exception ex){if(!IsDisposed){SetBadge("MẤT KẾT NỐI",AiPalette.Rose);status.Text="Không kết nối được: "+ex.Message;AppendChat("Hệ thống",ex.Message,AiPalette.Rose,true);}}
  finally{await CleanupSession();}
 }

 async Task ControlLoop(CancellationToken ct){
  // The retry wait depends on the attempt number: attempt 0 waits 2 s, 1 waits 4 s, 2 waits 8 s,
  // and 3 or more waits 10 s. A successful connect resets the count to 0.
  int[] delays={2000,4000,8000,10000}; int attempt=0;
  while(!ct.IsCancellationRequested){
   try{
    using(var ws=new ClientWebSocket()){
     ws.Options.SetRequestHeader("Authorization","Bearer "+accepted.CustomerToken);
     ws.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);
     // The connect gets a 15-second limit through a source linked to the session token, so closing
     // the form also aborts a pending connect.
     using(var connect=CancellationTokenSource.CreateLinkedTokenSource(ct)){connect.CancelAfter(15000);await ws.ConnectAsync(Wire.WebSocketUri(origin,"api/sessions/"+accepted.Id+"/control/customer"),connect.Token);}
     // Publishing the socket in controlWs lets SendControl use it. Until this point, SendControl
     // drops messages.
     controlWs=ws;attempt=0;
     // The chat badge is shown only when the screen is not being shared, so a reconnect does not
     // hide the sharing badge.
     if(!IsDisposed)BeginInvoke(new Action(()=>{if(!screenRunning){SetBadge("ĐANG CHAT",AiPalette.Emerald);status.Text="Đã kết nối bảo mật. Màn hình chỉ chia sẻ khi bạn chọn Có.";}}));
     // System info is sent first on every connection, including reconnects.
     await Wire.SendJson(ws,new ControlMessage{Type="sysinfo",Data=CollectSystemInfo()},controlSendLock,ct);
     // A null result from ReceiveJson ends the inner loop without an exception. The outer loop
     // then reconnects at once, with no delay and no check for an ended session.
     while(!ct.IsCancellationRequested){string raw=await Wire.ReceiveJson(ws,ct);if(raw==null)break;HandleControlMessage(raw);}
    }
   }catch(OperationCanceledException){throw;}catch(Exception){
    // After a failure, the server's session state is checked. If it is "ended", the loop stops. If
    // the check itself fails, the loop keeps retrying.
    controlWs=null;if(ct.IsCancellationRequested)break;
    try{var state=await Wire.Api<SessionInfo>(origin,"api/sessions/"+accepted.Id,accepted.CustomerToken,null,ct);if(state.State=="ended"){AppendChat("Hệ thống","Phiên đã được kỹ thuật viên kết thúc.",AiPalette.Muted,true);break;}}catch{}
    int wait=delays[Math.Min(attempt,delays.Length-1)];attempt++;
    SetBadge("ĐANG NỐI LẠI...",AiPalette.Amber);if(!IsDisposed)BeginInvoke(new Action(()=>status.Text="Mất kết nối tạm thời, đang tự nối lại sau "+(wait/1000)+"s..."));
    // A cancellation during this wait throws out of ControlLoop, and AutoConnect handles it as a
    // normal end of the session.
    await Task.Delay(wait,ct);
   } finally {
    controlWs=null;
   }
  }
 }

 /// <summary>
 /// The name is stored on the calling thread before the marshal. The re-posted call would therefore
 /// compute changed as false, so announce&amp;&amp;changed carries the original result over to the
 /// UI thread.
 /// </summary>
 void UpdateRemoteTech(string techName, bool announce){
  if(string.IsNullOrWhiteSpace(techName)||techName=="Hàng đợi")return;
  techName=techName.Trim();
  bool changed=!string.Equals(remoteTechName,techName,StringComparison.Ordinal);
  remoteTechName=techName;
  if(IsDisposed)return;
  if(InvokeRequired){BeginInvoke(new Action(()=>UpdateRemoteTech(techName,announce&&changed)));return;}
  techLabel.Text="KTV đang hỗ trợ: "+techName;
  techLabel.ForeColor=AiPalette.CyanGlow;
  if(accepted!=null&&!string.IsNullOrEmpty(accepted.SessionKey))
   this.Text="Remote Plus · KTV "+techName+" · Mã "+accepted.SessionKey;
  else
   this.Text="Remote Plus · KTV "+techName;
  if(announce&&changed)
   AppendChat("Hệ thống","Kỹ thuật viên "+techName+" đã kết nối hỗ trợ máy của bạn.",AiPalette.CyanGlow,true);
 }

 /// <summary>
 /// The sender named in the message comes first, then the last known technician, then a generic
 /// label. The queue placeholder never counts as a name.
 /// </summary>
 string CurrentTechDisplay(string fallbackSender=null){
  if(!string.IsNullOrWhiteSpace(fallbackSender)&&fallbackSender!="Hàng đợi")return fallbackSender.Trim();
  if(!string.IsNullOrWhiteSpace(remoteTechName))return remoteTechName;
  return "Kỹ thuật viên";
 }

 /// <summary>
 /// Messages that fail to decode or lack a type are dropped silently. The dialog handlers are
 /// queued with BeginInvoke, which returns at once, so reading continues while a MessageBox is
 /// open.
 /// </summary>
 void HandleControlMessage(string raw){
  ControlMessage message;
  try{message=Wire.Decode<ControlMessage>(raw);}catch{return;}
  if(message==null||string.IsNullOrEmpty(message.Type))return;
  if(message.Type=="tech_hello"){UpdateRemoteTech(message.Sender,true);return;}
  if(message.Type=="chat"){
   bool me=message.From=="customer";
   if(!me&&!string.IsNullOrWhiteSpace(message.Sender))UpdateRemoteTech(message.Sender,false);
   AppendChat(me?"Bạn":CurrentTechDisplay(message.Sender),message.Text,me?AiPalette.CyanGlow:Color.FromArgb(165,180,252),false);
  } else if(message.Type=="ping"){ _ = SendControl(new ControlMessage{Type="pong",Text=message.Text}); }
  else if(message.Type=="file_offer"){
   if(!IsDisposed) BeginInvoke(new Action(async()=>await HandleFileOffer(message)));
  } else if(message.Type=="perm_request"){
   if(!string.IsNullOrWhiteSpace(message.Sender))UpdateRemoteTech(message.Sender,false);
   if(!IsDisposed) BeginInvoke(new Action(async()=>await HandlePermissionRequest(message)));
  }
 }

 /// <summary>
 /// Each scope answers with its own perm_response. A scope not listed here gets no reply at all.
 /// </summary>
 async Task HandlePermissionRequest(ControlMessage message){
  if(IsDisposed||!inSession||accepted==null) return;
  string who=CurrentTechDisplay(message.Sender);
  bool granted=false;
  if(message.Scope=="screen_control"){
   // While sharing is already running, screen control is granted again without asking the user.
   if(screenRunning){await SendControl(new ControlMessage{Type="perm_response",Scope="screen_control",Granted=true});return;}
   var res=MessageBox.Show(this,"Kỹ thuật viên ["+who+"] xin quyền xem màn hình và điều khiển máy của bạn.\r\n\r\nBạn có đồng ý không?","Xin quyền điều khiển · "+who,MessageBoxButtons.YesNo,MessageBoxIcon.Question);
   granted=res==DialogResult.Yes;
   await SendControl(new ControlMessage{Type="perm_response",Scope="screen_control",Granted=granted});
   AppendChat("Hệ thống","Bạn đã chọn "+(granted?"CÓ (đồng ý cho "+who+" điều khiển màn hình)":"KHÔNG (từ chối "+who+")")+".",AiPalette.Muted,true);
   if(granted)StartScreenLoop(false);
  } else if(message.Scope=="full_control"){
   var res=MessageBox.Show(this,"Kỹ thuật viên ["+who+"] xin quyền FULL CONTROL (điều khiển cả cửa sổ Admin/UAC và chuyển tài khoản Windows).\r\n\r\nSau khi bấm Có, hãy xác nhận hộp thoại UAC của Windows. Bạn có đồng ý không?","Xin quyền Full Control (Admin/UAC) · "+who,MessageBoxButtons.YesNo,MessageBoxIcon.Question);
   granted=res==DialogResult.Yes;
   await SendControl(new ControlMessage{Type="perm_response",Scope="full_control",Granted=granted});
   AppendChat("Hệ thống","Bạn đã chọn "+(granted?"CÓ (Full Control · Admin/UAC cho "+who+")":"KHÔNG (từ chối Full Control)")+".",AiPalette.Muted,true);
   // StopScreenOnly clears screenDesired first, which lets StartScreenLoop's guard pass for the
   // elevated restart.
   if(granted){await StopScreenOnly(false);StartScreenLoop(true);}
  } else if(message.Scope=="screenshot"){
   // While sharing is running, a screenshot is taken without a prompt. Otherwise the user is
   // asked, and no perm_response is sent either way.
   if(screenRunning){ await CaptureAndSendScreenshot(); } else {
    var res=MessageBox.Show(this,"Kỹ thuật viên ["+who+"] xin chụp 1 ảnh màn hình hiện tại để kiểm tra lỗi.\r\n\r\nBạn có đồng ý không?","Xin chụp ảnh màn hình · "+who,MessageBoxButtons.YesNo,MessageBoxIcon.Question);
    if(res==DialogResult.Yes) await CaptureAndSendScreenshot();
    else AppendChat("Hệ thống","Bạn đã từ chối chụp ảnh màn hình.",AiPalette.Muted,true);
   }
  } else if (message.Scope=="clipboard") {
   var res=MessageBox.Show(this,"Kỹ thuật viên ["+who+"] xin quyền bật đồng bộ Clipboard (copy/paste).\r\n\r\nBạn có đồng ý không?","Xin quyền Clipboard · "+who,MessageBoxButtons.YesNo,MessageBoxIcon.Question);
   granted=res==DialogResult.Yes;
   // The policy is updated before the reply is sent, so the tunnel follows the user's answer even
   // if the send is dropped.
   rfbPolicy.AllowClipboard=granted;
   await SendControl(new ControlMessage{Type="perm_response",Scope="clipboard",Granted=granted});
   AppendChat("Hệ thống","Bạn đã chọn "+(granted?"CÓ (bật Clipboard)":"KHÔNG")+".",AiPalette.Muted,true);
  }
 }

 void StartScreenLoop(bool elevated){
  // The guard ensures only one loop is wanted at a time, and no loop starts without a session
  // token to link to.
  if(screenDesired||sessionCancel==null)return;
  screenDesired=true;
  // Starting a loop always re-enables remote input, even if the user locked it during an earlier
  // share.
  rfbPolicy.AllowInput=true;
  toggleInputBtn.Text="Khóa chuột";toggleInputBtn.ColorA=Color.FromArgb(217,119,6);toggleInputBtn.ColorB=Color.FromArgb(180,83,9);toggleInputBtn.Visible=true;
  // The previous loop's source has been cancelled or its loop has ended, so it is released here.
  screenCancel?.Dispose();
  var loopCancel=screenCancel=CancellationTokenSource.CreateLinkedTokenSource(sessionCancel.Token);
  CancellationToken ct=loopCancel.Token;
  pauseScreen.Visible=true;
  // Each pass creates a fresh DesktopTunnel and awaits Run. The callback passed to Run marks
  // sharing as live and reports screen_state Active=true. After an error, a normal share retries
  // after 3 s, but an elevated share stops.
  Task.Run(async()=>{
   while(!ct.IsCancellationRequested&&screenDesired){
    DesktopTunnel attempt=null;
    try{
     tunnel=attempt=new DesktopTunnel(ct);
     await attempt.Run(origin,accepted.Id,accepted.CustomerToken,true,()=>{
      screenRunning=true;
      string activeWho=CurrentTechDisplay(null);
      SetBadge(elevated?"FULL CONTROL (UAC)":"ĐANG CHIA SẺ",elevated?AiPalette.Violet:AiPalette.Rose);
      if(!IsDisposed)BeginInvoke(new Action(()=>status.Text=activeWho+(elevated?" đang điều khiển Full Control (UAC). ":" đang điều khiển màn hình. ")+"Bấm 'Khóa chuột' hoặc 'Dừng hình' bất cứ lúc nào."));
      _ = SendControl(new ControlMessage{Type="screen_state",Active=true});
     },false,elevated,rfbPolicy);
    }catch(OperationCanceledException){break;}
    catch(Exception ex){
     if(!ct.IsCancellationRequested&&screenDesired){
      AppendChat("Hệ thống","Kênh màn hình gián đoạn ("+ex.Message+")"+(elevated?".":", đang tự nối lại..."),AiPalette.Rose,true);
      if(elevated)break;
     }
    } finally {
     screenRunning=false;
     // The tunnel is disposed after every attempt, whether it succeeded or failed. The field is
     // cleared only while it still holds this attempt's tunnel, since a restarted loop has its own.
     if(attempt!=null){attempt.Dispose();Interlocked.CompareExchange(ref tunnel,null,attempt);}
    }
    // The 3-second pause between attempts also ends the loop if the token is cancelled during the
    // wait.
    if(!ct.IsCancellationRequested&&screenDesired){try{await Task.Delay(3000,ct);}catch{break;}}
   }
   // Cleared on the UI thread so a later grant can start the loop again. A loop replaced by a
   // restart (full control) leaves the flag and the buttons to its successor.
   if(!IsDisposed)BeginInvoke(new Action(()=>{
    // screenCancel only matches while this loop is still the current one. A loop replaced by an
    // elevated restart returns here.
    if(screenCancel!=loopCancel)return;
    screenDesired=false;
    toggleInputBtn.Visible=false; pauseScreen.Visible=false;
    if(inSession){SetBadge("ĐANG CHAT",AiPalette.Emerald);status.Text="Đã dừng chia sẻ màn hình. Cửa sổ chat vẫn mở.";}
   }));
  });
 }

 /// <summary>
 /// The order matters. Clearing screenDesired stops the loop from retrying, cancelling the token
 /// ends the waits, and disposing the tunnel ends the running attempt. Only the user's button
 /// passes notify, which tells the technician.
 /// </summary>
 async Task StopScreenOnly(bool notify){
  screenDesired=false;rfbPolicy.AllowInput=false;
  var s=screenCancel;if(s!=null)try{s.Cancel();}catch{}
  tunnel?.Dispose();tunnel=null;
  toggleInputBtn.Visible=false;pauseScreen.Visible=false;
  if(notify&&inSession){ await SendControl(new ControlMessage{Type="screen_state",Active=false}); AppendChat("Hệ thống","Bạn đã dừng chia sẻ màn hình.",AiPalette.Muted,true); }
 }
 /// <summary>
 /// Messages are dropped, not queued, while the socket is missing or reconnecting, and send errors
 /// are swallowed. So a caller cannot tell whether the message was delivered.
 /// </summary>
 async Task SendControl(ControlMessage message){
  ClientWebSocket ws=controlWs;if(ws==null||ws.State!=WebSocketState.Open||sessionCancel==null)return;
  try{await Wire.SendJson(ws,message,controlSendLock,sessionCancel.Token);}catch{}
 }
 async Task CheckForUpdate(){
  try{HealthInfo info=await Wire.Api<HealthInfo>(origin,"api/health",null,null,lifetime.Token);
   // Compared as a version number, so 0.10.0 counts as newer than 0.5.0. A version that does not
   // parse, such as one with a prerelease suffix, is not announced.
   if(info!=null&&Version.TryParse(info.version,out Version v)&&v>new Version(Wire.AppVersion))
    AppendChat("Cập nhật","Đã có phiên bản Remote Plus "+info.version+" mới trên máy chủ (hiện tại "+Wire.AppVersion+").",AiPalette.Amber,true);
  }catch{}
 }
 /// <summary>
 /// 52428800 bytes is 50 × 1024 × 1024. The file is read on the thread pool so the dialog-owning UI
 /// thread stays responsive.
 /// </summary>
 async Task SendFileToTech(){
  if(!inSession||accepted==null||sessionCancel==null)return;
  using(var dlg=new OpenFileDialog{Title="Chọn file gửi cho kỹ thuật viên (tối đa 50 MB)"}){
   if(dlg.ShowDialog(this)!=DialogResult.OK)return;
   FileInfo fi=new FileInfo(dlg.FileName);
   if(fi.Length>52428800L){MessageBox.Show(this,"File vượt quá giới hạn 50 MB.","Remote Plus",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
   sendFileBtn.Enabled=false;
   try{
    status.Text="Đang gửi file "+fi.Name+"...";
    byte[] bytes=await Task.Run(()=>File.ReadAllBytes(dlg.FileName));
    await Wire.UploadFile(origin,"api/sessions/"+accepted.Id+"/files",accepted.CustomerToken,fi.Name,bytes,sessionCancel.Token);
    // The size is shown in whole KB with a minimum of 1. For example, 500 bytes shows as 1 KB, and
    // 1500000 bytes shows as 1464 KB.
    AppendChat("Bạn","Đã gửi file: "+fi.Name+" ("+Math.Max(1,fi.Length/1024)+" KB)",AiPalette.CyanGlow,false);
    status.Text="Đã gửi file "+fi.Name+" thành công.";
   }catch(Exception ex){
    status.Text="Lỗi gửi file: "+ex.Message;
    AppendChat("Hệ thống","Lỗi gửi file: "+ex.Message,AiPalette.Rose,true);
   }finally{if(!IsDisposed&&inSession)sendFileBtn.Enabled=true;}
  }
 }
 /// <summary>
 /// The offer carries the file name in Sender, the file id in Text and an optional size in
 /// Data["size"]. When no name is given, "file.bin" is used.
 /// </summary>
 async Task HandleFileOffer(ControlMessage msg){
  if(IsDisposed||!inSession||accepted==null||sessionCancel==null)return;
  string name=string.IsNullOrEmpty(msg.Sender)?"file.bin":msg.Sender;
  string sizeStr="";
  long size=0;
  if(msg.Data!=null&&msg.Data.ContainsKey("size")&&long.TryParse(msg.Data["size"],out size)) sizeStr=" ("+Math.Max(1,size/1024)+" KB)";
  if(MessageBox.Show(this,"Kỹ thuật viên gửi file: "+name+sizeStr+"\r\n\r\nBạn có muốn lưu file này về máy không?","Nhận file từ kỹ thuật viên",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){
   AppendChat("Hệ thống","Bạn đã từ chối nhận file "+name+".",AiPalette.Muted,true);
   return;
  }
  using(var dlg=new SaveFileDialog{FileName=name,Title="Lưu file nhận từ kỹ thuật viên"}){
   if(dlg.ShowDialog(this)!=DialogResult.OK)return;
   try{
    status.Text="Đang tải file "+name+"...";
    // The whole file is downloaded into memory and then written in one call. A failure before the
    // write leaves no file behind.
    byte[] bytes=await Wire.DownloadFile(origin,"api/sessions/"+accepted.Id+"/files/"+msg.Text,accepted.CustomerToken,sessionCancel.Token);
    File.WriteAllBytes(dlg.FileName,bytes);
    AppendChat("Hệ thống","Đã lưu file: "+dlg.FileName,AiPalette.Emerald,true);
    status.Text="Đã lưu file "+name+" thành công.";
   }catch(Exception ex){
    status.Text="Lỗi tải file: "+ex.Message;
    AppendChat("Hệ thống","Lỗi tải file: "+ex.Message,AiPalette.Rose,true);
   }
  }
 }
 async Task CaptureAndSendScreenshot(){
  if(!inSession||accepted==null||sessionCancel==null)return;
  try{
   // VirtualScreen covers all monitors, and Left/Top can be negative when a monitor sits left of
   // or above the primary. Copying from (Left, Top) to (0, 0) places the whole desktop inside the
   // bitmap.
   Rectangle bounds=SystemInformation.VirtualScreen;
       byte[] bytes;
       using(Bitmap bmp=new Bitmap(bounds.Width,bounds.Height,System.Drawing.Imaging.PixelFormat.Format24bppRgb)){
        using(Graphics g=Graphics.FromImage(bmp)){
         g.CopyFromScreen(bounds.Left,bounds.Top,0,0,bounds.Size);
        }
        using(MemoryStream ms=new MemoryStream()){
         bmp.Save(ms,System.Drawing.Imaging.ImageFormat.Png);
         bytes=ms.ToArray();
        }
       }
       // The name has one-second resolution, so two captures within the same second get the same
       // name.
       string fileName="screenshot-"+DateTime.Now.ToString("HHmmss")+".png";
       await Wire.UploadFile(origin,"api/sessions/"+accepted.Id+"/files",accepted.CustomerToken,fileName,bytes,sessionCancel.Token);
       AppendChat("Hệ thống","Đã gửi ảnh chụp màn hình ("+fileName+").",AiPalette.CyanGlow,true);
  }catch(Exception ex){
   AppendChat("Hệ thống","Không chụp được màn hình: "+ex.Message,AiPalette.Rose,true);
  }
 }

 async Task SendChat(){
  // Chat is echoed locally before sending, so the line stays in the log even when SendControl
  // drops it.
  string text=chatInput.Text.Trim();if(text.Length==0||!inSession)return;
  chatInput.Clear();AppendChat("Bạn",text,AiPalette.CyanGlow,false);
  await SendControl(new ControlMessage{Type="chat",Text=text});
 }
 /// <summary>
 /// Screen sharing stops first, then the session is cancelled and the end request is sent, and only
 /// then does the form close. The button is disabled at the start so a double click cannot run this
 /// twice.
 /// </summary>
 async Task EndAndClose(){
  endBtn.Enabled=false;
  await StopScreenOnly(false);
  var s=sessionCancel;if(s!=null)try{s.Cancel();}catch{}
  await EndSessionOnServer();
  if(!IsDisposed)Close();
 }
 async Task CleanupSession(){
  await StopScreenOnly(false);
  // Both sources are disposed only after StopScreenOnly has cancelled the screen token.
  if(sessionCancel!=null){sessionCancel.Dispose();sessionCancel=null;}
  if(screenCancel!=null){screenCancel.Dispose();screenCancel=null;}
  // A join that failed keeps its "Không kết nối được" status and badge.
  bool joined=accepted!=null;
  // joined is captured before this call because EndSessionOnServer clears accepted.
  await EndSessionOnServer();
  inSession=false;
  if(!IsDisposed){toggleInputBtn.Visible=false;pauseScreen.Visible=false;chatInput.Enabled=sendBtn.Enabled=sendFileBtn.Enabled=false;
   if(joined){SetBadge("ĐÃ KẾT THÚC",AiPalette.Muted);status.Text="Phiên đã kết thúc. Bạn có thể đóng cửa sổ này.";}}
 }
 /// <summary>
 /// accepted is taken and cleared before the request is sent, so when EndAndClose and
 /// CleanupSession both run, only one end request goes out. CancellationToken.None lets the request
 /// go out even after the session token has been cancelled, and its errors are ignored.
 /// </summary>
 async Task EndSessionOnServer(){
  AcceptedSession a=accepted;accepted=null;
  if(a!=null){try{await Wire.Api<object>(origin,"api/sessions/"+a.Id+"/end",a.CustomerToken,new{},CancellationToken.None);}catch{}}
 }
 /// <summary>
 /// This is the synchronous teardown used by FormClosing. It cancels the tokens and disposes the
 /// tunnel without awaiting anything and without telling the server.
 /// </summary>
 void StopLocal(){screenDesired=false;var s=screenCancel;if(s!=null)try{s.Cancel();}catch{}var l=sessionCancel;if(l!=null)try{l.Cancel();}catch{}tunnel?.Dispose();tunnel=null;}
}
}
