/*
 * Installs an embedded Windows Installer package through msiexec. Main first checks a registry
 * release value and then picks a setup language, either from an environment override or from the
 * user's Windows UI language. It copies the embedded package and transforms into a fresh temp
 * folder, then builds an msiexec command line with a transform list and, for non-English
 * languages, quoted property assignments built from LangData. It waits for msiexec, returns its
 * exit code, and deletes the temp folder in a finally block; its own failures show a bilingual
 * message box and return 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SMSDelivererSetup
{
    internal static class Program
    {
        private const string MsiResource = "SMSDelivererSetup.msi";
        private const string UiTransformResource = "SMSDelivererSetup.ui.mst";
        private const string ArabicTransformResource = "SMSDelivererSetup.ar.mst";
        /// <summary>
        /// The package is written to the temp folder under this name, while the transforms keep
        /// their resource names as file names.
        /// </summary>
        private const string MsiFileName = "SMSDelivererSetup.msi";
        private const string ProductName = "SMS Deliverer";

        [DllImport("kernel32.dll")]
        private static extern UInt16 GetUserDefaultUILanguage();

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                if (!IsDotNet45OrLater())
                {
                    ShowPrerequisiteMissing();
                    return 1;
                }

                string setupLanguage = ResolveSetupLanguage();
                // The GUID in "N" format is 32 hex digits with no hyphens, so separate runs
                // extract into separate folders.
                string tempFolder = Path.Combine(Path.GetTempPath(), "SMSDelivererSetup_" + Guid.NewGuid().ToString("N"));

                try
                {
                    Directory.CreateDirectory(tempFolder);
                }
                catch (Exception tempFolderException)
                {
                    MessageBox.Show(
                        "安装程序无法创建临时文件夹，安装已终止。\r\n\r\n"
                            + "The setup program could not create a temporary folder, so the installation was stopped.\r\n\r\n"
                            + tempFolder + "\r\n\r\n" + tempFolderException.Message,
                        ProductName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                // Any exception in this block, including a missing resource, runs the finally
                // cleanup first and then reaches the outer catch, which returns 1.
                try
                {
                    string msiPath = ExtractResource(MsiResource, Path.Combine(tempFolder, MsiFileName));
                    string uiTransformPath = ExtractResource(UiTransformResource, Path.Combine(tempFolder, UiTransformResource));
                    string transformList = uiTransformPath;

                    // The comparison is ordinal, so only the exact lowercase "ar" adds the second
                    // transform; an override such as "AR" would not.
                    if (String.Equals(setupLanguage, "ar", StringComparison.Ordinal))
                    {
                        string arabicTransformPath = ExtractResource(ArabicTransformResource, Path.Combine(tempFolder, ArabicTransformResource));
                        // TRANSFORMS takes a semicolon-separated list that msiexec applies in
                        // order, so the Arabic transform is applied after the UI one.
                        transformList = uiTransformPath + ";" + arabicTransformPath;
                    }

                    StringBuilder arguments = new StringBuilder();
                    arguments.Append("/i \"").Append(msiPath).Append("\" TRANSFORMS=\"").Append(transformList).Append("\"");
                    // English gets no property arguments, so the package's own property values
                    // stay in effect.
                    if (!String.Equals(setupLanguage, "en", StringComparison.Ordinal))
                    {
                        arguments.Append(' ').Append(BuildPropertyArguments(setupLanguage));
                    }

                    ProcessStartInfo startInfo = new ProcessStartInfo("msiexec.exe");
                    // Starting msiexec directly rather than through the shell gives a Process
                    // whose ExitCode can be read after it finishes.
                    startInfo.UseShellExecute = false;
                    startInfo.Arguments = arguments.ToString();

                    using (Process process = Process.Start(startInfo))
                    {
                        if (process == null)
                        {
                            MessageBox.Show(
                                "无法启动 Windows 安装程序，安装已终止。\r\n\r\n"
                                    + "Windows Installer could not be started, so the installation was stopped.",
                                ProductName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return 1;
                        }

                        // Waiting is required because the finally block deletes the package and
                        // transforms that msiexec is still reading.
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(tempFolder))
                        {
                            // The delete is recursive, and any failure is swallowed so that
                            // cleanup cannot replace the exit code already being returned.
                            Directory.Delete(tempFolder, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "安装程序遇到错误，安装已终止。\r\n\r\n"
                        + "The setup program encountered an error and was stopped.\r\n\r\n"
                        + ex.Message,
                    ProductName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static string BuildPropertyArguments(string language)
        {
            string localized = LangData.Get(language);
            if (string.IsNullOrEmpty(localized)) return string.Empty;

            StringBuilder sb = new StringBuilder(localized.Length + 256);
            string[] pairs = localized.Split('\u0002');
            foreach (string pair in pairs)
            {
                if (pair.Length == 0) continue;
                int sep = pair.IndexOf('\u0001');
                // A result of -1 means the record has no separator and 0 means its key is empty;
                // either way the record is skipped.
                if (sep <= 0) continue;
                string key = pair.Substring(0, sep);
                string value = pair.Substring(sep + 1);
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(key).Append("=\"").Append(value).Append('"');
            }
            return sb.ToString();
        }

        // Maps Windows UI language to one of the supported setup languages.
        private static string ResolveSetupLanguage()
        {
            // Allow overriding via environment variable
            string testLanguage = Environment.GetEnvironmentVariable("SMSDELIVERER_SETUP_LANG");
            // The override is returned unchecked, so any string here flows into the comparisons in
            // Main and into LangData.Get.
            if (!string.IsNullOrEmpty(testLanguage))
            {
                return testLanguage;
            }

            try
            {
                // Get the Windows UI language
                UInt16 langId = GetUserDefaultUILanguage();
                // A zero ID skips detection and falls through to English.
                if (langId != 0)
                {
                    // The CultureInfo constructor throws for IDs it does not recognise, and the
                    // catch below turns that into "en".
                    CultureInfo culture = new CultureInfo(langId);
                    string tag = culture.TwoLetterISOLanguageName.ToLowerInvariant();

                    // Map to supported languages
                    switch (tag)
                    {
                        // Every Chinese UI language maps here, since the lookup uses only the
                        // two-letter code.
                        case "zh": return "zh-CN";  // Chinese Simplified
                        case "en": return "en";      // English (already default)
                        case "ja": return "ja";      // Japanese
                        case "ru": return "ru";      // Russian
                        case "it": return "it";      // Italian
                        case "ko": return "ko";      // Korean
                        case "es": return "es";      // Spanish
                        // Brazilian and European Portuguese both give "pt", so both map to
                        // "pt-BR".
                        case "pt": return "pt-BR";    // Portuguese (default to Brazil)
                        case "ar": return "ar";      // Arabic
                        case "fr": return "fr";      // French
                        case "de": return "de";      // German
                    }
                }
            }
            catch
            {
                // If locale detection fails, default to English (locale = "en")
                return "en";
            }
            // Languages not in the switch, such as Dutch ("nl"), fall back to English.
            return "en";
        }

        private static string ExtractResource(string name, string targetPath)
        {
            // GetManifestResourceStream returns null when no embedded resource has this exact
            // name, which the next check turns into an exception.
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (resourceStream == null)
                {
                    throw new InvalidOperationException("缺少安装资源 / Missing setup resource: " + name);
                }

                // FileMode.Create overwrites any existing file at the path, and FileShare.None
                // blocks other access while the copy runs.
                using (FileStream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }

            return targetPath;
        }

        private static bool IsDotNet45OrLater()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    object release = (key == null) ? null : key.GetValue("Release");
                    // The is int test passes only when the value is stored as a DWORD; a missing
                    // key, a missing value or any other value type fails. The threshold is 378389.
                    if (release is int && (int)release >= 378389)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private static void ShowPrerequisiteMissing()
        {
            // Choosing Yes opens a download page through the shell, and any failure to launch it
            // is ignored; Main returns 1 whichever button is chosen.
            DialogResult result = MessageBox.Show(
                "本安装程序需要 .NET Framework 4.5 或更高版本。请安装 .NET Framework 后重新运行本安装程序。\r\n\r\n"
                    + "This setup requires the .NET Framework 4.5 or later. Please install the .NET Framework and run this setup again.\r\n\r\n"
                    + "是否现在打开下载页面？ / Open the download page now?",
                ProductName + " Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo("https://www.microsoft.com/en-us/download/details.aspx?id=30653");
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                catch
                {
                }
            }
        }
    }
}
