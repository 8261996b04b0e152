/*
 * Builds a small status window for a gateway, with a column of labels and a button on the left, a
 * port list in the middle and a log list on the right. The constructor lays out the controls,
 * shows zeroed, disconnected texts and creates `Work` with the finished form. The form calls
 * `work.start` once its handle exists, and calls `close` and then `Dispose` when the window
 * closes. The Atualizar button sends a 24-byte `MessageGS` through `work.write`. The public
 * setters only rewrite label text or list items; nothing in this class calls them after
 * construction.
 */
using System;
using System.Windows.Forms;

namespace Interface
{
    class Interface : Form
    {
        internal Work work;
        internal Label lblStatus = new Label(), lblConexao = new Label(), lblNCon = new Label(),
            lblNErro = new Label(), lblQtdPdv = new Label();
        internal ListBox lstPortas = new ListBox(), lstLog = new ListBox();
        internal Button btnAtualizar = new Button();

        public Interface()
        {
            Text = "Interface";
            Width = 520;
            Height = 280;
            // Stacks these six controls 35 px apart and 30 px high, so the button, at index 5,
            // sits at y = 10 + 35 × 5 = 185.
            Control[] left = { lblStatus, lblConexao, lblNCon, lblNErro, lblQtdPdv, btnAtualizar };
            for (int i = 0; i < left.Length; i++)
            {
                left[i].SetBounds(10, 10 + 35 * i, 190, 30);
            }
            lstPortas.SetBounds(210, 10, 90, 210);
            lstLog.SetBounds(310, 10, 190, 210);
            Controls.AddRange(left);
            Controls.Add(lstPortas);
            Controls.Add(lstLog);
            // Gives every label its starting text before any gateway data arrives: status 0,
            // disconnected and zero counts.
            setStatusGW(0);
            setDisconnect();
            setNConPdv(0);
            setNErroPdv(0);
            updateQtdPdv(0);
            btnAtualizar.Text = "Atualizar";
            // The button starts disabled; only `enableBtnAtualizar` or `enableButtons` turns it
            // back on.
            btnAtualizar.Enabled = false;
            btnAtualizar.Click += this.btnAtualizar_Click;
            // `Work` is created last, because it receives `this` after all controls exist.
            work = new Work(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Starts the work only after the base handler, once the window has a handle.
            work.start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closes and disposes the work before the form finishes closing.
            work.close();
            work.Dispose();
            base.OnFormClosing(e);
        }

        // Sends the gateway p u; the button stays disabled until the gateway's p u.
        private unsafe void btnAtualizar_Click(object sender, EventArgs e)
        {
            MessageGS msg;
            // Zeroes the whole struct, so `status`, `value` and all 16 text bytes go out as zeros.
            Native.InitMessage(&msg);
            Native.SetMessageStart(&msg, (sbyte)'{');
            msg.type = (sbyte)'p';
            msg.code = (sbyte)'u';
            // Sends exactly `sizeof(MessageGS)` bytes, which is 24.
            work.write((sbyte*)&msg, (uint)sizeof(MessageGS));
            btnAtualizar.Enabled = false;
        }

        public void enableBtnAtualizar()
        {
            btnAtualizar.Enabled = true;
        }

        public void enableButtons()
        {
            btnAtualizar.Enabled = true;
        }

        public void disableButtons()
        {
            btnAtualizar.Enabled = false;
        }

        public void setStatusGW(sbyte status)
        {
            // Prints the signed byte as a number; for example, 5 gives "Status do gateway: 5".
            lblStatus.Text = "Status do gateway: " + status;
        }

        public void updateUI()
        {
            lblConexao.Text = "Conectado";
        }

        public void setDisconnect()
        {
            lblConexao.Text = "Desconectado";
        }

        public void setNConPdv(uint n)
        {
            lblNCon.Text = "PDVs conectados: " + n;
        }

        public void setNErroPdv(uint n)
        {
            lblNErro.Text = "PDVs com erro: " + n;
        }

        public void updateQtdPdv(uint n)
        {
            lblQtdPdv.Text = "Quantidade de PDVs: " + n;
        }

        public void clearPortList()
        {
            lstPortas.Items.Clear();
        }

        public void sendPortList(string ports)
        {
            // Splits on spaces and drops empty pieces, so "4001  4002" adds two items; it appends
            // and never clears, so replacing the list needs `clearPortList` first.
            lstPortas.Items.AddRange(ports.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void sendLogList(string line)
        {
            // Appends one item per call; the log is never trimmed.
            lstLog.Items.Add(line);
        }
    }
}
