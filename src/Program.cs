/*
 * Enables visual styles and GDI text rendering before any form exists, then runs UdpSendForm as
 * the main window.
 */
using System;
using System.Windows.Forms;

namespace UdpSendTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UdpSendForm());
        }
    }
}
