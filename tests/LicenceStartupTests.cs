/*
 * Checks how the library treats licences: how long code may be without one, what happens once a
 * name and key are added, and which startup files supply them. The in-process tests share the
 * library's static licence state. The startup tests use the Probe fixture, which builds the
 * LicenceProbe program once and runs it in a fresh working directory each time. Run writes an
 * appsettings.json or a .config file, starts the program, and returns its trimmed standard output:
 * either the value and licence flag, or the refusal message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Z.Expressions.Tests
{
    public class LicenceStartupTests : IClassFixture<LicenceStartupTests.Probe>
    {
        /// <summary>
        /// Start of the message given when a licence is added after the trial has ended.
        /// </summary>
        const string Expired = "The support or trial period is expired.";
        /// <summary>
        /// Part of the message for code refused for its length.
        /// </summary>
        const string Refused = "an expression over 50 characters cannot be evaluated";
        readonly Probe probe;

        public LicenceStartupTests(Probe probe)
        {
            this.probe = probe;
        }

        [Fact]
        public void Execute_RunsFiftyCharacters_RefusesLongerOrEmptyCode()
        {
            // Exactly 50 characters, the longest code that still runs: 1 through 11 sum to 66,
            // plus 1234 is 1300.
            var code = "1 + 2 + 3 + 4 + 5 + 6 + 7 + 8 + 9 + 10 + 11 + 1234";

            Assert.Equal(1300, new EvalContext().Execute(code));
            // One more character makes 51 and is refused, including through the extension form.
            Assert.Contains(Refused, Assert.Throws<Exception>(() => (code + "5").Execute()).Message);
            Assert.Contains(Refused, Assert.Throws<Exception>(() => Eval.Execute("")).Message);
        }

        [Fact]
        public void EvalManager_StoresTheLicence_ThenRefusesIt()
        {
            // Adding throws, yet the pair is still kept, as the following asserts show.
            Assert.StartsWith(Expired, Assert.Throws<Exception>(() => EvalManager.AddLicense("Acme", "KEY-123")).Message);

            Assert.True(EvalManager.IsLicenseAdded());
            Assert.True(EvalManager.IsTrialExpired());
            Assert.False(EvalManager.IsTrialMode());
            Assert.False(EvalManager.ValidateLicense());
            // The out form returns false and also gives the reason.
            Assert.False(EvalManager.ValidateLicense(out var message));
            Assert.Contains("is not valid", message);
        }

        [Fact]
        public void Startup_AddsTheLicenceOfAppSettingsJson_UnlessDisabled()
        {
            var pair = "\"Z_Expressions_Eval\": { \"LicenseName\": \"Acme\", \"LicenseKey\": \"KEY-123\" }";

            Assert.StartsWith(Expired, probe.Run("{ \"Logging\": { \"LogLevel\": \"Warning\" }, " + pair + " }"));
            // The disabling setting makes the JSON pair ignored, so the program prints the value 3
            // and False.
            Assert.Equal("3 False", probe.Run("{ \"QuaroRix_DisableLicenseFromJson\": \"1\", " + pair + " }"));
            // Malformed JSON stops startup with the library's appsettings error.
            Assert.StartsWith("Oops! The `appsettings.json`", probe.Run("{ \"Name\": § }"));
        }

        [Fact]
        public void Startup_AddsTheLicenceOfAppSettings()
        {
            // json is null, so only the .config appSettings pair is available, and it is read and
            // refused the same way.
            Assert.StartsWith(Expired, probe.Run(null, "<configuration><appSettings><add key=\"Z.Expressions.Eval.LicenseName\" value=\"Acme\" />"
                + "<add key=\"Z.Expressions.Eval.LicenseKey\" value=\"KEY-123\" /></appSettings></configuration>"));
        }

        /// <summary>
        /// Builds tests/LicenceProbe once and runs it in a new working directory each time, as the
        /// library reads its licences once a process.
        /// </summary>
        public class Probe : IDisposable
        {
            /// <summary>
            /// Holds the build output and is deleted in Dispose.
            /// </summary>
            readonly string dir = Directory.CreateTempSubdirectory().FullName;

            public Probe()
            {
                var project = Path.Combine(AppContext.BaseDirectory, "../../../LicenceProbe/LicenceProbe.csproj");
                // Build servers are disabled so no background process outlives the build.
                var output = Dotnet(dir, "build \"" + project + "\" --disable-build-servers -o bin");
                // If the build failed, its output becomes the assert message.
                Assert.True(File.Exists(Path.Combine(dir, "bin/LicenceProbe.dll")), output);
            }

            public string Run(string json, string config = null)
            {
                // A new directory per run keeps one run's appsettings.json from reaching the next.
                var work = Directory.CreateTempSubdirectory().FullName;
                // The .config sits beside the shared dll, so it is deleted after each run.
                var configPath = Path.Combine(dir, "bin/LicenceProbe.dll.config");
                try
                {
                    if (json != null) File.WriteAllText(Path.Combine(work, "appsettings.json"), json);
                    if (config != null) File.WriteAllText(configPath, config);
                    return Dotnet(work, "\"" + Path.Combine(dir, "bin/LicenceProbe.dll") + "\"");
                }
                finally
                {
                    File.Delete(configPath);
                    Directory.Delete(work, true);
                }
            }

            static string Dotnet(string workingDirectory, string arguments)
            {
                using var process = Process.Start(new ProcessStartInfo("dotnet", arguments) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true });
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }

            public void Dispose()
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
