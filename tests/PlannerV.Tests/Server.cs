/*
 * Starts the stub Python server from the stubs folder on a free loopback port with the test key,
 * waits for its first output line, and points PLANNERV_SITE at it. xUnit shares one instance
 * across the server collection and kills the process on dispose. The class also builds Books wired
 * to the test key and runs window code through a queue on one STA thread. Test parallelism is off
 * for the whole assembly, since the environment variable and the UI thread are shared by the whole
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlannerV.Tests
{
    // 시험마다 쓰는 대역 서버(stubs/plannerv_server.py) — 빈 포트에 띄우고 PLANNERV_SITE 를 그리로 돌린다.
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// The stub receives Key and Name joined as Key=Name.
        /// </summary>
        public const string Key = "pvk_0123456789abcdef0123456789abcdef01234567", Name = "Tester & Co";
        private readonly Process _p;

        public Server()
        {
            // Binding port 0 makes the OS pick a free port, which is read and then released before
            // the stub binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Walks up from the test binaries until it finds a folder that holds stubs.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            _p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "plannerv_server.py") + "\" --port " + port + " --key \"" + Key + "=" + Name + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            _p.StandardOutput.ReadLine();   // 듣기 시작하면 한 줄 쓴다
            Environment.SetEnvironmentVariable("PLANNERV_SITE", "http://127.0.0.1:" + port + "/");
        }

        internal static Book NewBook() { return new Book(new PvApi(Key, Localizer.Ua, Localizer.Lang)); }

        // 창 시험은 모두 한 UI 스레드에서 돈다(Mono 의 WinForms 는 처음 쓴 스레드에 묶인다).
        private static readonly BlockingCollection<Action> Ui = StartUi();
        private static BlockingCollection<Action> StartUi()
        {
            var q = new BlockingCollection<Action>();
            // The thread runs queued actions one at a time in order; as a background thread it
            // does not keep the process alive.
            var t = new Thread(() => { foreach (var a in q.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return q;
        }

        /// <summary>
        /// Blocks the caller until the action has run on the UI thread, then rethrows any exception
        /// from it wrapped, so a failed assertion inside the action fails the test.
        /// </summary>
        internal static void OnUi(Action a)
        {
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                Ui.Add(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) throw new Exception("UI thread", err);
        }

        public void Dispose() { _p.Kill(); _p.Dispose(); }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<Server> { }
}
