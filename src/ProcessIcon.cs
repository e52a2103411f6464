/*
 * Owns the tray notify icon: Display sets its icon and tooltip, shows it and attaches the context
 * menu, whose creation also starts the HTTP service; Dispose removes it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;


namespace ChrBrotherApp 
{
    class ProcessIcon : IDisposable
    {
        NotifyIcon ni;
        public ProcessIcon()
        {
            ni = new NotifyIcon();
        }

        public void Display()
        {
            ni.Icon = ChrBrotherApp.Properties.Resources.SystemTrayApp;
            ni.Text = "Syrafen Health CHR Brother Label Printer Proxy Service";
            ni.Visible = true;
            ni.ContextMenuStrip = new ContextMenus().Create();
        }

        public void Dispose()
        {
            ni.Dispose();
        }
    }
}
