/*
 * Shows a ProcessIcon and runs a message loop with no form, disposing the icon once the loop
 * returns.
 */
using System;
using System.Windows.Forms;

namespace ChrBrotherApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();
                Application.Run();
            }
        }
    }
}
