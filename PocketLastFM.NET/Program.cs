/*
 * Entry point: runs FormMain on a single-threaded apartment message loop.
 */
using System;
using System.Windows.Forms;

namespace PocketLastFM.NET
{
	public delegate void VoidDelegate();

	public static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new FormMain());
		}
	}
}
