using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zalvinor.China.iCUBE.Upgrade.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Four levels up from the test binary folder, for example
        /// tests/bin/Debug/&lt;framework&gt;/, is the repository root that the src and stubs paths
        /// below start from.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string StandIn = Path.Combine(Root, "stubs/iCUBE/bin/Debug/net48/Zalvinor.China.iCUBE.exe");
        /// <summary>
        /// The time has whole seconds and UTC kind, so it survives the server's second-precision
        /// "Z" listing format and compares exactly with GetLastWriteTimeUtc.
        /// </summary>
        static readonly DateTime ServedTime = new DateTime(2026, 12, 1, 8, 30, 15, DateTimeKind.Utc);

        /// <summary>
        /// 업그레이더 폴더와 서버 폴더를 만들고 prepare로 업그레이더 폴더를 채운 후 업그레이더를 실행하여 그 출력을 리턴
        /// </summary>
        static string Run(bool serve, Action<string> prepare, out string dir)
        {
            dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
            {
                // GetFiles is not recursive and skips both program exes, so
                // Zalvinor.China.iCUBE.exe is absent unless prepare or a download supplies it.
                if (!file.EndsWith("Zalvinor.China.iCUBE.exe") && !file.EndsWith("NeoiCube.exe")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            File.Copy(StandIn, Path.Combine(dir, "NeoiCube.exe"));
            // prepare runs before any server starts, so the files or processes it adds are already
            // there when the upgrader looks.
            prepare(dir);

            // Port 0 makes the system pick a free port, and stopping the listener frees it for the
            // server to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint server = (IPEndPoint)listener.LocalEndpoint;
            listener.Stop();

            Process serverProcess = null;
            try
            {
                if (serve)
                {
                    string files = Directory.CreateTempSubdirectory().FullName;
                    // The stub server joins folder, systemName and module, so this file is listed
                    // for systemName iCUBE and module System.
                    string served = Path.Combine(files, "iCUBE/System/Zalvinor.China.iCUBE.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(served));
                    File.Copy(StandIn, served);
                    File.SetLastWriteTimeUtc(served, ServedTime);

                    // Arguments after the folder go to WebApplication.Create: --urls binds the
                    // chosen port and the Warning level quiets startup logging.
                    serverProcess = Process.Start("dotnet", new[] { Path.Combine(Root, "stubs/UpgradeServer/bin/Debug/net10.0/UpgradeServer.dll"),
                        files, "--urls", "http://" + server, "--Logging:LogLevel:Default=Warning" });
                    // A successful TCP connect shows the server is listening; until then the loop
                    // retries every 200 ms.
                    for (bool answers = false; !answers; )
                    {
                        try { using (new TcpClient(server.Address.ToString(), server.Port)) answers = true; }
                        catch (SocketException) { System.Threading.Thread.Sleep(200); }
                    }
                }

                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the upgrader.
                ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(dir, "Zalvinor.China.iCUBE.Upgrade.exe")) { RedirectStandardOutput = true };
                psi.Environment["CERTIFY_SERVER_INFO"] = server.ToString();
                psi.Environment["MONO_IOMAP"] = "all";
                // Mono sends Trace output to standard output, so trace messages land in the
                // returned text.
                psi.Environment["MONO_TRACE_LISTENER"] = "Console.Out";
                using (Process upgrader = Process.Start(psi))
                {
                    string output = upgrader.StandardOutput.ReadToEnd();
                    upgrader.WaitForExit();
                    return output;
                }
            }
            finally
            {
                // This runs even if the upgrader fails to start, so the server never outlives the
                // test.
                if (serverProcess != null)
                {
                    serverProcess.Kill();
                    serverProcess.WaitForExit();
                }
            }
        }

        [Fact]
        public void DownloadsAndStartsAMissingProgram()
        {
            string output = Run(true, dir => { }, out string dir);

            string local = Path.Combine(dir, "Zalvinor.China.iCUBE.exe");
            Assert.Contains("Download complete.", output);
            Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(local));
            Assert.Equal(ServedTime, File.GetLastWriteTimeUtc(local));
            // Run copies no subfolders, so Files/DataTable.xml can only come from the upgrader
            // run.
            Assert.True(File.Exists(Path.Combine(dir, "Files/DataTable.xml")));
            Assert.Contains("Zalvinor.China.iCUBE.exe started", output);
        }

        [Fact]
        public void KeepsAProgramWithTheServedWriteTime()
        {
            byte[] bytes = File.ReadAllBytes(StandIn);
            // The file now differs in content but carries the served write time. An unchanged file
            // with no download is therefore expected when only the time is compared.
            bytes[bytes.Length - 1] ^= 1;
            string output = Run(true, dir =>
            {
                File.WriteAllBytes(Path.Combine(dir, "Zalvinor.China.iCUBE.exe"), bytes);
                File.SetLastWriteTimeUtc(Path.Combine(dir, "Zalvinor.China.iCUBE.exe"), ServedTime);
            }, out string folder);

            Assert.DoesNotContain("Download complete.", output);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "Zalvinor.China.iCUBE.exe")));
            Assert.Contains("Zalvinor.China.iCUBE.exe started", output);
        }

        [Fact]
        public void KillsTheRunningProgram()
        {
            Process running = null;
            Run(true, dir =>
            {
                // Copies of sleep run for 60 seconds under the program's name, which the upgrader
                // is expected to end.
                File.Copy("/bin/sleep", Path.Combine(dir, "Zalvinor.China.iCUBE"));
                running = Process.Start(Path.Combine(dir, "Zalvinor.China.iCUBE"), "60");
            }, out string folder);

            bool exited = running.WaitForExit(5000);
            // A process that is still alive is killed here, so no sleep outlives a failing test.
            if (!exited) running.Kill();
            Assert.True(exited);
        }

        [Fact]
        public void StartsNeoiCubeWhenTheServerIsDown()
        {
            // With no server the upgrader is expected to print an error and still start
            // NeoiCube.exe.
            string output = Run(false, dir => { }, out string folder);

            Assert.Contains("ERROR", output);
            Assert.Contains("NeoiCube.exe started", output);
        }
    }
}
