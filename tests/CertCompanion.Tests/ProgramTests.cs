/*
 * Tests CertCompanion from outside: one test runs its built assembly as a child process under the
 * dotnet host and checks the exit code and printed failure text for a host argument, and the other
 * reaches private static members by reflection to check generated passwords. Both depend on
 * CertCompanion.dll sitting beside the test binaries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace CertCompanion.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Main_WithoutWindowsCertificateStore_ReportsFailureForHost()
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CertCompanion.dll"));
            startInfo.ArgumentList.Add("test.example");

            using Process process = Process.Start(startInfo)!;
            // Reading all output before waiting keeps the child from blocking on a full stdout
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(255, process.ExitCode);
            // The expected text has two spaces before Host and must match exactly.
            Assert.Contains("Certificate installation failed for  Host: 'test.example'.", output);
        }

        [Fact]
        public void CreateRandomizedStringAsPassword_Gives64AllowedCharacters()
        {
            Type program = Assembly.Load("CertCompanion").GetType("CertCompanion.Program", true)!;
            string allowed = (string)program.GetField("OneTimeTokenValidElements", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            MethodInfo create = program.GetMethod("CreateRandomizedStringAsPassword", BindingFlags.NonPublic | BindingFlags.Static)!;

            string password = (string)create.Invoke(null, null)!;

            Assert.Equal(64, password.Length);
            Assert.All(password, c => Assert.Contains(c, allowed));
        }
    }
}
