using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObteRen.Remote.Tests
{
    /// <summary>
    /// The stand-in server for the tests that talk to it. One that already answers is used and left
    /// running; else stubs/server/start.sh starts one on a copy of accounts.json (the tests change and
    /// reset passwords), and it is stopped when those tests end.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly Process started;

        public Server()
        {
            if (Answers(Wire.ConfiguredOrigin())) { return; }
            string accounts = Path.Combine(Path.GetTempPath(), "remoteplus-tests", Guid.NewGuid().ToString("N"), "accounts.json");
            Directory.CreateDirectory(Path.GetDirectoryName(accounts));
            File.Copy(Path.Combine(Pair.Repo(), "stubs", "server", "accounts.json"), accounts);
            started = Process.Start(new ProcessStartInfo("bash", "stubs/server/start.sh --AccountsFile \"" + accounts + "\"") { WorkingDirectory = Pair.Repo(), UseShellExecute = false });
            for (int i = 0; !Answers(Wire.ConfiguredOrigin()); i++)
            {
                if (started.HasExited || i > 300) { throw new InvalidOperationException("The stand-in server did not start."); }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Whether a server answers api/health at the origin.
        /// </summary>
        public static bool Answers(Uri origin) => Task.Run(async () =>
        {
            try { return await Wire.Api<HealthInfo>(origin, "api/health", null, null, CancellationToken.None) != null; } catch { return false; }
        }).Result;

        public void Dispose()
        {
            if (started == null) { return; }
            started.Kill();
            started.WaitForExit();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerTests : ICollectionFixture<Server> { }
}
