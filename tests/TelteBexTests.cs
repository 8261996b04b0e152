/*
 * Starts the TelteBex gateway as a child process and checks what it puts on its pipe, how it exits
 * and what it logs. The `Gateway` helper redirects the child's standard input and output and
 * points Mono's event log at a test directory. It also sends Unix signals with `kill` and offers
 * `until`, a polling loop that pumps WinForms messages. `readMessage` opens the pipe before acting
 * and expects one 24-byte read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // TelteBex started as the README starts it, with lines typed on its standard input.
    sealed class Gateway : IDisposable
    {
        public const string GW = "/tmp/MelbeNorRSA_GW", EventLog = "/tmp/MelbeNorRSA_tests";
        /// <summary>
        /// Resolves four levels up from the test output folder and then into the SolreVel Debug
        /// build.
        /// </summary>
        public static readonly string Dir = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "../../../../SolreVel/bin/Debug/net48"));
        public readonly Process Process;

        public Gateway(string dir = null)
        {
            // Runs the file named TelteBex in that directory, with "TelteBex.exe" as its only
            // argument and the same directory as its working directory.
            var info = new ProcessStartInfo(Path.Combine(dir ?? Dir, "TelteBex"), "TelteBex.exe")
                { WorkingDirectory = dir ?? Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // With Mono's local event log type, entries go to files under this directory;
            // `ExceptionAtStart` reads MelbeNorRSA/1.log from there.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLog;
            Process = Process.Start(info);
        }

        public void signal(string name)
        {
            // Runs, for example, "kill -INT 1234" and waits only for the kill command, not for the
            // target to exit.
            Process.Start("kill", "-" + name + " " + Process.Id).WaitForExit();
        }

        // Waits up to 10 s for the condition, pumping the window's messages meanwhile.
        public static bool until(Func<bool> condition)
        {
            // Polls at most 200 times with 50 ms between tries, about 10 s; the final check means
            // a condition that turns true on the last wait still counts.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                // Pumping here lets window handlers run on the test thread, which is blocked
                // otherwise.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            // Skips the signal when the process has already gone, and waits at most 10 s without
            // forcing it to end.
            if (!Process.HasExited)
            {
                signal("INT");
                Process.WaitForExit(10000);
            }
        }
    }

    public class TelteBexTests
    {
        // Opens the gateway's pipe before the act, so the message can't be missed.
        static string readMessage(Action act)
        {
            // 24 bytes is `sizeof(MessageGS)`.
            var message = new byte[24];
            // Waits until the gateway has created its pipe, so opening it cannot fail early.
            Assert.True(Gateway.until(() => File.Exists(Gateway.GW)));
            using (var pipe = File.OpenRead(Gateway.GW))
            {
                act();
                // Requires the whole message to arrive in a single read.
                Assert.Equal(24, pipe.Read(message, 0, 24));
            }
            // Decodes as ASCII, so any byte above 127 would come back as '?'.
            return Encoding.ASCII.GetString(message);
        }

        [Fact]
        public void TypedLine_ArrivesAsOneMessage_WhileTelteBexStaysUp()
        {
            using (var gw = new Gateway())
            {
                // "gl 7 9 PDV 3" becomes '{', 'g', 'l', status 7, value 9 as bytes 9,0,0,0, then
                // "PDV 3", padded with NULs to 24 bytes.
                Assert.Equal("{gl\u0007\u0009\0\0\0PDV 3".PadRight(24, '\0'),
                    readMessage(() => gw.Process.StandardInput.WriteLine("gl 7 9 PDV 3")));
                // Still running after 500 ms shows that one typed line does not end the process.
                Assert.False(gw.Process.WaitForExit(500));
            }
        }

        [Fact]
        public void SecondCopy_ExitsAtOnceWithZero()
        {
            using (var first = new Gateway())
            {
                // Waits until the first copy's pipe exists, so the second copy finds the gateway
                // already up.
                Assert.True(Gateway.until(() => File.Exists(Gateway.GW)));
                var second = new Gateway();
                Assert.True(second.Process.WaitForExit(10000));
                Assert.Equal(0, second.Process.ExitCode);
                Assert.False(first.Process.HasExited);
            }
        }

        [Fact]
        public void Sigint_SendsGDThenEndsWithZero()
        {
            using (var gw = new Gateway())
            {
                Assert.StartsWith("{gD", readMessage(() => gw.signal("INT")));
                Assert.True(gw.Process.WaitForExit(10000));
                Assert.Equal(0, gw.Process.ExitCode);
            }
        }

        [Fact]
        public void ExceptionAtStart_IsWrittenToEventLog()
        {
            // Copies only these three files into a separate directory; the test expects the
            // gateway's start to fail there with an error naming Kernel32.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TelteBexNoKernel32")).FullName;
            foreach (string name in new[] { "TelteBex", "TelteBex.exe", "libLibMelbeNorRSAGW.so" })
            {
                File.Copy(Path.Combine(Gateway.Dir, name), Path.Combine(dir, name), true);
            }
            // Removes any earlier log so a previous run's file cannot satisfy the check below.
            if (Directory.Exists(Gateway.EventLog))
            {
                Directory.Delete(Gateway.EventLog, true);
            }
            using (var gw = new Gateway(dir))
            {
                Assert.True(gw.Process.WaitForExit(10000));
            }
            Assert.Contains("Kernel32", File.ReadAllText(Path.Combine(Gateway.EventLog, "MelbeNorRSA/1.log")));
        }
    }
}
