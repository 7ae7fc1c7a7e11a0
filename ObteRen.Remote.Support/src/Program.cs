/*
 * Runs the client side of a remote support session. Wire holds two shared HTTP clients and the
 * helpers for JSON calls to a server origin, file upload and download, random tokens, six-digit
 * session keys and WebSocket messages. DesktopTunnel starts a local VNC server or viewer on a
 * loopback port and pipes that TCP stream through a session WebSocket by calling Wire.CopyTunnel.
 * When a policy is given, the bytes going from the WebSocket to the local socket pass through
 * RfbClientFilter. The filter parses them as an RFB client stream and drops input or clipboard
 * messages according to RfbPolicy. When input is revoked, the policy's event makes the filter emit
 * releases for keys and buttons still held. The remaining classes are plain data shapes read from
 * or written to JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObteRen.Remote
{
    public static class Wire
    {
        public const string DefaultOrigin="https://support-host.example/remote/",AppVersion="0.5.0";public const int ProtocolVersion=4;
        /// <summary>
        /// Used by Api. It has a 20-second timeout and does not follow redirects.
        /// </summary>
        private static readonly HttpClient Client;
        /// <summary>
        /// Used only for file upload and download. It has a longer 3-minute timeout so large bodies
        /// can finish, and it does not follow redirects either.
        /// </summary>
        private static readonly HttpClient TransferClient;
        static Wire()
        {
            Client=CreateClient();
            TransferClient=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(3)};
        }
        /// <summary>
        /// Any failure while reading the ServerUrl setting is swallowed, and so is any rejection by
        /// Origin (no trailing slash, query, or non-HTTPS). In each of these cases the built-in
        /// default origin is used instead.
        /// </summary>
        public static Uri ConfiguredOrigin()
        {
            try{string configured=System.Configuration.ConfigurationManager.AppSettings["ServerUrl"];
                if(!string.IsNullOrWhiteSpace(configured))return Origin(configured.Trim());}catch{}
            return Origin(DefaultOrigin);
        }
        static HttpClient CreateClient()
        {
            // Raises the process-wide connection limit to at least 16. It never lowers a higher
            // existing value.
            ServicePointManager.DefaultConnectionLimit=Math.Max(ServicePointManager.DefaultConnectionLimit,16);
            return new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(20)};
        }
        // Uploads a file as a plain HTTP body, bearer-authenticated; returns {FileId,Name,Size}.
        public static async Task<FileUploadResult> UploadFile(Uri origin,string path,string token,string fileName,byte[] data,CancellationToken ct)
        {
            // The path is resolved against the origin. Because Origin requires a trailing slash, a
            // relative path such as "api/x" lands under the origin's path, while a path starting
            // with "/" would replace that path.
            using(var req=new HttpRequestMessage(HttpMethod.Post,new Uri(origin,path))){
                if(!string.IsNullOrEmpty(token))req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
                // Header-safe copy of the file name.
                req.Headers.Add("X-File-Name",Uri.EscapeDataString(Path.GetFileName(fileName??"file.bin")));
                req.Content=new ByteArrayContent(data);req.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
                using(var res=await TransferClient.SendAsync(req,ct)){
                    string text=await res.Content.ReadAsStringAsync();
                    // On failure, the server's JSON "error" text becomes the exception message.
                    // The inner InvalidOperationException is rethrown as is. Any other exception
                    // while decoding (non-JSON body, missing key) falls back to a generic message
                    // that carries the status code.
                    if(!res.IsSuccessStatusCode){try{throw new InvalidOperationException(Convert.ToString(Decode<Dictionary<string,object>>(text)["error"]));}
                     catch(InvalidOperationException)
                    {throw;}
                     catch{ throw new InvalidOperationException("Lỗi gửi file ("+(int)res.StatusCode+")."); }}
                    // The success body must be JSON with FileId, Name and Size.
                    return Decode<FileUploadResult>(text);
                }
            }
        }
        // Plain HTTP download of a file.
        public static async Task<byte[]> DownloadFile(Uri origin,string path,string token,CancellationToken ct)
        {
            using(var req=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,path))){
                if(!string.IsNullOrEmpty(token))req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
                using(var res=await TransferClient.SendAsync(req,ct)){
                    // On failure the body is not read; only the status code is reported.
                    if(!res.IsSuccessStatusCode)throw new InvalidOperationException("Không tải được file ("+(int)res.StatusCode+").");
                    return await res.Content.ReadAsByteArrayAsync();
                }
            }
        }

        /// <summary>
        /// A new serializer is built on every call. JSON text is limited to 1 MiB and nesting depth
        /// to 24.
        /// </summary>
        public static JavaScriptSerializer Json()=>new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=24};
        public static string Encode(object value)=>Json().Serialize(value);
        public static T Decode<T>(string value)=>Json().Deserialize<T>(value);
        /// <summary>
        /// 32 random bytes give 44 Base64 characters ending in one '='. Trimming that leaves 43
        /// characters, and '+' and '/' become '-' and '_', which is exactly the shape IsToken
        /// accepts.
        /// </summary>
        public static string Token(){byte[] b=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(b);return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');}
        // Six-digit key drawn from a uniformly distributed random value.
        public static string RandomKey(){byte[] b=new byte[4];using(var rng=RandomNumberGenerator.Create()){uint value;do{rng.GetBytes(b);value=BitConverter.ToUInt32(b,0);}while(value>=4294800000u);return (100000+value%900000).ToString();}}
        /// <summary>
        /// Digits are kept, and dashes, spaces and tabs are ignored. Any other character rejects
        /// the whole input with an empty string, and so does a digit count other than six. For
        /// example "123-456" gives "123456", while "12a456" and "1234567" give "".
        /// </summary>
        public static string NormalizeKey(string input){if(string.IsNullOrWhiteSpace(input))return "";var sb=new StringBuilder(6);foreach(char c in input){if(c>='0'&&c<='9')sb.Append(c);else if(c!='-'&&c!=' '&&c!='\t')return "";}return sb.Length==6?sb.ToString():"";}
        /// <summary>
        /// For example "123456" becomes "123-456". Strings of any other length are returned
        /// unchanged, and null gives "".
        /// </summary>
        public static string FormatKey(string digits)=>digits==null?"":digits.Length!=6?digits:digits.Substring(0,3)+"-"+digits.Substring(3,3);
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as Base64. Null is hashed as the empty string.
        /// </summary>
        public static string Hash(string text){using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text??"")));}
        /// <summary>
        /// Differences are OR-ed together over the longer length, with the length mismatch folded
        /// in first. The loop therefore does not stop at the first differing byte, and strings of
        /// unequal length never compare equal.
        /// </summary>
        public static bool Equal(string a,string b){byte[] x=Encoding.UTF8.GetBytes(a??"");byte[] y=Encoding.UTF8.GetBytes(b??"");int d=x.Length^y.Length;for(int i=0;i<Math.Max(x.Length,y.Length);i++)d|=(i<x.Length?x[i]:0)^(i<y.Length?y[i]:0);return d==0;}
        /// <summary>
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits, not only the Base64URL
        /// alphabet.
        /// </summary>
        public static bool IsToken(string token)=>token!=null&&token.Length==43&&token.All(c=>char.IsLetterOrDigit(c)||c=='-'||c=='_');
        /// <summary>
        /// The "Bearer " prefix is matched case-sensitively with its single space. Anything else
        /// yields an empty string rather than null.
        /// </summary>
        public static string Bearer(string header)=>header!=null&&header.StartsWith("Bearer ",StringComparison.Ordinal)?header.Substring(7):"";
        /// <summary>
        /// The text is trimmed first, and the trimmed length must be between 1 and limit. Any
        /// control character, including a newline or tab inside the text, is rejected. The trimmed
        /// text is returned.
        /// </summary>
        public static string Limited(string text,int limit){text=(text??"").Trim();if(text.Length<1||text.Length>limit)throw new InvalidOperationException("Nội dung phải từ 1 đến "+limit+" ký tự.");foreach(char c in text)if(char.IsControl(c))throw new InvalidOperationException("Nội dung có ký tự không hợp lệ.");return text;}
        public static Uri Origin(string value,bool allowLocal=false)
        {
            var uri=new Uri(value,UriKind.Absolute);
            if(!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !uri.AbsolutePath.EndsWith("/"))
                throw new InvalidOperationException("Địa chỉ máy chủ không hợp lệ.");
            if(uri.Scheme!="https" && !(allowLocal && uri.IsLoopback && uri.Scheme=="http"))
                throw new InvalidOperationException("Kết nối máy chủ phải dùng HTTPS.");
            return uri;
        }
        public static async Task<T> Api<T>(Uri origin,string path,string token,object body,CancellationToken ct)
        {
            // A null body means GET; any body is serialized to JSON and sent as POST.
            var request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,new Uri(origin,path));
            if(!string.IsNullOrEmpty(token))request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
            if(body!=null)request.Content=new StringContent(Encode(body),Encoding.UTF8,"application/json");
            // Disposing the request also disposes its content. The response is read in full as
            // text before any status check.
            using(request)using(var response=await Client.SendAsync(request,ct))
            {
                string text=await response.Content.ReadAsStringAsync();
                if(!response.IsSuccessStatusCode)
                {
                    // The same error scheme as UploadFile: the server's "error" field if present,
                    // otherwise a generic message with the status code.
                    try{throw new InvalidOperationException(Convert.ToString(Decode<Dictionary<string,object>>(text)["error"]));}
                    catch(InvalidOperationException){throw;}
                    catch{ throw new InvalidOperationException("Máy chủ trả lỗi "+(int)response.StatusCode+"."); }
                }
                return Decode<T>(text);
            }
        }
        /// <summary>
        /// sendLock serializes callers, because a WebSocket allows only one send in flight at a
        /// time. If the socket is no longer open, the message is dropped silently instead of
        /// throwing.
        /// </summary>
        public static async Task SendJson(WebSocket ws,object value,SemaphoreSlim sendLock,CancellationToken ct)
        {
            byte[] bytes=Encoding.UTF8.GetBytes(Encode(value));
            await sendLock.WaitAsync(ct);
            try{ if(ws.State==WebSocketState.Open)await ws.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,ct); }
            finally{sendLock.Release();}
        }
        /// <summary>
        /// Returns null when the peer sends a close frame. Fragments are joined until EndOfMessage.
        /// </summary>
        public static async Task<string> ReceiveJson(WebSocket ws,CancellationToken ct)
        {
            using(var ms=new MemoryStream()){
                var buffer=new byte[8192];
                WebSocketReceiveResult result;
                do{
                    result=await ws.ReceiveAsync(new ArraySegment<byte>(buffer),ct);
                    if(result.MessageType==WebSocketMessageType.Close)return null;
                    // Only text frames are accepted on the control channel.
                    if(result.MessageType!=WebSocketMessageType.Text)throw new IOException("Invalid control frame.");
                    // Checked before writing, so a message is refused once its total exceeds 64
                    // KiB, even when split across many frames.
                    if(ms.Length+result.Count>65536)throw new IOException("Control message too large.");
                    if(result.Count>0)ms.Write(buffer,0,result.Count); }while(!result.EndOfMessage);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        // onBytes: optional per-direction byte counter.
        // trace: optional tracer for tunnel close events.
        public static async Task CopyTunnel(TcpClient tcp,ClientWebSocket ws,CancellationToken ct,Action<string> trace=null,RfbPolicy policy=null,Action<long> onBytes=null)
        {
            // The linked source lets the finally block stop both pumps without cancelling the
            // caller's token.
            using(var linked=CancellationTokenSource.CreateLinkedTokenSource(ct))
            using(var writeLock=new SemaphoreSlim(1,1))
            {
                var stream=tcp.GetStream();
                var filter=policy!=null?new RfbClientFilter(policy):null;
                Action onRevoke=null;
                if(policy!=null&&filter!=null)
                {
                    // Runs on the thread that revokes input. The packets are built and written under
                    // writeLock, so they land between whole messages of the filtered stream. The
                    // write is fire-and-forget, and a failure is dropped because the tunnel may
                    // already be closing.
                    onRevoke=delegate{
                        _=Task.Run(async delegate{try{await writeLock.WaitAsync(linked.Token);
                            try{byte[] rel=filter.BuildReleasePackets();if(rel.Length>0)await stream.WriteAsync(rel,0,rel.Length,linked.Token);}finally{writeLock.Release();}}catch{}});
                    };
                    policy.InputRevoked+=onRevoke;
                }
                // Pump from local TCP to WebSocket. Each read becomes one complete binary message.
                // A zero-byte read means the local side closed and ends this pump normally.
                var up=Task.Run(async delegate{var buffer=new byte[32768];for(;;){int n=await stream.ReadAsync(buffer,0,buffer.Length,linked.Token);if(n==0){if(trace!=null)trace("local TCP closed");break;}if(onBytes!=null)onBytes(n);await ws.SendAsync(new ArraySegment<byte>(buffer,0,n),WebSocketMessageType.Binary,true,linked.Token);}});
                // Filtering and its write take writeLock together because release packets from
                // onRevoke may be written to the same stream at the same time. A non-binary frame
                // throws, which ends the tunnel. A chunk that filters down to nothing writes
                // nothing and the loop keeps reading.
                var down=Task.Run(async delegate{var buffer=new byte[32768];for(;;){var result=await ws.ReceiveAsync(new ArraySegment<byte>(buffer),linked.Token);if(result.MessageType==WebSocketMessageType.Close){if(trace!=null)trace("remote WebSocket closed: "+result.CloseStatus);break;}if(result.MessageType!=WebSocketMessageType.Binary)throw new IOException("Invalid tunnel frame.");if(result.Count>0){if(onBytes!=null)onBytes(result.Count);if(filter!=null){await writeLock.WaitAsync(linked.Token);try{byte[] filtered=filter.Process(buffer,0,result.Count);if(filtered.Length>0)await stream.WriteAsync(filtered,0,filtered.Length,linked.Token);}finally{writeLock.Release();}}else{await stream.WriteAsync(buffer,0,result.Count,linked.Token);}}}});
                // The outer await waits for whichever pump ends first. The inner await rethrows
                // that pump's exception, if it had one.
                try{await await Task.WhenAny(up,down);}
                finally
                {
                    // Unsubscribed first so a later revocation does not queue writes to a closed
                    // stream.
                    if(policy!=null&&onRevoke!=null)policy.InputRevoked-=onRevoke;
                    // Aborting the socket and closing TCP make the other pump's pending read fail.
                    // WhenAll then waits for both pumps and discards their exceptions.
                    linked.Cancel();ws.Abort();tcp.Close();
                    try{await Task.WhenAll(up,down);}catch{}
                }
            }
        }
        /// <summary>
        /// https maps to wss and anything else to ws. Path and query are kept from the resolved
        /// URI.
        /// </summary>
        public static Uri WebSocketUri(Uri origin,string path)
        {var u=new UriBuilder(new Uri(origin,path));u.Scheme=origin.Scheme=="https"?"wss":"ws";return u.Uri;}
    }

    /// <summary>
    /// One run of the screen tunnel. The customer's side (share) starts the VNC server named in
    /// App.config on a free loopback port, connects to it and carries its stream over the
    /// session's customer tunnel socket. The technician's side listens on a free loopback port,
    /// opens the technician tunnel socket with its ticket, starts the configured viewer on that
    /// port and carries the viewer's stream until the viewer closes.
    /// </summary>
    public sealed class DesktopTunnel : IDisposable
    {
        /// <summary>
        /// Linked to the token passed to the constructor. Dispose cancels it, which ends Run.
        /// </summary>
        private readonly CancellationTokenSource cancel;
        private readonly object traceGate=new object();
        private Process process;
        /// <summary>
        /// Summed over both directions by the onBytes callback. Interlocked is used because the two
        /// pumps add to it from different threads.
        /// </summary>
        private long bytes;
        public long BytesTransferred=>Interlocked.Read(ref bytes);
        public string TraceFile{get;}
        public DesktopTunnel(CancellationToken ct)
        {
            cancel=CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One log per run under the temp folder. The millisecond timestamp plus six GUID hex
            // characters keep runs started at the same moment apart.
            TraceFile=Path.Combine(Path.GetTempPath(),"ObteRen.Remote","tunnel-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".log");
        }
        /// <summary>
        /// Returns when the tunnel ends. onConnected fires only after both the local TCP connection
        /// and the WebSocket are up, just before copying starts.
        /// </summary>
        public async Task Run(Uri origin,string sessionId,string token,bool share,Action onConnected,bool viewer,bool elevated,RfbPolicy policy)
        {
            var ct=cancel.Token;
            using(var ws=new ClientWebSocket())
            {
                // The session token travels in the upgrade request's Authorization header.
                ws.Options.SetRequestHeader("Authorization","Bearer "+token);
                ws.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);
                TcpClient tcp;
                if(share)
                {
                    // Binding port 0 lets the OS pick a free loopback port. The probe is stopped
                    // right away so the VNC server can bind that port itself.
                    var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
                    Start("VncServer","VncServerArgs",port,elevated);
                    // The VNC server is reached before the WebSocket opens, so the customer tunnel
                    // is only joined once local screen data can flow.
                    tcp=await ConnectLocal(port,ct);
                    Trace("VNC server reached on port "+port);
                    await ws.ConnectAsync(Wire.WebSocketUri(origin,"api/sessions/"+sessionId+"/tunnel/customer"),ct);
                }
                else
                {
                    var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
                    try
                    {
                        // On this side the WebSocket is opened first, and the viewer is started
                        // only after it succeeds.
                        await ws.ConnectAsync(Wire.WebSocketUri(origin,"api/sessions/"+sessionId+"/tunnel/technician"),ct);
                        int port=((IPEndPoint)listener.LocalEndpoint).Port;
                        // When viewer is false, no program is started and the listener waits for
                        // any local client to connect to the port.
                        if(viewer)Start("VncViewer","VncViewerArgs",port,false);
                        var accept=listener.AcceptTcpClientAsync();
                        // The wait ends early when the viewer quits before it connects.
                        while(!accept.IsCompleted)
                        {
                            if(process!=null&&process.HasExited)throw new InvalidOperationException("Viewer đã thoát trước khi kết nối.");
                            // Polls every 250 ms so a viewer that exits early, or a cancellation,
                            // is noticed while the accept is still pending.
                            await Task.WhenAny(accept,Task.Delay(250,ct));ct.ThrowIfCancellationRequested();
                        }
                        tcp=await accept;
                        Trace("viewer connected on port "+port);
                    }
                    finally{listener.Stop();}
                }
                onConnected?.Invoke();
                await Wire.CopyTunnel(tcp,ws,ct,Trace,policy,n=>Interlocked.Add(ref bytes,n));
            }
        }
        private void Start(string fileKey,string argsKey,int port,bool elevated)
        {
            string file=System.Configuration.ConfigurationManager.AppSettings[fileKey];
            if(string.IsNullOrWhiteSpace(file))throw new InvalidOperationException("Chưa cấu hình "+fileKey+".");
            // The arguments setting is a format string whose {0} becomes the port. If it is
            // missing, "{0}" alone is used, so port 5901 yields the argument "5901".
            string args=string.Format(System.Configuration.ConfigurationManager.AppSettings[argsKey]??"{0}",port);
            // runas is Windows' elevation (UAC) prompt, which needs the shell to start the program.
            var info=new ProcessStartInfo(file,args){UseShellExecute=elevated};
            if(elevated)info.Verb="runas";
            Trace("start "+file+" "+args+(elevated?" (runas)":""));
            // Kept so ConnectLocal and Run can detect an early exit and Dispose can kill the
            // program.
            process=Process.Start(info);
        }
        /// <summary>
        /// Retries every 200 ms. It gives up once 15 seconds pass or the started server has already
        /// exited. Only the delay observes ct; each connect attempt does not.
        /// </summary>
        private async Task<TcpClient> ConnectLocal(int port,CancellationToken ct)
        {
            // The server needs a moment to listen; it gets 15 s unless it exits first.
            for(var until=DateTime.UtcNow.AddSeconds(15);;)
            {
                var tcp=new TcpClient();
                try{await tcp.ConnectAsync(IPAddress.Loopback,port);return tcp;}
                catch(SocketException){tcp.Close();if(DateTime.UtcNow>until||(process!=null&&process.HasExited))throw new InvalidOperationException("Không kết nối được VNC server.");}
                await Task.Delay(200,ct);
            }
        }
        private void Trace(string line)
        {
            // The lock serializes appends coming from both pump threads. Any I/O error is ignored
            // so tracing never breaks the tunnel.
            lock(traceGate){try{Directory.CreateDirectory(Path.GetDirectoryName(TraceFile));File.AppendAllText(TraceFile,DateTime.Now.ToString("HH:mm:ss.fff")+" "+line+Environment.NewLine);}catch{}}
        }
        public void Dispose()
        {
            // Cancelling ends any Run in progress. The started program is then killed if it is
            // still running.
            try{cancel.Cancel();}catch{}
            var p=process;process=null;
            if(p!=null){try{if(!p.HasExited)p.Kill();}catch{}p.Dispose();}
        }
    }

    /// <summary>
    /// Plain data shapes filled and written by JavaScriptSerializer. Property names must match the
    /// JSON keys as written.
    /// </summary>
    public sealed class Bootstrap{public string BaseUrl{get;set;} public string Invitation{get;set;}}
    public sealed class SessionInfo
        { public string Id{get;set;} public string SessionKey{get;set;} public string Label{get;set;} public string Technician{get;set;} public string State{get;set;} public string ExpiresUtc{get;set;} public bool Consent{get;set;} public bool CustomerReady{get;set;} public bool ControlReady{get;set;} public bool ScreenActive{get;set;} public bool ClipboardAllowed{get;set;} public string MachineName{get;set;} }
    public sealed class CreatedSession
        { public string Id{get;set;} public string SessionKey{get;set;} public string Link{get;set;} public string ExpiresUtc{get;set;} }
    public sealed class KeyLookupResult
        { public string Invitation{get;set;} public string Technician{get;set;} public string Label{get;set;} public string DownloadPath{get;set;} }
    public sealed class AcceptedSession
        { public string Id{get;set;} public string SessionKey{get;set;} public string CustomerToken{get;set;} public bool ManagedTunnel{get;set;} public string Technician{get;set;} }
    public sealed class AttachTicket
        { public string Ticket{get;set;} public bool ManagedTunnel{get;set;} public bool ClipboardAllowed{get;set;} }
    public sealed class ControlMessage
{ public string Type{get;set;} public string From{get;set;} public string Sender{get;set;} public string Text{get;set;} public string Scope{get;set;} public bool Granted{get;set;} public bool Active{get;set;} public string Utc{get;set;} public Dictionary<string,string> Data{get;set;} }
    public sealed class ApiError : Exception
    {
        /// <summary>
        /// Holds the HTTP status code alongside the message.
        /// </summary>
        public int Status;
        public ApiError(int status,string message):base(message){Status=status;}
    }
    public sealed class FileUploadResult { public string FileId{get;set;} public string Name{get;set;} public long Size{get;set;} }
    public sealed class HealthInfo{public string status{get;set;} public string version{get;set;} public int protocol{get;set;}}

    // Live-updatable gate. Revoking input raises InputRevoked so held
    // keys/buttons can be released.
    public sealed class RfbPolicy
    {
        /// <summary>
        /// Volatile because the flags are written by the UI or control side and read by the filter
        /// on a pump thread.
        /// </summary>
        private volatile bool allowInput=true,allowClipboard=true;
        /// <summary>
        /// The event fires only on a true-to-false change, and it runs synchronously on the thread
        /// that sets the property.
        /// </summary>
        public bool AllowInput{get{return allowInput;}set{bool was=allowInput;allowInput=value;if(was&&!value)InputRevoked?.Invoke();}}
        public bool AllowClipboard{get{return allowClipboard;}set{allowClipboard=value;}}
        public event Action InputRevoked;
    }

    // Client->server RFB stream parser that filters input and clipboard
    // messages according to the policy.
    public sealed class RfbClientFilter
    {
        /// <summary>
        /// Stages of the client-to-server RFB stream in order: a 12-byte version, a 1-byte security
        /// type, a 16-byte VNC auth response (type 2 only), a 1-byte ClientInit, then client
        /// messages.
        /// </summary>
        private enum Stage{Version,SecurityType,AuthResponse,ClientInit,Messages,Passthrough}
        private readonly RfbPolicy policy;
        /// <summary>
        /// Bytes that do not yet form a whole message or handshake step. They are carried over to
        /// the next Process call.
        /// </summary>
        private readonly List<byte> buf=new List<byte>(4096);
        /// <summary>
        /// The last forwarded pointer state, used to build a button release at the same position.
        /// </summary>
        private byte lastButtons;private ushort lastX,lastY;
        /// <summary>
        /// skipBytes counts the clipboard body bytes still to come, and skipForward says whether
        /// they are forwarded or dropped. releasePending marks a release requested in the middle of
        /// a forwarded body.
        /// </summary>
        private Stage stage=Stage.Version;private int skipBytes;private bool skipForward,releasePending;
        // Guards held-key/button state against concurrent release requests.
        private readonly object stateGate=new object();
        private readonly HashSet<uint> heldKeys=new HashSet<uint>();
        public RfbClientFilter(RfbPolicy p){policy=p??new RfbPolicy();}
        /// <summary>
        /// Each held key becomes an 8-byte key-up: 4, down flag 0, two padding bytes, then the
        /// 4-byte key. For example, key 0x0000FF0D gives 04 00 00 00 00 00 FF 0D. Pressed buttons
        /// become one 6-byte pointer event with mask 0 at the last position. While a forwarded
        /// clipboard body is still arriving the result is empty, and Process adds the packets
        /// right after the body.
        /// </summary>
        public byte[] BuildReleasePackets()
        {
            lock(stateGate)
            {
                // Inserting packets inside a forwarded clipboard body would corrupt it, so the
                // release is deferred.
                if(skipBytes>0&&skipForward){releasePending=true;return new byte[0];}
                if(heldKeys.Count==0&&lastButtons==0)return new byte[0];
                var o=new List<byte>(heldKeys.Count*8+6);
                foreach(uint key in heldKeys){o.Add(4);o.Add(0);o.Add(0);o.Add(0);o.Add((byte)(key>>24));o.Add((byte)(key>>16));o.Add((byte)(key>>8));o.Add((byte)key);}
                heldKeys.Clear();
                // The pointer event has type 5 and button mask 0, followed by X and Y big-endian.
                // For example lastX 300 gives the bytes 01 2C.
                if(lastButtons!=0){o.Add(5);o.Add(0);o.Add((byte)(lastX>>8));o.Add((byte)lastX);o.Add((byte)(lastY>>8));o.Add((byte)lastY);lastButtons=0;}
                return o.ToArray();
            }
        }
        /// <summary>
        /// Appends the chunk to buf, consumes as many whole messages as are available and returns
        /// the bytes to forward. Callers in CopyTunnel hold writeLock around it and around
        /// BuildReleasePackets' caller.
        /// </summary>
        public byte[] Process(byte[] data,int offset,int count)
        {
            if(count<=0)return new byte[0];
            if(stage==Stage.Passthrough){var raw=new byte[count];Buffer.BlockCopy(data,offset,raw,0,count);return raw;}
            var o=new List<byte>(count);
            for(int k=0;k<count;k++)buf.Add(data[offset+k]);
            int consumed=0;
            while(consumed<buf.Count)
            {
                // A clipboard body may span many chunks, so it is consumed as it arrives. Once the
                // body ends, any deferred release is appended right after it.
                if(skipBytes>0){int n=Math.Min(skipBytes,buf.Count-consumed);if(skipForward)for(int k=0;k<n;k++)o.Add(buf[consumed+k]);consumed+=n;skipBytes-=n;if(skipBytes==0&&releasePending){releasePending=false;o.AddRange(BuildReleasePackets());}continue;}
                int avail=buf.Count-consumed;
                // The version string is forwarded unchanged once all 12 bytes are present.
                if(stage==Stage.Version){if(avail<12)break;for(int k=0;k<12;k++)o.Add(buf[consumed+k]);consumed+=12;stage=Stage.SecurityType;continue;}
                // Only types 1 (none) and 2 (VNC auth) are understood. Any other byte throws,
                // which ends the tunnel.
                if(stage==Stage.SecurityType){byte t=buf[consumed];if(t!=1&&t!=2)throw new IOException("Unsupported RFB security type.");o.Add(t);consumed++;if(t==1)stage=Stage.ClientInit;else stage=Stage.AuthResponse;continue;}
                if(stage==Stage.AuthResponse){if(avail<16)break;for(int k=0;k<16;k++)o.Add(buf[consumed+k]);consumed+=16;stage=Stage.ClientInit;continue;}
                if(stage==Stage.ClientInit){o.Add(buf[consumed]);consumed++;stage=Stage.Messages;continue;}
                if(stage==Stage.Messages)
                {
                    byte mt=buf[consumed];
                    // Type 0 has a fixed 20 bytes. Type 2 has a 4-byte header whose bytes 2 and 3
                    // give the count of 4-byte encodings, so a count of 3 needs 16 bytes. Type 3
                    // has a fixed 10 bytes.
                    if(mt==0){if(avail<20)break;for(int k=0;k<20;k++)o.Add(buf[consumed+k]);consumed+=20;continue;}
                    if(mt==2){if(avail<4)break;int nEnc=(buf[consumed+2]<<8)|buf[consumed+3];int need=4+nEnc*4;if(avail<need)break;for(int k=0;k<need;k++)o.Add(buf[consumed+k]);consumed+=need;continue;}
                    if(mt==3){if(avail<10)break;for(int k=0;k<10;k++)o.Add(buf[consumed+k]);consumed+=10;continue;}
                    if(mt==4)
                    {
                        if(avail<8)break;
                        // When input is disallowed, the 8-byte key event is consumed and dropped,
                        // and held-key tracking is left as it is.
                        if(policy.AllowInput)
                        {
                            bool down=buf[consumed+1]!=0;uint key=((uint)buf[consumed+4]<<24)|((uint)buf[consumed+5]<<16)|((uint)buf[consumed+6]<<8)|buf[consumed+7];
                            // A key-down adds the key and a key-up removes it, so a later release
                            // covers only keys still down.
                            lock(stateGate){if(down)heldKeys.Add(key);else heldKeys.Remove(key);}
                            for(int k=0;k<8;k++)o.Add(buf[consumed+k]);
                        }
                        consumed+=8;continue;
                    }
                    if(mt==5)
                    {
                        if(avail<6)break;
                        if(policy.AllowInput)
                        {
                            // Every forwarded pointer event overwrites the stored buttons and
                            // position, so a zero mask clears the need for a button release.
                            lock(stateGate){lastButtons=buf[consumed+1];lastX=(ushort)((buf[consumed+2]<<8)|buf[consumed+3]);lastY=(ushort)((buf[consumed+4]<<8)|buf[consumed+5]);}
                            for(int k=0;k<6;k++)o.Add(buf[consumed+k]);
                        }
                        consumed+=6;continue;
                    }
                    if(mt==6)
                    {
                        if(avail<8)break;
                        uint length=((uint)buf[consumed+4]<<24)|((uint)buf[consumed+5]<<16)|((uint)buf[consumed+6]<<8)|buf[consumed+7];
                        // The body length is a 32-bit big-endian value, capped at 16 MiB (16777216
                        // bytes).
                        if(length>16777216u)throw new IOException("Clipboard payload exceeds 16 MiB limit.");
                        bool allowed=policy.AllowClipboard;
                        if(allowed)for(int k=0;k<8;k++)o.Add(buf[consumed+k]);
                        // The header is forwarded only when clipboard is allowed. The body is then
                        // forwarded or dropped to match by the skip branch at the top of the loop.
                        consumed+=8;skipBytes=(int)length;skipForward=allowed;continue;
                    }
                    // Unknown client message type: its length cannot be
                    // determined, so the stream cannot be filtered further.
                    throw new IOException("Unsupported RFB client message type.");
                }
                // Any stage not handled above forwards all buffered bytes as they are.
                for(int k=consumed;k<buf.Count;k++)o.Add(buf[k]);consumed=buf.Count;
            }
            // Bytes of an incomplete message stay at the front of buf for the next call.
            if(consumed>0)buf.RemoveRange(0,consumed);
            return o.ToArray();
        }
    }

    public sealed class TechAccount{public string Username{get;set;} public string DisplayName{get;set;} public string Email{get;set;} public string Role{get;set;} public string Salt{get;set;} public string PasswordHash{get;set;} public bool Active{get;set;}}
    /// <summary>
    /// The same fields as TechAccount without Salt and PasswordHash.
    /// </summary>
    public sealed class TechAccountInfo{public string Username{get;set;} public string DisplayName{get;set;} public string Email{get;set;} public string Role{get;set;} public bool Active{get;set;}}
    public sealed class AuthResult{public string Token{get;set;} public string Username{get;set;} public string DisplayName{get;set;} public string Role{get;set;}}
    public sealed class SessionHistoryItem{public string Id{get;set;} public string SessionKey{get;set;} public string Label{get;set;} public string Technician{get;set;} public string MachineName{get;set;} public string StartedUtc{get;set;} public string EndedUtc{get;set;} public int DurationSec{get;set;} public string Reason{get;set;} public int ChatCount{get;set;} public int FileCount{get;set;}}
}
