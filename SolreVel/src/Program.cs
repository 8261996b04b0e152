/*
 * Exits early when more than one process named TelteBex is running, then runs the native
 * connect_ssl routine on a worker thread and blocks until it returns. A console control handler
 * registered beforehand calls disconnect_ssl and polls isClosed before reporting the event
 * handled. Any exception raised during startup is written as an error entry to the Windows event
 * log under the MelbeNorRSA source.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace SolreVel
{
    class Program
    {
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            /// <summary>
            /// Values 3 and 4 are skipped so these match the Windows console control codes, making
            /// CTRL_SHUTDOWN_EVENT equal 6.
            /// </summary>
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        [System.Runtime.InteropServices.DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

        [System.Runtime.InteropServices.DllImport("LibMelbeNorRSAGW.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void connect_ssl();

        [System.Runtime.InteropServices.DllImport("LibMelbeNorRSAGW.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void disconnect_ssl();

        [System.Runtime.InteropServices.DllImport("LibMelbeNorRSAGW.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern bool isClosed();

        static Thread process;

        static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            disconnect_ssl();
            // Polls every 100 ms, so the handler returns only once isClosed reports true.
            do
            {
                Thread.Sleep(100);
            }
            while (isClosed() != true);

            // Returning true marks the event as handled, so Windows does not pass it on to the
            // next handler in its chain.
            return true;
        }

        static void Main(string[] args)
        {
            try
            {
                int iCnt = 0;
                Process[] vProcs = Process.GetProcesses();
                foreach (Process vP in vProcs)
                {
                    if (vP.ProcessName.Equals("TelteBex"))
                    {
                        iCnt++;
                    }
                }
                // If this executable runs as TelteBex, its own process is counted too, so a count
                // above one means another instance exists.
                if (iCnt > 1)
                {
                    Environment.Exit(0);
                }

                HandlerRoutine hr = new HandlerRoutine(ConsoleCtrlCheck);
                SetConsoleCtrlHandler(hr, true);

                process = new Thread(connect_ssl);
                process.Start();
                process.Join();
                // Keeps the delegate reachable until Join returns, so the native handler pointer
                // stays valid while connect_ssl runs.
                GC.KeepAlive(hr);
            }
            catch (Exception e)
            {
                if (!EventLog.SourceExists("MelbeNorRSA"))
                {
                    EventLog.CreateEventSource(
                        "MelbeNorRSA", "MelbeNorRSA");
                }
                EventLog vEvtLog = new EventLog();
                vEvtLog.Source = "MelbeNorRSA";
                vEvtLog.WriteEntry(e.Message, EventLogEntryType.Error);
                vEvtLog.Dispose();
            }
        }
    }
}
