/*
 * Stand-in for the game client, which is a host program and not rebuilt here. The launcher starts
 * it as BrandInfo.Name + "OT-window.exe"; it only opens a window that shows the PATH and working
 * folder it was started with.
 */
using System;
using System.Windows.Forms;

internal static class Client
{
    [STAThread]
    private static void Main()
    {
        Form window = new Form { Text = "Game client stand-in", Width = 700, Height = 300 };
        window.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
            Text = "Working folder: " + Environment.CurrentDirectory + "\r\nPATH: " + Environment.GetEnvironmentVariable("PATH") });
        Application.Run(window);
    }
}
