using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ZENRILIN_Switch_Utility
{
    /// <summary>
    /// Starts the main program (APP_EXEC beside this exe) unless a window titled APP_WINDOWSNAME is
    /// already open. The main program closes the owner window itself once it runs; when it is
    /// already open or cannot be started, the owner window is closed here.
    /// </summary>
    public class ProcessCmd
    {
        public ProcessCmd(Window owner)
        {
            if (MainWindow.FindWindow(null, OEMManager.Current.APP_WINDOWSNAME) != IntPtr.Zero)
            {
                owner.Close();
                return;
            }

            string exec = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OEMManager.Current.APP_EXEC);
            try
            {
                Process.Start(new ProcessStartInfo(exec) { WorkingDirectory = Path.GetDirectoryName(exec) });
                Log.Info($"ZENRILIN CAST AutoStart: {exec} started.");
            }
            catch (Exception ex)
            {
                Log.Error($"ZENRILIN CAST AutoStart: {exec} could not be started.", ex);
                owner.Close();
            }
        }
    }
}
