/*
 * Runs the application with Form1 as its main window.
 */
using System;
using System.Windows.Forms;


namespace CusTouchTest
{
    static class Program
    {
        [MTAThread]
        static void Main()
        {
            Application.Run(new Form1());

        }

    }

}
