/*
 * Runs a frmDnD window, given the command-line arguments, until it closes.
 */
using System;
using System.Windows.Forms;

namespace ZalteNo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new frmDnD(args));
        }
    }
}
