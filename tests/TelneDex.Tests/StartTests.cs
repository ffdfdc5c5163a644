using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TelneDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramStartedAsTheReadmeSaysAnswersHealth()
        {
            var folder = Path.Combine(Path.GetTempPath(), "telnedex-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            var port = WindowFixture.FreePort();
            File.WriteAllText(Path.Combine(folder, "settings.json"), WindowFixture.Settings(port, 0));

            var program = Process.Start(new ProcessStartInfo("mono", "TelneDex.exe") { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                WindowFixture.WaitForHealth("http://127.0.0.1:" + port);
            }
            finally
            {
                program.Kill();
                program.WaitForExit();
                Directory.Delete(folder, true);
            }
        }
    }
}
