/*
 * Runs the built AutoUpdate program as a child dotnet process and checks its captured standard
 * output. Each test places executables in one temporary directory shared by the class, and
 * Executable copies a source file there as "App" with owner read and execute rights. One test
 * covers installing a quoted package path and then relaunching a script app. The other checks that
 * waiting only targets the process running the same executable file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AutoUpdate.Tests
{
    public class ProgramTests
    {
        private static readonly string Temp = Directory.CreateTempSubdirectory().FullName;

        // Runs the built program as a user would, with the msiexec stand-in first on PATH.
        private static string Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AutoUpdate.dll"));
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            // The ":" separator assumes a Unix PATH, and putting stubs first makes its msiexec win
            // the lookup.
            psi.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using var program = Process.Start(psi);
            // Reading all output before WaitForExit keeps a full pipe from blocking the child.
            var output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output;
        }

        private static string Executable(string folder, string source)
        {
            var path = Path.Combine(Temp, folder, "App");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(source, path);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return path;
        }

        [Fact]
        public void InstallsPackageThenRelaunchesApp()
        {
            var package = Path.Combine(Temp, "new version.msi");
            File.WriteAllText(package, "");
            var script = Path.Combine(Temp, "app.txt");
            File.WriteAllText(script, "#!/bin/sh\necho app relaunched\n");
            var app = Executable("app", script);

            // The assertion expects the unquoted path, so the program must strip the quotes and
            // accept the upper-case flag.
            var output = Run("--INPUT", $"\"{package}\"", "--current-exe", app);

            Assert.Equal($"msiexec: installed {package}\napp relaunched\n", output);
        }

        [Fact]
        public void WaitsOnlyForProcessOfSameExecutable()
        {
            var app = Process.Start(Executable("a", "/bin/sleep"), "3");
            // Both copies are named App but sit in different folders, so only the path tells them
            // apart.
            var sameName = Process.Start(Executable("b", "/bin/sleep"), "60");

            var relative = Path.GetRelativePath(Environment.CurrentDirectory, app.MainModule.FileName);
            var output = Run("--input", Path.Combine(Temp, "none.msi"), "--current-exe", relative);

            Assert.StartsWith("Waiting for application process to exit...\n", output);
            // Since app sleeps 3 seconds, its exit shows the program waited for it.
            Assert.True(app.HasExited);
            Assert.False(sameName.HasExited);
            sameName.Kill();
        }
    }
}
