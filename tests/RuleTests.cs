/*
 * Tests the client-to-server RFB filter, key and origin parsing, and calls against a running
 * server. The filter tests push byte runs through Process and check what it forwards: handshake
 * bytes pass, split messages are held until whole, blocked input is dropped, and revoking input
 * produces release packets. The policy is changed mid-stream to show when it is read. The API
 * tests share the Server collection fixture, so a server answers at the configured origin before
 * they run.
 */
extern alias customer;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using SupportForm = customer::ObteRen.Remote.SupportForm;

namespace ObteRen.Remote.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: RFB filtering, keys, the server address and API errors.
    /// </summary>
    public class RfbClientFilterTests
    {
        /// <summary>
        /// Version string, then security type 1 and the shared-desktop byte of ClientInit.
        /// </summary>
        private static readonly byte[] Handshake = "RFB 003.008\n".Select(c => (byte)c).Concat(new byte[] { 1, 1 }).ToArray();
        /// <summary>
        /// KeyEvent: down flag 1, two padding bytes, then a four-byte key.
        /// </summary>
        private static readonly byte[] KeyDown = { 4, 1, 0, 0, 0, 0, 0xFF, 0x0D };
        /// <summary>
        /// PointerEvent: button mask 1 at x 10, y 20.
        /// </summary>
        private static readonly byte[] Pointer = { 5, 1, 0, 10, 0, 20 };

        /// <summary>
        /// Feeds the whole handshake and expects it back unchanged, so the returned filter parses
        /// normal messages.
        /// </summary>
        private static RfbClientFilter Ready(RfbPolicy policy)
        {
            var filter = new RfbClientFilter(policy);
            Assert.Equal(Handshake, filter.Process(Handshake, 0, Handshake.Length));
            return filter;
        }

        [Fact]
        public void HandshakeStagesPassThroughAndVncAuthTakesItsResponse()
        {
            var filter = new RfbClientFilter(new RfbPolicy());
            var version = Handshake.Take(12).ToArray();
            // With security type 2, the 16-byte response and the ClientInit byte are passed
            // through, and the key event after them is forwarded in the same call.
            var withAuth = version.Concat(new byte[] { 2 }).Concat(new byte[16]).Concat(new byte[] { 1 }).Concat(KeyDown).ToArray();
            Assert.Equal(withAuth, filter.Process(withAuth, 0, withAuth.Length));
            var other = new RfbClientFilter(new RfbPolicy());
            // Security type 16 is refused with an IOException.
            var bad = version.Concat(new byte[] { 16 }).ToArray();
            Assert.Throws<IOException>(() => other.Process(bad, 0, bad.Length));
        }

        [Fact]
        public void SplitMessagesAreHeldUntilWhole()
        {
            var filter = Ready(new RfbPolicy());
            // SetEncodings: 4-byte header with count 2, then two 4-byte encodings, 12 bytes in
            // all.
            var encodings = new byte[] { 2, 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 7 };
            // Only 5 of 12 bytes have arrived, so nothing is released until the remaining 7 come.
            Assert.Empty(filter.Process(encodings, 0, 5));
            Assert.Equal(encodings, filter.Process(encodings, 5, 7));
            Assert.Empty(filter.Process(KeyDown, 0, 3));
            Assert.Equal(KeyDown, filter.Process(KeyDown, 3, 5));
        }

        [Fact]
        public void BlockedInputIsDroppedAndRevokingReleasesHeldKeysAndButtons()
        {
            var policy = new RfbPolicy();
            var filter = Ready(policy);
            Assert.Equal(KeyDown.Concat(Pointer), filter.Process(KeyDown.Concat(Pointer).ToArray(), 0, 14));
            byte[] released = null;
            // The release is built inside the revoke event, so it reflects what is held at that
            // moment.
            policy.InputRevoked += () => released = filter.BuildReleasePackets();
            policy.AllowInput = false;
            // The same key with down flag 0 and the pointer with mask 0 at its last position.
            Assert.Equal(new byte[] { 4, 0, 0, 0, 0, 0, 0xFF, 0x0D, 5, 0, 0, 10, 0, 20 }, released);
            var update = new byte[] { 3, 0, 0, 0, 0, 0, 1, 0, 1, 0 };
            // With input off, the key and pointer events are dropped and only the framebuffer
            // update request gets through.
            Assert.Equal(update, filter.Process(KeyDown.Concat(Pointer).Concat(update).ToArray(), 0, 24));
            // The dropped events were not recorded as held, so there is nothing left to release.
            Assert.Empty(filter.BuildReleasePackets());
            // Revoked while an allowed clipboard body is still arriving, the key is released after the body.
            policy.AllowInput = true;
            // ClientCutText: 3 padding bytes, a 4-byte length of 2, then the body.
            var cut = new byte[] { 6, 0, 0, 0, 0, 0, 0, 2, (byte)'h', (byte)'i' };
            // Of the 18 bytes, 17 are given: the key, the 8-byte header and the first body byte go
            // out at once without waiting for the rest of the body.
            Assert.Equal(KeyDown.Concat(cut.Take(9)), filter.Process(KeyDown.Concat(cut).ToArray(), 0, 17));
            policy.AllowInput = false;
            // Mid-body the event yields an empty release, since a key event cannot be put inside
            // the clipboard body.
            Assert.Empty(released);
            // The last body byte completes the message, and the deferred key release follows it.
            Assert.Equal(new byte[] { (byte)'i', 4, 0, 0, 0, 0, 0, 0xFF, 0x0D }, filter.Process(cut, 9, 1));
        }

        [Fact]
        public void ClipboardFollowsThePolicyReadAtItsHeaderAcrossReads()
        {
            var policy = new RfbPolicy { AllowClipboard = false };
            var filter = Ready(policy);
            var cut = new byte[] { 6, 0, 0, 0, 0, 0, 0, 5, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o' };
            // Blocked at its header, the first 10 bytes are swallowed.
            Assert.Empty(filter.Process(cut, 0, 10));
            policy.AllowClipboard = true;
            // Allowing the clipboard now does not revive the body already being dropped: its last
            // 3 bytes vanish and only the following key event is forwarded.
            Assert.Equal(KeyDown, filter.Process(cut.Skip(10).Concat(KeyDown).ToArray(), 0, 11));
            Assert.Equal(cut, filter.Process(cut, 0, cut.Length));
            // Length bytes 1, 0, 0, 1 read as 16,777,217, which the filter refuses.
            var huge = new byte[] { 6, 0, 0, 0, 1, 0, 0, 1 };
            Assert.Throws<IOException>(() => filter.Process(huge, 0, 8));
        }

        [Fact]
        public void UnknownMessageTypeStopsTheFilter()
        {
            var filter = Ready(new RfbPolicy());
            Assert.Throws<IOException>(() => filter.Process(new byte[] { 150, 0, 0, 0 }, 0, 4));
        }
    }

    public class KeyAndOriginTests
    {
        /// <summary>
        /// Reaches the private static key parser of the customer program by reflection.
        /// </summary>
        private static string StartupKey(string argument) =>
            (string)typeof(SupportForm).GetMethod("ExtractStartupKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { argument });

        [Fact]
        public void KeysAreNormalisedFromTypedTextAndLinks()
        {
            // Spaces, dashes and tabs are removed; five digits or a dot give an empty key.
            Assert.Equal("123456", Wire.NormalizeKey(" 12-34 56\t"));
            Assert.Equal("", Wire.NormalizeKey("12345"));
            Assert.Equal("", Wire.NormalizeKey("123.456"));
            Assert.Equal("123456", StartupKey("123-456"));
            // Scheme and host match regardless of case, and the key is taken from the key
            // parameter alone.
            Assert.Equal("654321", StartupKey("OBTEREN-REMOTE://join?key=654-321&src=mail"));
            Assert.Equal("", StartupKey("obteren-remote://join?id=654321"));
            Assert.Equal("", StartupKey("https://x/?key=654321"));
            // A six-digit key gets a dash after three digits; other lengths are returned as given.
            Assert.Equal("123-456", Wire.FormatKey("123456"));
            Assert.Equal("12345", Wire.FormatKey("12345"));
        }

        [Fact]
        public void OriginNeedsHttpsAndATrailingSlash()
        {
            // The trailing slash lets relative paths resolve below /remote/ rather than replacing
            // its last segment.
            Assert.Equal("https://localhost:8443/remote/api", new Uri(Wire.Origin("https://localhost:8443/remote/"), "api").ToString());
            Assert.Throws<InvalidOperationException>(() => Wire.Origin("https://localhost:8443/remote"));
            Assert.Throws<InvalidOperationException>(() => Wire.Origin("https://localhost/remote/?a=1"));
            Assert.Throws<InvalidOperationException>(() => Wire.Origin("https://user:pw@localhost/remote/"));
            Assert.Throws<InvalidOperationException>(() => Wire.Origin("http://localhost/remote/"));
            // Plain http passes only with allowLocal and, as the next line shows, not for a
            // non-local host.
            Assert.Equal("http", Wire.Origin("http://localhost/remote/", allowLocal: true).Scheme);
            Assert.Throws<InvalidOperationException>(() => Wire.Origin("http://example.com/remote/", allowLocal: true));
            // The https origin maps to wss, keeping port and path.
            Assert.Equal("wss://localhost:8443/remote/api/x", Wire.WebSocketUri(Wire.Origin("https://localhost:8443/remote/"), "api/x").ToString());
        }
    }

    /// <summary>
    /// The Server fixture makes sure a server answers before these tests run.
    /// </summary>
    [Collection("Server")]
    public class ApiTests
    {
        private static readonly Uri Origin = Wire.ConfiguredOrigin();

        [Fact]
        public async Task ErrorsCarryTheServersTextOrTheStatus()
        {
            // An unknown key brings the server's own error text back as the exception message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Wire.Api<object>(Origin, "api/keys/lookup", null, new { key = "000000" }, CancellationToken.None));
            Assert.Equal("Mã hỗ trợ không tồn tại hoặc đã hết hạn.", error.Message);
            // Where the server gives no text, the message carries the status code.
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => Wire.Api<object>(Origin, "api/no-such-call", null, null, CancellationToken.None));
            Assert.Equal("Máy chủ trả lỗi 404.", error.Message);
        }

        [Fact]
        public async Task ControlMessagesOverTheLimitAreRefused()
        {
            var joined = await Wire.Api<AcceptedSession>(Origin, "api/queue/join", null, new { label = "limit", machine = "test", protocol = 4 }, CancellationToken.None);
            using (var customerWs = new ClientWebSocket())
            using (var techWs = new ClientWebSocket())
            {
                customerWs.Options.SetRequestHeader("Authorization", "Bearer " + joined.CustomerToken);
                // The technician side authenticates with the master key, the customer side with
                // the token from joining.
                techWs.Options.SetRequestHeader("Authorization", "Bearer " + Pair.MasterKey);
                await customerWs.ConnectAsync(Wire.WebSocketUri(Origin, "api/sessions/" + joined.Id + "/control/customer"), CancellationToken.None);
                await techWs.ConnectAsync(Wire.WebSocketUri(Origin, "api/sessions/" + joined.Id + "/control/technician"), CancellationToken.None);
                var sendLock = new SemaphoreSlim(1, 1);
                await Wire.SendJson(customerWs, new ControlMessage { Type = "chat", Text = "ok" }, sendLock, CancellationToken.None);
                // The relay labels the message with the sender's side.
                Assert.Equal("customer", Wire.Decode<ControlMessage>(await Wire.ReceiveJson(techWs, CancellationToken.None)).From);
                // A 70,000-character text exceeds the limit, and the failure shows up as the
                // technician's receive throwing.
                await Wire.SendJson(customerWs, new ControlMessage { Type = "chat", Text = new string('x', 70000) }, sendLock, CancellationToken.None);
                var error = await Assert.ThrowsAsync<IOException>(() => Wire.ReceiveJson(techWs, CancellationToken.None));
                Assert.Equal("Control message too large.", error.Message);
            }
            // Ends the session with the customer token.
            await Wire.Api<object>(Origin, "api/sessions/" + joined.Id + "/end", joined.CustomerToken, new { }, CancellationToken.None);
        }
    }
}
