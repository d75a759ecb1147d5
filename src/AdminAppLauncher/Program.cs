/*
 * Launches a given executable with elevation through the shell "runas" verb, driven by
 * command-line options. Main parses the options and returns quietly if a process with the target's
 * file name is already running. It then takes a named mutex derived from the target's full path,
 * so a second launcher for the same target exits at once. While holding the mutex it can loop with
 * a retry dialog until another program has stopped, then checks that the file exists and starts
 * it. The mutex is released in a finally block after the launch attempt.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Linq;

namespace AppLauncher
{
    internal class Program
    {
        // アセンブリ
        private static readonly Assembly asm = Assembly.GetExecutingAssembly();

        // アセンブリ名
        private static readonly string asmName = asm.GetName().Name;

        // パラメータ
        internal static class Parameter
        {
            public const string Target = "--target";
            public const string RequireNotRunning = "--require-not-running";
        }

        // コマンドライン パーサー
        private static class CommandLineParser
        {
            /// <summary>
            /// Reads the arguments as flag/value pairs and stops at the first token that does not
            /// start with "--", or at a flag with no value after it, ignoring the rest. Keys are
            /// case-insensitive and a repeated flag keeps its last value; for example, ["--target",
            /// "a.exe", "x", "y"] yields one entry.
            /// </summary>
            public static Dictionary<string, string> Parse(string[] args)
            {
                var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < args.Length; i += 2)
                {
                    // A lone ["--target"] leaves the dictionary empty, so Main shows the usage
                    // text.
                    if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                    {
                        break;
                    }
                    options[args[i]] = args[i + 1];
                }
                return options;
            }
        }

        // Shell 関数
        internal static class ShellVerb
        {
            public const string RunAs = "runas";
        }

        internal static void Main(string[] args)
        {
            var options = CommandLineParser.Parse(args);

            // パラメータがなければ使い方表示
            if (options.Count == 0)
            {
                ShowHowToUse();
                return;
            }

            // Options that lack --target, such as only --require-not-running, also lead to the
            // usage text.
            if (!options.TryGetValue(Parameter.Target, out string targetPath))
            {
                ShowHowToUse();
                return;
            }

            // 既に実行されていれば後続の動作不要（OK）
            if (IsProcessRunning(targetPath))
            {
                return;
            }

            // 多重起動防止
            using (var mutex = TryAcquireTargetMutex(targetPath))
            {
                // 実行待ちなら後続の動作不要（OK）
                if (mutex == null)
                {
                    return;
                }

                try
                {
                    // 起動前に稼働しているソフトがあれば停止を要求
                    if (options.TryGetValue(Parameter.RequireNotRunning, out string requireNotRunningPath) &&
                        !EnsureNotRunningWithRetry(requireNotRunningPath))
                    {
                        return;
                    }

                    // 起動
                    LaunchAsAdministrator(targetPath);
                }
                finally
                {
                    // Reached only when this thread created, and so owns, the mutex; it is
                    // released here before the using block disposes it.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Builds the usage text for both options and shows it in an information dialog.
        /// </summary>
        private static void ShowHowToUse()
        {
            var sb = new StringBuilder();
            _ = sb.Append("指定したファイルを実行します。\n");

            _ = sb.Append('\n');
            _ = sb.AppendFormat(
                "{0} {1} {2} [{3}] [{4}]",
                asmName,
                Parameter.Target,
                "ファイルパス1",
                Parameter.RequireNotRunning,
                "ファイルパス2");
            _ = sb.Append('\n');

            _ = sb.Append('\n');
            _ = sb.AppendFormat(
                "  {0} ... 管理者権限で実行させる機能。",
                Parameter.Target);

            _ = sb.Append('\n');
            _ = sb.AppendFormat(
                "  {0} ... 管理者権限で実行するファイルパス。",
                "ファイルパス1");

            _ = sb.Append('\n');

            _ = sb.Append('\n');
            _ = sb.AppendFormat(
                "  {0} ... 停止が必要なソフトの終了確認機能。",
                Parameter.RequireNotRunning);

            _ = sb.Append('\n');
            _ = sb.AppendFormat(
                "  {0} ... 停止が必要なソフトのファイルパス。",
                "ファイルパス2");

            _ = MessageBox.Show(
                sb.ToString(),
                asmName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static Mutex TryAcquireTargetMutex(string targetPath)
        {
            var name = CreateTargetMutexName(targetPath);
            // Passing true for initial ownership gives this thread ownership only when it creates
            // the mutex; an existing mutex is not owned, so it is disposed and null is returned.
            var mutex = new Mutex(true, name, out bool createdNew);

            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }

            return mutex;
        }

        private static string CreateTargetMutexName(string targetPath)
        {
            // The full, upper-cased path makes relative or differently cased spellings of one file
            // map to the same name.
            var normalizedPath = Path.GetFullPath(targetPath)
                .ToUpperInvariant();

            byte[] hashBytes;

            using (var sha256 = SHA256.Create())
            {
                hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(normalizedPath));
            }

            // The hash gives a fixed-length name with no backslashes: 32 SHA-256 bytes become 44
            // Base64 characters, with '/' and '+' swapped for '_' and '-'.
            var hash = Convert.ToBase64String(hashBytes)
                .Replace("/", "_")
                .Replace("+", "-");

            return $"{asmName}_{hash}";
        }

        private static bool IsProcessRunning(string exePath)
        {
            var processes = Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(exePath));

            // True when at least one process has the matching name.
            return processes.Any();
        }

        private static bool EnsureNotRunningWithRetry(string exePath)
        {
            // Repeats until the program is gone, returning true, or the user picks Cancel,
            // returning false so that Main skips the launch.
            while (true)
            {
                if (!IsProcessRunning(exePath))
                {
                    break;
                }

                var targetName = Path.GetFileName(exePath);

                var res = MessageBox.Show(
                    "次のソフトが起動しているため、この操作を続行できません。\n\n" +
                    $"{targetName}\n\n" +
                    "ソフト終了後、「再試行」を押してください。",
                    asmName,
                    MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Warning);

                if (res == DialogResult.Cancel)
                {
                    return false;
                }
            }

            // チェックOK
            return true;
        }

        private static void LaunchAsAdministrator(string targetPath)
        {
            // Checked after the mutex is taken; a missing file only shows an error dialog.
            if (!File.Exists(targetPath))
            {
                _ = MessageBox.Show(
                    $"実行ファイル '{targetPath}' は見つかりません。",
                    asmName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            try
            {
                // ProcessStartInfo を使用して runas を指定
                var startInfo = new ProcessStartInfo
                {
                    FileName = targetPath,
                    UseShellExecute = true,
                    Verb = ShellVerb.RunAs
                };

                // プロセスを開始
                _ = Process.Start(startInfo);
            }
            catch
            {
                return;
            }
        }
    }
}
