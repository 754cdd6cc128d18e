/*
 * Runs the setup executable under mono in a child process and checks its exit code, its standard
 * output lines ("package:", "transform:", "property:") and what it leaves behind in a temp folder.
 * Each test passes environment overrides to RunSetup, which lays them over fixed defaults: PATH
 * with the stubs folder first, the stubs registry, and TMPDIR pointing at this instance's temp
 * folder. When keys are given, RunSetup waits for the setup's dialog through xdotool and sends
 * them. xUnit makes a new instance for each test, so the constructor and Dispose give every test
 * its own empty temp folder and remove it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace SMSDelivererSetup.Tests
{
    // Runs SMSDelivererSetup.exe under Mono as a user would, with the stand-ins from stubs/.
    // The tests share one display for the dialogs, so they stay in one class and run one at a time.
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Metadata uses Single, so a missing or repeated key throws when the type initializes and
        /// fails every test.
        /// </summary>
        private static readonly string RepositoryRoot = Metadata("RepositoryRoot");
        private static readonly string SetupExe = Metadata("SetupExe");
        private static readonly string Stubs = Path.Combine(RepositoryRoot, "stubs");

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so concurrent runs do not share a
        /// folder.
        /// </summary>
        private readonly string tempRoot = Path.Combine(Path.GetTempPath(), "SMSDelivererSetupTests_" + Guid.NewGuid().ToString("N"));

        public SetupTests()
        {
            Directory.CreateDirectory(tempRoot);
        }

        public void Dispose()
        {
            // Deletes recursively, so leftovers such as the registry folder of the .NET test are
            // cleaned up after the assertions.
            Directory.Delete(tempRoot, true);
        }

        [Fact]
        public void InstallRunsWindowsInstallerWithTheEmbeddedPackageAndReturnsItsExitCode()
        {
            // A null dialogKeys skips xdotool, so the run only waits for the process to exit.
            SetupRun run = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "en" }, { "MSIEXEC_EXIT_CODE", "42" } }, null);

            Assert.Equal(42, run.ExitCode);
            // In Multiline mode ^ matches at every line start, and group 1 takes the folder before
            // "/SMSDelivererSetup.msi: ". With no match the value is empty and the next assertion
            // fails.
            string folder = Regex.Match(run.Output, "^package: (.*)/SMSDelivererSetup.msi: ", RegexOptions.Multiline).Groups[1].Value;
            // The folder must lie under tempRoot, because RunSetup sets TMPDIR to it.
            Assert.StartsWith(tempRoot + "/SMSDelivererSetup_", folder);
            // The trailing "\n" requires the whole line to match the payload's first line, not
            // just its prefix.
            Assert.Contains("package: " + folder + "/SMSDelivererSetup.msi: " + PayloadFirstLine("SMSDelivererSetup.msi") + "\n", run.Output);
            Assert.Contains("transform: " + folder + "/SMSDelivererSetup.ui.mst: " + PayloadFirstLine("SMSDelivererSetup.ui.mst") + "\n", run.Output);
            Assert.DoesNotContain("SMSDelivererSetup.ar.mst", run.Output);
            Assert.DoesNotContain("property: ", run.Output);
            // An empty tempRoot means the extraction folder was removed after msiexec returned.
            Assert.Empty(Directory.GetFileSystemEntries(tempRoot));
        }

        [Fact]
        public void LocalizedSetupPassesTheLanguagePropertiesAndTheArabicTransform()
        {
            SetupRun french = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "fr" } }, null);

            Assert.Equal(0, french.ExitCode);
            // Checks order as well as content: exactly SMSL1 through SMSL161, with no gaps or
            // duplicates.
            Assert.Equal(
                Enumerable.Range(1, 161).Select(number => "SMSL" + number),
                Regex.Matches(french.Output, "^property: (SMSL[0-9]+)=", RegexOptions.Multiline).Select(match => match.Groups[1].Value));
            Assert.Contains("property: SMSL1=Annuler\n", french.Output);
            // The value holds literal \r\n pairs, so only the final \n ends the property line.
            Assert.Contains("property: SMSL5=Le programme d'installation a été interrompu avant la suppression de SMS Deliverer. Vous devez redémarrer le programme d'installation pour recommencer.\r\n\r\nCliquez sur «Fermer» pour quitter.\n", french.Output);

            SetupRun arabic = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "ar" } }, null);

            Assert.Equal(0, arabic.ExitCode);
            // Group 1 is the transform file name and group 2 the rest of the line; the array order
            // requires ui.mst to come before ar.mst.
            string[] transforms = Regex.Matches(arabic.Output, "^transform: .*/(SMSDelivererSetup\\.[a-z]+\\.mst): (.*)$", RegexOptions.Multiline)
                .Select(match => match.Groups[1].Value + ": " + match.Groups[2].Value).ToArray();
            Assert.Equal(
                new[]
                {
                    "SMSDelivererSetup.ui.mst: " + PayloadFirstLine("SMSDelivererSetup.ui.mst"),
                    "SMSDelivererSetup.ar.mst: " + PayloadFirstLine("SMSDelivererSetup.ar.mst")
                },
                transforms);
            Assert.Contains("property: SMSL1=إلغاء الأمر\n", arabic.Output);

            // The removal texts of the incomplete-installation dialogs speak of removal, as SMSL5 and SMSL27 do.
            SetupRun japanese = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "ja" } }, null);

            // Only the start of each value is checked.
            Assert.Contains("property: SMSL12=SMS Deliverer が削除される前に", japanese.Output);
            Assert.Contains("property: SMSL33=SMS Deliverer が削除される前に", japanese.Output);
        }

        [Theory]
        [InlineData("0x0816", "Cancelar")]
        [InlineData("0x0804", "取消")]
        [InlineData("0x0413", null)]
        public void WithoutOverrideTheWindowsUiLanguagePicksTheSetupLanguage(string langId, string cancelText)
        {
            // No SMSDELIVERER_SETUP_LANG is set, because RunSetup removes the inherited one, so
            // the language comes through WINDOWS_UI_LANGID and the preloaded library.
            SetupRun run = RunSetup(new Dictionary<string, string>
            {
                { "WINDOWS_UI_LANGID", langId },
                { "LD_PRELOAD", Path.Combine(Stubs, "libkernel32.so") }
            }, null);

            Assert.Equal(0, run.ExitCode);
            // A null cancelText marks a language for which no property lines at all are expected.
            if (cancelText == null)
            {
                Assert.DoesNotContain("property: ", run.Output);
            }
            else
            {
                Assert.Contains("property: SMSL1=" + cancelText + "\n", run.Output);
            }
        }

        [Fact]
        public void MissingDotNetFrameworkShowsThePrerequisiteDialogAndStops()
        {
            // An empty folder as MONO_REGISTRY_PATH replaces the default stubs/registry with one
            // that has no keys.
            string emptyRegistry = Directory.CreateDirectory(Path.Combine(tempRoot, "registry")).FullName;

            SetupRun run = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "en" }, { "MONO_REGISTRY_PATH", emptyRegistry } }, "Tab Return");

            Assert.True(run.DialogShown, "no dialog titled SMS Deliverer Setup appeared");
            Assert.Equal(1, run.ExitCode);
            Assert.DoesNotContain("package: ", run.Output);
            // Only the registry folder remains, so no extraction folder was created.
            Assert.Equal(new[] { emptyRegistry }, Directory.GetFileSystemEntries(tempRoot));
        }

        [Fact]
        public void MissingWindowsInstallerShowsTheErrorDialogAndRemovesTheTempFolder()
        {
            // Passing the inherited PATH replaces RunSetup's default, which puts the stubs folder
            // first, so programs in stubs are not found.
            SetupRun run = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "en" }, { "PATH", Environment.GetEnvironmentVariable("PATH") } }, "Return");

            Assert.True(run.DialogShown, "no dialog titled SMS Deliverer Setup appeared");
            Assert.Equal(1, run.ExitCode);
            Assert.Empty(Directory.GetFileSystemEntries(tempRoot));
        }

        [Fact]
        public void UnusableTempFolderShowsTheErrorDialogAndStops()
        {
            // A regular file used as TMPDIR means no folder can be created under it.
            string tempFile = Path.Combine(tempRoot, "file");
            File.WriteAllText(tempFile, "");

            SetupRun run = RunSetup(new Dictionary<string, string> { { "SMSDELIVERER_SETUP_LANG", "en" }, { "TMPDIR", tempFile } }, "Return");

            Assert.True(run.DialogShown, "no dialog titled SMS Deliverer Setup appeared");
            Assert.Equal(1, run.ExitCode);
            Assert.DoesNotContain("package: ", run.Output);
        }

        private sealed class SetupRun
        {
            public int ExitCode;
            public string Output;
            public bool DialogShown;
        }

        // Starts the setup with the stand-ins; a null value removes a variable. Answers its dialog with the keys given
        // (Tab Return answers No, so that no download page is opened).
        private SetupRun RunSetup(IDictionary<string, string> environment, string dialogKeys)
        {
            // ArgumentList keeps SetupExe as one argument even if its path contains spaces.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono");
            startInfo.ArgumentList.Add(SetupExe);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Clears variables that could come from the test runner's environment, so only the
            // test's dictionary sets them.
            foreach (string name in new[] { "SMSDELIVERER_SETUP_LANG", "WINDOWS_UI_LANGID", "MSIEXEC_EXIT_CODE", "LD_PRELOAD" })
            {
                startInfo.Environment.Remove(name);
            }
            startInfo.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            startInfo.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Stubs, "registry");
            startInfo.Environment["TMPDIR"] = tempRoot;
            // Applied after the defaults, so overrides win; a null value removes the variable.
            foreach (KeyValuePair<string, string> variable in environment)
            {
                if (variable.Value == null)
                {
                    startInfo.Environment.Remove(variable.Key);
                }
                else
                {
                    startInfo.Environment[variable.Key] = variable.Value;
                }
            }

            SetupRun run = new SetupRun();
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read asynchronously before any waiting, so a full pipe buffer
                // cannot stall the child while the test waits for the dialog or the exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (dialogKeys != null)
                {
                    // --sync makes xdotool wait for a matching window. Because Xdotool wraps it in
                    // timeout 30, no window within 30 seconds gives empty output and DialogShown
                    // false. The first id is used if several windows match.
                    string window = Xdotool("search", "--sync", "--name", "SMS Deliverer Setup").Split('\n')[0].Trim();
                    run.DialogShown = window.Length > 0;
                    if (run.DialogShown)
                    {
                        // Each space-separated key name becomes its own argument, so "Tab Return"
                        // sends Tab, then Return.
                        Xdotool(new[] { "key", "--window", window }.Concat(dialogKeys.Split(' ')).ToArray());
                    }
                }
                // After 60 seconds the whole process tree is killed and the collected output is
                // put into the exception.
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                    throw new TimeoutException("the setup did not end: " + output.Result + error.Result);
                }
                run.ExitCode = process.ExitCode;
                // Standard error is read so the pipe does not fill, but it is only kept for the
                // timeout message.
                run.Output = output.Result;
            }
            return run;
        }

        private static string Xdotool(params string[] arguments)
        {
            // timeout caps each xdotool call at 30 seconds, so a missing window cannot hang the
            // test.
            ProcessStartInfo startInfo = new ProcessStartInfo("timeout");
            startInfo.ArgumentList.Add("30");
            startInfo.ArgumentList.Add("xdotool");
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                // Reading to the end before WaitForExit keeps a full pipe from blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string PayloadFirstLine(string fileName)
        {
            // First throws if the payload file is empty.
            return File.ReadLines(Path.Combine(Stubs, "payload", fileName)).First();
        }

        private static string Metadata(string key)
        {
            // Single throws if no attribute, or more than one, has this key.
            return typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == key).Value;
        }
    }
}
