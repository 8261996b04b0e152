/*
 * Entry point that runs the `Interface` window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace Interface
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Interface());
        }
    }
}
