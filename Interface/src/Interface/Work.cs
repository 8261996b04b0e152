/*
 * Bridges a Windows Forms window and a native gateway over two named pipes: one is read for
 * fixed-size messages and one is written with raw bytes. start creates the pipes and two
 * background threads. The connect thread retries until both pipes open, enables the window's
 * buttons and only then starts the read thread. The read loop reuses the single natively allocated
 * message in m, dispatches on its type and code, and marshals each matching handler to the UI
 * thread, where the handler reads its payload from that same message.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Interface
{
    partial class Work : IDisposable
    {
        private PipeClient pipeWrite = null, pipeRead = null;
        private Thread tR = null, tC = null;

        private Interface ui = null;
        private unsafe MessageGS* m = null;

        public unsafe Work(Interface i)
        {
            m = null;
            ui = i;
            // Allocates 24 native bytes for the message and initializes them in place. If
            // InitMessage throws, the finally block frees the buffer and m stays null. If the
            // allocation returns null, m is also left null.
            MessageGS* buffer = (MessageGS*)Native.@new(24u);
            bool constructed = false;
            MessageGS* created;
            try
            {
                if (buffer != null)
                {
                    created = Native.InitMessage(buffer);
                }
                else
                {
                    created = null;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Native.delete(buffer);
                }
            }
            m = created;
        }

        /// <summary>
        /// Builds no message, so m stays null; only the constructor taking the window allocates
        /// one.
        /// </summary>
        public unsafe Work()
        {
            m = null;
        }

        /// <summary>
        /// Connects both pipes on tC, retrying each second, then runs the read loop on tR.
        /// </summary>
        public void start()
        {
            pipeRead = new PipeClient();
            pipeWrite = new PipeClient();
            // tR is created here but started only by connectPipes, once both pipes are open.
            tR = new Thread(this.readPipe) { IsBackground = true };
            tC = new Thread(this.connectPipes) { IsBackground = true };
            tC.Start();
        }

        private void connectPipes()
        {
            // | rather than ||, so that each round tries both pipes.
            while ((pipeRead.isConnected() == 0 && pipeRead.connect(@"\\.\pipe\MelbeNorRSA_GW", Native.GENERIC_READ) == 0)
                | (pipeWrite.isConnected() == 0 && pipeWrite.connect(@"\\.\pipe\MelbeNorRSA_UI", Native.GENERIC_WRITE) == 0))
            {
                // Waits one second between rounds. A pipe that is already connected is skipped in
                // later rounds because its isConnected check short-circuits the connect call.
                Native.Sleep(1000);
            }
            // Invoke runs enableButtons on the UI thread and blocks until it finishes, so the
            // buttons are enabled before any message is read.
            ui.Invoke(new MethodInvoker(this.enableButtons));
            tR.Start();
        }

        private void readPipe()
        {
            ReadLoop();
            // A window already closed has no buttons left to disable.
            if (!ui.IsDisposed)
            {
                ui.Invoke(new MethodInvoker(this.disableButtons));
            }
        }

        public unsafe int ReadLoop()
        {
            if (pipeRead.isConnected() != 0)
            {
                do
                {
                    // Resets the one shared message buffer before each read.
                    Native.ResetMessage(m);
                    // A failed or zero-byte read, or a read pipe no longer flagged as connected,
                    // ends the loop with -1.
                    if ((pipeRead.read(m) <= 0) || (pipeRead.isConnected() != 1))
                    {
                        return -1;
                    }

                    Native.SetMessageStart(m, (sbyte)'{');
                    // Dispatch is by type, then by code. For example, type 'p' with code 'l'
                    // passes the message value to updateQtdPdv. Control.Invoke is synchronous, so
                    // each handler reads m before the next ResetMessage runs. Unknown types or
                    // codes are ignored.
                    switch (Native.GetMessageType(m))
                    {
                        case 'g':
                            switch (Native.GetMessageCode(m))
                            {
                                case 'C':
                                    ui.Invoke(new MethodInvoker(this.setStatus));
                                    break;
                                case 'D':
                                    // Code 'D' closes both pipes. The loop condition then finds
                                    // the read pipe closed and ReadLoop returns, after which
                                    // readPipe disables the buttons.
                                    if (pipeWrite.isConnected() != 0)
                                        pipeWrite.disconnect();
                                    if (pipeRead.isConnected() != 0)
                                        pipeRead.disconnect();
                                    Native.Sleep(500);
                                    break;
                                case 'c':
                                    ui.Invoke(new MethodInvoker(this.updateUI));
                                    break;
                                case 'd':
                                    ui.Invoke(new MethodInvoker(this.setDisconnect));
                                    break;
                                case 'l':
                                    ui.Invoke(new MethodInvoker(this.sendLogList));
                                    break;
                                case 'p':
                                    // Two separate invocations in this order, so the port list is
                                    // cleared before the new list text is sent.
                                    ui.Invoke(new MethodInvoker(this.clearPortList));
                                    ui.Invoke(new MethodInvoker(this.sendPortList));
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case 'p':
                            switch (Native.GetMessageCode(m))
                            {
                                case 'c':
                                    ui.Invoke(new MethodInvoker(this.setNCon));
                                    break;
                                case 'e':
                                    ui.Invoke(new MethodInvoker(this.setNErroCon));
                                    break;
                                case 'l':
                                    ui.Invoke(new MethodInvoker(this.updateQtdPdv));
                                    break;
                                case 'u':
                                    ui.Invoke(new MethodInvoker(this.enableBtnAtualizar));
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }
                while (pipeRead.isConnected() != 0);
            }

            return -1;
        }

        /// <summary>
        /// Returns the byte count from WriteFile, or -1 when the write pipe isn't connected or the
        /// write fails.
        /// </summary>
        public unsafe int write(sbyte* buffer, uint length)
        {
            if (pipeWrite.isConnected() != 0)
            {
                return pipeWrite.write(buffer, length);
            }
            
            return -1;
        }

        public void enableBtnAtualizar()
        {
            ui.enableBtnAtualizar();
        }

        public void disableButtons()
        {
            ui.disableButtons();
        }

        public void enableButtons()
        {
            ui.enableButtons();
        }

        /// <summary>
        /// Runs on the UI thread while ReadLoop waits in Invoke, so m still holds the message that
        /// triggered it.
        /// </summary>
        public unsafe void setStatus()
        {
            ui.setStatusGW(Native.GetMessageStatus(m));
        }

        /// <summary>
        /// Needs start to have run, because the pipes are created there. Only pipes still flagged
        /// as connected are closed.
        /// </summary>
        public void close()
        {
            if (pipeRead.isConnected() != 0)
            {
                pipeRead.disconnect();
            }
            
            if (pipeWrite.isConnected() != 0)
            {
                pipeWrite.disconnect();
            }
        }

        public void updateUI()
        {
            ui.updateUI();
        }

        public void setDisconnect()
        {
            ui.setDisconnect();
        }

        public unsafe void sendLogList()
        {
            ui.sendLogList(Native.GetMessageText(m));
        }

        public unsafe void sendPortList()
        {
            ui.sendPortList(Native.GetMessageText(m));
        }

        public unsafe void updateQtdPdv()
        {
            ui.updateQtdPdv(Native.GetMessageValue(m));
        }

        public void clearPortList()
        {
            ui.clearPortList();
        }

        public unsafe void setNCon()
        {
            ui.setNConPdv(Native.GetMessageValue(m));
        }

        public unsafe void setNErroCon()
        {
            ui.setNErroPdv(Native.GetMessageValue(m));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.DestructorCore();
            }
        }

        /// <summary>
        /// Frees the native message and nulls m, so a second Dispose passes null rather than the
        /// freed pointer.
        /// </summary>
        private unsafe void DestructorCore()
        {
            Native.delete(m);
            m = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
