/*
 * Runs the built program as a separate mono process from a fresh copy of the test output folder.
 * It then checks three things: that the process answers GET /health, that a PUT to /dPI reaches
 * the scanner driver, whose log goes to standard error, and that the program created its default
 * scanfeed folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace TelneDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramStartedAsTheReadmeSaysAnswersHealthAndCalibratesTheScannerAgainAfterPutDpi()
        {
            var folder = Path.Combine(Path.GetTempPath(), "telnedex-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            var port = WindowFixture.FreePort();
            // Ping interval 0 here, unlike the fixture's 500.
            File.WriteAllText(Path.Combine(folder, "settings.json"), WindowFixture.Settings(port, 0));

            var start = new ProcessStartInfo("mono", "TelneDex.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true };
            // ProcessStartInfo starts from this process's environment, where the fixture may have
            // set CYBERSC_FEED_DIR, and removing it leads the program to the default folder
            // checked below.
            start.EnvironmentVariables.Remove("CYBERSC_FEED_DIR");
            var program = Process.Start(start);
            var driver = new StringBuilder();
            // Error lines arrive on another thread, so appends and reads take the same lock on the
            // builder.
            program.ErrorDataReceived += (sender, e) => { lock (driver) driver.AppendLine(e.Data); };
            program.BeginErrorReadLine();
            try
            {
                WindowFixture.WaitForHealth("http://127.0.0.1:" + port);
                new HttpClient().PutAsync("http://127.0.0.1:" + port + "/dPI", new StringContent("300")).Wait();
                WindowFixture.WaitFor(() => { lock (driver) return driver.ToString().Contains("CyberSc: Dpi set to 300"); });
                Assert.True(Directory.Exists(Path.Combine(folder, "scanfeed")));
            }
            finally
            {
                // The process is killed and awaited first, so nothing is still using the folder
                // when it is deleted.
                program.Kill();
                program.WaitForExit();
                Directory.Delete(folder, true);
            }
        }
    }
}
