/*
 * Drives the downloader form end to end, one test at a time. Each test gets a fresh temporary game
 * folder as the current directory and starts Python scripts from the stubs folder to play the
 * game's query server and file server. It then opens the form with game arguments, or types an IP
 * and clicks connect, and pumps the message loop while polling the status label for the expected
 * text. Results are read from files saved under mods\bf2\levels in that folder and from bf2.log,
 * whose presence shows that the game was started. Dispose closes the form, kills the scripts,
 * stops any raw listeners and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BFDownloader.Tests
{
    // The program's jobs, driven through the form as Program builds it, against the stand-ins in stubs/.
    // One class, so the tests run one at a time: they share the working folder and the stand-ins' ports.
    public class BFDownloaderTests : IDisposable
    {
        /// <summary>
        /// Static, so it is set before the static constructor body runs and can be used there.
        /// </summary>
        static readonly string Stubs = FindStubs();
        /// <summary>
        /// The GUID makes each test's folder unique, so leftovers from an earlier run can't clash.
        /// </summary>
        readonly string game = Path.Combine(Path.GetTempPath(), "bfdl-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The "served" subfolder of the game folder; the file server script is rooted here.
        /// </summary>
        readonly string files;
        /// <summary>
        /// Null until started; Stop skips null, so tests that start neither are torn down the same
        /// way.
        /// </summary>
        Process gameServer, downloadServer;
        /// <summary>
        /// Stopping these in Dispose makes their pending AcceptTcpClient throw SocketException,
        /// which ends each answering thread.
        /// </summary>
        readonly List<TcpListener> listeners = new List<TcpListener>();
        BFDownloader form;

        static BFDownloaderTests()
        {
            // With stubs first on PATH, programs started by bare name are looked up there before
            // anywhere else.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public BFDownloaderTests()
        {
            files = Path.Combine(game, "served");
            Directory.CreateDirectory(files);
            // Relative paths in the tests, such as mods\bf2\levels or qstat.exe, resolve against
            // this folder.
            Environment.CurrentDirectory = game;
            // The form's events come through this thread's message loop, as under Application.Run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            if (form != null)
                form.Dispose();
            // Runs what the form's disposal left queued on this thread before the servers go away.
            Application.DoEvents();
            Stop(gameServer);
            Stop(downloadServer);
            foreach (TcpListener l in listeners)
                l.Stop();
            // Moves off the folder before deleting it, so nothing later resolves paths inside a
            // removed folder.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(game, true);
        }

        static string FindStubs()
        {
            // Walks up from the test binary's folder; if no ancestor holds "stubs", d becomes null
            // at the root and the type initializer throws, failing every test.
            DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs")))
                d = d.Parent;
            return Path.Combine(d.FullName, "stubs");
        }

        static void Stop(Process p)
        {
            // WaitForExit makes sure the process, and the ports it held, are gone before the next
            // test binds them.
            if (p != null) { p.Kill(); p.WaitForExit(); }
        }

        static Process Start(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            // Must be false for standard output to be redirected.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        static string Run(string program, string arguments)
        {
            Process p = Start(program, arguments);
            // Reading to the end before waiting avoids a hang when the output is larger than the
            // pipe holds.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        // Starts a stand-in from stubs/ and waits for its line saying that it listens.
        static Process StartStandIn(string script, string arguments)
        {
            Process p = Start("python3", "\"" + Path.Combine(Stubs, script) + "\" " + arguments);
            // Blocks until the script prints its first line; the text itself is ignored.
            p.StandardOutput.ReadLine();
            return p;
        }

        void StartGameServer(string map)
        {
            // Quoted so a map name with spaces arrives as one argument.
            gameServer = StartStandIn("gameserver.py", "\"" + map + "\"");
        }

        // Serves the eight files of the map, each holding its own name, but those left out;
        // the download server answers after 50 ms, as across a network.
        void StartDownloadServer(string map, params string[] leftOut)
        {
            Directory.CreateDirectory(Path.Combine(files, map, "Info"));
            // Left-out names match on file name only, so "client.zip" drops Test_Map/client.zip;
            // each kept file holds, say, "file Test_Map/server.zip", which the tests compare after
            // install.
            foreach (string f in ServedFiles(map))
                if (Array.IndexOf(leftOut, Path.GetFileName(f)) < 0)
                    File.WriteAllText(Path.Combine(files, f), "file " + f);
            downloadServer = StartStandIn("bfdlserver.py", "\"" + files + "\" 18080 0.05");
        }

        /// <summary>
        /// Six Info files, then server.zip and client.zip, with '/' separators as in URLs.
        /// </summary>
        static string[] ServedFiles(string map)
        {
            string info = map + "/Info/";
            return new[] { info + map + ".desc", info + "favoriteMap.png", info + "gpm_cq_16_menuMap.png", info + "gpm_cq_32_menuMap.png",
                info + "gpm_cq_64_menuMap.png", info + "loadmap.png", map + "/server.zip", map + "/client.zip" };
        }

        // Where the program stores a served file: under its own literal path in the game folder.
        static string Installed(string served)
        {
            // For example, "Test_Map/Info/loadmap.png" becomes
            // "mods\bf2\levels\Test_Map\Info\loadmap.png".
            return "mods\\bf2\\levels\\" + served.Replace('/', '\\');
        }

        // Answers each connection to the port with the text, then drops it.
        void Answer(int port, string text)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            // Set before Start so a port closed by an earlier test can be bound again at once.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    for (; ; )
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            // One read of up to 1000 bytes takes in the request before answering;
                            // its content is not checked.
                            client.GetStream().Read(new byte[1000], 0, 1000);
                            // text.Length works as the byte count because ASCII encodes one byte
                            // per character.
                            client.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                            // Gives the client time to read the reply before the connection is
                            // reset.
                            Thread.Sleep(100);
                            // Lingering with a zero timeout makes Close send a reset instead of a
                            // normal close, so a body shorter than its Content-Length ends in a
                            // dropped connection.
                            client.Client.LingerState = new LingerOption(true, 0);
                            client.Client.Close();
                        }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        T Find<T>(string name) where T : Control
        {
            // Searches nested controls too; a name that isn't there throws on [0] and fails the
            // test.
            return (T)form.Controls.Find(name, true)[0];
        }

        string Status
        {
            get { return Find<Label>("label_statuslog").Text; }
        }

        void Open(params string[] args)
        {
            // Kept in the field so Dispose can close it; a test that opens twice disposes the
            // first form itself.
            form = new BFDownloader(args);
            form.Show();
        }

        void WaitFor(string text)
        {
            // Checks every 10 ms for up to 30 s, pumping messages so the form's posted status
            // updates are applied; after a timeout the assert shows the status as it stands.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!Status.Contains(text) && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.Contains(text, Status);
        }

        void Connect(string ip)
        {
            Find<TextBox>("textBox_IP").Text = ip;
            Find<Button>("button_connect").PerformClick();
        }

        string GameStarts()
        {
            string log = Path.Combine(game, "bf2.log");
            // Waits up to 200 × 10 ms = 2 s for the log, then 100 ms more for its writing to
            // finish; "" means the game was not started.
            for (int i = 0; i < 200 && !File.Exists(log); i++)
                Thread.Sleep(10);
            Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void StartsWithoutArgumentsAskingForTheIP()
        {
            Open();
            Assert.Equal("*No parameters received, please enter IP manually\n", Status);
            Assert.False(Find<TextBox>("textBox_IP").ReadOnly);
            Assert.False(Find<TextBox>("textBox_port").ReadOnly);
            Assert.True(Find<Button>("button_connect").Enabled);
            form.Dispose();
            // "+restart 1" without "+joinServer" still counts as no parameters.
            Open("+restart", "1");
            Assert.Equal("*No parameters received, please enter IP manually\n", Status);
        }

        [Fact]
        public void GameArgumentsDownloadTheMapAndStartTheGame()
        {
            StartGameServer("Test_Map");
            StartDownloadServer("Test_Map");
            // With the server given as arguments, querying, downloading and launching happen
            // without a click, and the launched game gets the same arguments.
            Open("+restart", "1", "+joinServer", "127.0.0.1", "+port", "16567");
            WaitFor("*Launching game!");
            foreach (string f in ServedFiles("Test_Map"))
                Assert.Equal("file " + f, File.ReadAllText(Installed(f)));
            Assert.Equal("+restart 1 +joinServer 127.0.0.1 +port 16567\n", GameStarts());
        }

        [Fact]
        public void ConnectButtonDownloadsAMapWhoseNameHoldsSpaces()
        {
            StartGameServer("Strike at Night");
            // The server reports the name with spaces, but files are served under underscores,
            // which the status then shows as the map name.
            StartDownloadServer("Strike_at_Night");
            Open();
            Connect("127.0.0.1");
            WaitFor("*All files downloaded");
            Assert.Contains("*Mapname: Strike_at_Night\n", Status);
            Assert.Contains("*Downloading client.zip DONE! - ", Status);
            Assert.True(File.Exists(Installed("Strike_at_Night/client.zip")));
        }

        [Fact]
        public void InstalledMapIsNotFetchedAgain()
        {
            StartGameServer("Test_Map");
            // With the map's folder present, no file server is needed and no Info folder may
            // appear.
            Directory.CreateDirectory("mods\\bf2\\levels\\Test_Map");
            Open();
            Connect("127.0.0.1");
            WaitFor("*You already have this map.\n*Launching game!");
            Assert.DoesNotContain("downloading", Status);
            Assert.False(Directory.Exists("mods\\bf2\\levels\\Test_Map\\Info"));
            Assert.Equal("+restart 1 +joinServer 127.0.0.1 +port 16567\n", GameStarts());
            // A query tool whose output is more than a pipe holds.
            File.WriteAllText("qstat.txt", new string(' ', 100000) + "\n<map>Test_Map</map>\n");
            // A shell script under the query tool's name prints 100000 spaces before the map tag;
            // timeout ends cat after 5 s if nobody reads the pipe.
            File.WriteAllText("qstat.exe", "#!/bin/sh\ntimeout 5 cat qstat.txt\n");
            Run("chmod", "+x qstat.exe");
            Connect("127.0.0.1");
            // No WaitFor here: the status must already hold the result when the click returns.
            Assert.Contains("*Mapname: Test_Map\n*You already have this map.", Status);
        }

        [Fact]
        public void JoinGameStartsTheGameWithACleanedIP()
        {
            StartGameServer("Test_Map");
            Directory.CreateDirectory("mods\\bf2\\levels\\Test_Map");
            Open();
            // With launching turned off, finishing the checks must not start the game until join
            // is pressed.
            Find<RadioButton>("radioButton_launch_no").Checked = true;
            Connect(" \"127.0.0.1\" ");
            WaitFor("*You already have this map.\n*Press join game to join the game.\n");
            Assert.Equal("", GameStarts());
            Find<Button>("button_join").PerformClick();
            Assert.Equal("+restart 1 +joinServer 127.0.0.1 +port 16567\n", GameStarts());
        }

        [Fact]
        public void QueryErrorsAreReported()
        {
            // No game server is running yet, so the query fails.
            Open();
            Connect("127.0.0.1");
            WaitFor("*ERROR: Could not query server\n");
            // A slash in the reported map name is rejected.
            StartGameServer("bad/map");
            Connect("127.0.0.1");
            WaitFor("*ERROR: Invalid mapname received from server\n");
            // Connect is enabled again after an error, so the user can retry.
            Assert.True(Find<Button>("button_connect").Enabled);
        }

        [Fact]
        public void UnreachableDownloadServerIsReported()
        {
            StartGameServer("Test_Map");
            Open();
            Connect("127.0.0.1");
            WaitFor("*Error: ConnectionRefused");
            Assert.True(Find<Button>("button_connect").Enabled);
        }

        [Fact]
        public void MissingFilesAreReportedAndTheRestFetched()
        {
            StartGameServer("Test_Map");
            // Two files are withheld; the other six are still fetched, and the game is not
            // started.
            StartDownloadServer("Test_Map", "gpm_cq_32_menuMap.png", "client.zip");
            Open();
            Connect("127.0.0.1");
            WaitFor("*ERROR: All files could not be found. Map is not downloaded!");
            Assert.Contains("*ERROR:  gpm_cq_32_menuMap.png  ", Status);
            Assert.Contains("*ERROR:  client.zip  ", Status);
            Assert.True(File.Exists(Installed("Test_Map/Info/gpm_cq_64_menuMap.png")));
            Assert.True(File.Exists(Installed("Test_Map/server.zip")));
            Assert.Equal("", GameStarts());
        }

        [Fact]
        public void DroppedDownloadIsAnErrorAfterAMapThatWasDownloaded()
        {
            StartGameServer("Test_Map");
            StartDownloadServer("Test_Map");
            Open();
            Connect("127.0.0.1");
            WaitFor("*All files downloaded");
            Stop(gameServer);
            Stop(downloadServer);
            // Cleared so Dispose does not stop the same process a second time.
            downloadServer = null;
            // The next map comes from a file server whose connection drops in the middle of each file.
            StartGameServer("Other_Map");
            // Port 8001 answers with the base address on 18081, whose reply promises 100 bytes but
            // sends the 11 of "first bytes" before the reset.
            Answer(8001, "http://127.0.0.1:18081/");
            Answer(18081, "HTTP/1.0 200 OK\r\nContent-Length: 100\r\n\r\nfirst bytes");
            Connect("127.0.0.1");
            WaitFor("*ERROR: All files could not be found. Map is not downloaded!");
            Assert.Contains("*Downloading client.zip ERROR! - ", Status);
            // Holds only because connecting again cleared the status lines of the first map, which
            // said DONE!.
            Assert.DoesNotContain("DONE!", Status);
        }

        [Fact]
        public void EmptyFileKeepsProgressAndTimeLeftInRange()
        {
            StartGameServer("Test_Map");
            StartDownloadServer("Test_Map");
            // client.zip is served empty; after it, the time label must read 0sec and the bar 0.
            File.WriteAllText(Path.Combine(files, "Test_Map", "client.zip"), "");
            Open();
            Connect("127.0.0.1");
            WaitFor("*All files downloaded");
            Assert.Equal("Time left: 0sec", Find<Label>("label_tidkvar").Text);
            Assert.Equal(0, Find<ProgressBar>("progressBar1").Value);
        }

        [Fact]
        public void ExitButtonEndsTheProgram()
        {
            Process program = Start("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BFDownloader.exe") + "\"");
            // --sync waits for a window titled exactly BFDL, timeout gives up after 20 s, and the
            // first output line is the window id.
            string window = Run("timeout", "20 xdotool search --sync --name ^BFDL$").Split('\n')[0];
            string[] size = Run("xdotool", "getwindowgeometry --shell " + window).Split('\n');
            // --shell prints KEY=value lines; "WIDTH=" is 6 characters and "HEIGHT=" 7, hence the
            // substrings.
            int width = int.Parse(Array.Find(size, l => l.StartsWith("WIDTH=")).Substring(6));
            int height = int.Parse(Array.Find(size, l => l.StartsWith("HEIGHT=")).Substring(7));
            // The EXIT button's middle, at (772, 339) of the form's 813 x 364, scaled as the window is.
            Run("xdotool", "mousemove --window " + window + " " + 772 * width / 813 + " " + 339 * height / 364 + " click 1");
            // False means the program was still running after 10 s.
            Assert.True(program.WaitForExit(10000));
            Assert.Equal(0, program.ExitCode);
        }
    }
}
