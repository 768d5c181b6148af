/*
 * Starts the application by running Form1's message loop on the main thread.
 */
namespace Demo
{
 using System;
 using System.Windows.Forms;
 using System.Drawing.Design;

 using System.Resources;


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
