/*
 * Drives the real window against a running TelteBex process through the `Gateway` helper.
 * `connected` first shows the form with no gateway and checks that the button is disabled. It then
 * starts the gateway, waits for the button to be enabled, runs the test's action, and disposes the
 * gateway to send SIGINT. After that it waits for the button to be disabled again and checks that
 * `ReadLoop` and `write` both return -1. Each test types lines into the gateway's standard input
 * and polls `shown` until the expected text appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class InterfaceTests
    {
        // The window, shown before TelteBex is up, is enabled only once connected; after the act,
        // TelteBex's gD ends the read loop and the pipes.
        static unsafe void connected(Action<Gateway, Interface.Interface> act)
        {
            var form = new Interface.Interface();
            form.Show();
            var time = Stopwatch.StartNew();
            // The condition turns true only after 1.5 s, so this waits the whole time while
            // pumping messages and lets the window run with no gateway present.
            Gateway.until(() => time.ElapsedMilliseconds > 1500);
            Assert.False(form.btnAtualizar.Enabled);
            using (var gw = new Gateway())
            {
                Assert.True(Gateway.until(() => form.btnAtualizar.Enabled));
                act(gw, form);
                // The explicit Dispose sends SIGINT; the `using` block's Dispose then signals
                // again only if the process has not exited.
                gw.Dispose();
                Assert.True(Gateway.until(() => !form.btnAtualizar.Enabled));
            }
            // A one-byte buffer, used only to show that `write` now fails.
            sbyte b = 0;
            Assert.Equal(-1, form.work.ReadLoop());
            Assert.Equal(-1, form.work.write(&b, 1));
            form.Close();
        }

        // Everything the window shows, each control between bars, list items separated by spaces.
        static string shown(Interface.Interface form)
        {
            // Both lists render as space-joined items, so an empty list leaves two adjacent bars,
            // and an expected string bounded by bars matches whole fields only.
            return "|" + string.Join("|", form.lblStatus.Text, form.lblConexao.Text, form.lblNCon.Text,
                form.lblNErro.Text, form.lblQtdPdv.Text, string.Join(" ", form.lstPortas.Items.Cast<string>()),
                string.Join(" ", form.lstLog.Items.Cast<string>())) + "|";
        }

        /// <summary>
        /// Each typed line is type and code letters, then status, value and text; for example, "pc
        /// 0 3" sets value 3, and "gC 5" sets status 5.
        /// </summary>
        [Theory]
        [InlineData("gC 5", "|Status do gateway: 5|")]
        [InlineData("gc", "|Conectado|")]
        [InlineData("gc\ngd", "|Desconectado|")]
        [InlineData("gl 0 0 abc\ngl 0 0 PDV 3 sem resposta", "|abc PDV 3 sem respos|")]
        [InlineData("gp 0 0 1\ngp 0 0 4001 4002", "|4001 4002|")]
        [InlineData("pc 0 3", "|PDVs conectados: 3|")]
        [InlineData("pe 0 2", "|PDVs com erro: 2|")]
        [InlineData("pl 0 7", "|Quantidade de PDVs: 7|")]
        public void Window_ShowsGatewayMessages(string lines, string expected)
        {
            connected((gw, form) =>
            {
                gw.Process.StandardInput.WriteLine(lines);
                Assert.True(Gateway.until(() => shown(form).Contains(expected)), shown(form));
            });
        }

        [Fact]
        public void Atualizar_SendsPuAndWaitsForTheNextPu()
        {
            connected((gw, form) =>
            {
                // Starts reading before the click so the line the gateway prints for the incoming
                // message cannot be missed.
                var printed = gw.Process.StandardOutput.ReadLineAsync();
                form.btnAtualizar.PerformClick();
                // The button is disabled at once, before any reply arrives.
                Assert.False(form.btnAtualizar.Enabled);
                Assert.True(Gateway.until(() => printed.IsCompleted));
                Assert.StartsWith("pu", printed.Result);
                // Typing "pu" makes the gateway send pu back, and the test expects that reply to
                // re-enable the button.
                gw.Process.StandardInput.WriteLine("pu");
                Assert.True(Gateway.until(() => form.btnAtualizar.Enabled));
            });
        }

        [Fact]
        public void ShortMessage_KeepsNoFieldOfThePreviousOne()
        {
            connected((gw, form) =>
            {
                gw.Process.StandardInput.WriteLine("pc 0 3");
                Assert.True(Gateway.until(() => shown(form).Contains("|PDVs conectados: 3|")));
                // Writes straight into the gateway pipe, bypassing standard input, and sends only
                // 4 of the 24 bytes.
                using (var pipe = new FileStream(Gateway.GW, FileMode.Open, FileAccess.Write))
                {
                    pipe.Write(new byte[] { (byte)'{', (byte)'p', (byte)'c', 0 }, 0, 4);
                }
                // The count drops back to 0, so the 3 from the earlier "pc 0 3" message must not
                // survive into the short one.
                Assert.True(Gateway.until(() => shown(form).Contains("|PDVs conectados: 0|")));
            });
        }

        [Fact]
        public void ConnectsOnceTheGatewayIsUp_AndGDEndsTheReadLoop()
        {
            // An empty action exercises only the connect and disconnect cycle inside `connected`.
            connected((gw, form) => { });
        }

        [Fact]
        public unsafe void ClosingTheWindow_ClosesThePipes()
        {
            // Here the gateway starts before the window, the reverse of the order in `connected`.
            using (var gw = new Gateway())
            {
                var form = new Interface.Interface();
                form.Show();
                Assert.True(Gateway.until(() => form.btnAtualizar.Enabled));
                form.Close();
                sbyte b = 0;
                // Once the window is closed, `write` returns -1 without any gD from the gateway.
                Assert.Equal(-1, form.work.write(&b, 1));
                // Killed, the gateway sends nothing to the read that the closed window left waiting.
                gw.signal("KILL");
                // Waits for the killed process, then removes both pipe paths left in /tmp so later
                // tests start clean.
                gw.Process.WaitForExit();
                File.Delete(Gateway.GW);
                File.Delete("/tmp/MelbeNorRSA_UI");
            }
        }
    }
}
