/*
 * These tests call Program.Main with command-line arguments and check two effects: the dialogs it
 * shows and whether a shell script target ran, which is seen through the marker file the script
 * creates. The constructor builds a temp folder and an executable script for each test. It also
 * starts a 100 ms timer that records every newly opened form and then clicks the button whose text
 * equals answer, after running onShown. Tests set answer and onShown before calling Main. Run
 * keeps named processes alive, and Dispose kills them and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AppLauncher.Tests
{
    public class ProgramTests : IDisposable
    {
        // テストごとの作業フォルダと、プロセス名に使う名前
        private readonly string name = Path.GetRandomFileName().Replace(".", "");
        private readonly string dir;

        // 起動されるとマーカーを作るスクリプト
        private readonly string target;

        // テストで起動したプロセス
        private readonly List<Process> processes = new List<Process>();

        // 表示されたダイアログ（キャプションとボタンの文字）
        private readonly List<(string Caption, string[] Buttons)> dialogs = new List<(string, string[])>();

        // ダイアログに応答するタイマー
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        // ダイアログで押すボタンと、押す前の処理
        private string answer = "OK";
        private Action onShown = () => { };

        public ProgramTests()
        {
            dir = Path.Combine(Path.GetTempPath(), name);
            _ = Directory.CreateDirectory(dir);
            target = Path.Combine(dir, name + ".sh");
            File.WriteAllText(target, $"#!/bin/sh\ntouch '{dir}/marker'\n");
            // The wait ensures the script is executable before any test launches it.
            Process.Start("chmod", $"+x '{target}'").WaitForExit();

            // 表示されたダイアログを記録し、onShown の後に answer を押す
            var answered = new HashSet<Form>();
            timer.Tick += (sender, e) =>
            {
                // answered.Add returns true only the first time a form is seen, so each dialog is
                // recorded and answered once. ToList snapshots OpenForms so that clicking, which
                // may close the form, does not change the collection being enumerated.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(answered.Add).ToList())
                {
                    var buttons = form.Controls.OfType<Button>().ToList();
                    dialogs.Add((form.Text, buttons.Select(b => b.Text).ToArray()));
                    onShown();
                    buttons.First(b => b.Text == answer).PerformClick();
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
            // Processes that have already exited are skipped, such as the one the retry test
            // kills.
            foreach (var process in processes.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            // The recursive delete removes the script, the marker and the sleep copies.
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("")]
        [InlineData("--target")]
        [InlineData("--require-not-running x")]
        public void ShowsUsageWithoutTarget(string args)
        {
            // RemoveEmptyEntries turns "" into an empty array, so Main gets no arguments at all.
            Program.Main(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

            var dialog = Assert.Single(dialogs);
            Assert.Equal("AdminAppLauncher", dialog.Caption);
            Assert.Equal(new[] { "OK" }, dialog.Buttons);
        }

        [Fact]
        public void StartsTarget()
        {
            Program.Main(new[] { "--target", target });

            Assert.True(Started());
        }

        [Fact]
        public void SkipsTargetAlreadyRunning()
        {
            _ = Run(name);

            Program.Main(new[] { "--target", target });

            Assert.False(Started());
        }

        [Fact]
        public void ShowsErrorForMissingTarget()
        {
            Program.Main(new[] { "--target", Path.Combine(dir, "missing.sh") });

            Assert.Equal(new[] { "OK" }, Assert.Single(dialogs).Buttons);
        }

        [Fact]
        public void CancelWhileRequiredProcessRuns()
        {
            var required = Run(name + "b");

            answer = "Cancel";
            Program.Main(new[] { "--target", target, "--require-not-running", required });

            Assert.Equal(new[] { "Retry", "Cancel" }, Assert.Single(dialogs).Buttons);
            Assert.False(Started());
        }

        [Fact]
        public void RetryStartsTargetAfterRequiredProcessEnds()
        {
            var required = Run(name + "b");

            // 1 回目は稼働中のまま再試行、2 回目は終了させてから再試行
            answer = "Retry";
            // onShown runs before the click. At the first dialog the required process is still
            // running, so Retry shows the dialog again. At the second dialog the process is killed
            // first, so that Retry lets the target start.
            onShown = () =>
            {
                if (dialogs.Count == 2)
                {
                    processes[0].Kill();
                    processes[0].WaitForExit();
                }
            };
            Program.Main(new[] { "--target", target, "--require-not-running", required });

            Assert.Equal(2, dialogs.Count);
            Assert.True(Started());
        }

        [Fact]
        public void SecondLauncherForSameTargetReturns()
        {
            var required = Run(name + "b");

            // 1 つ目が確認ダイアログで待つ間に、同じファイルで 2 つ目を起動
            answer = "Cancel";
            // This second Main runs inside the timer tick while the first launcher's dialog is
            // open. The test expects it to return without showing another dialog or starting the
            // target.
            onShown = () => Program.Main(new[] { "--target", target });
            Program.Main(new[] { "--target", target, "--require-not-running", required });

            _ = Assert.Single(dialogs);
            Assert.False(Started());
        }

        // processName の名前で稼働するプロセス（/bin/sleep の複製）
        private string Run(string processName)
        {
            var path = Path.Combine(dir, processName);
            // Copying gives the sleep process a file name, and so a process name, chosen by the
            // test.
            File.Copy("/bin/sleep", path);
            processes.Add(Process.Start(path, "60"));
            return path;
        }

        // 対象ファイルが起動されたか（マーカーを最大 2 秒待つ）
        private bool Started()
        {
            // SpinUntil returns false after 2000 ms, so each test that expects no start takes
            // about two seconds.
            return SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "marker")), 2000);
        }
    }
}
