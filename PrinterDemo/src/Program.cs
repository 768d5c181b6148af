/*
 * Starts the demo by running Form1 as the main form on an MTA thread.
 */
using System;
using System.Windows.Forms;

namespace PrinterDemo
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [MTAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
