using System.Windows;

namespace ZENRILIN_Switch_Utility
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        private ClassRegeditRun crr = new ClassRegeditRun();

        protected override void OnStartup(StartupEventArgs e)
        {
            // The OEM profile must be set before anything reads OEMManager.Current, since
            // ClassRegeditRun and Log both resolve their names from it.
            OEMManager.SetCurrent(OEMManager.OEMRegistry.GA);
            int i;

            // ReadAutoRunMode returns the first byte of this app's StartupApproved entry, or -1 when the entry
            // is absent; 1 and 3 both lead to an immediate shutdown.
            i = crr.ReadAutoRunMode();
            if(i == 1)
            {
                Current.Shutdown();
                return;
            }
            if (i == 3)
            {
                Current.Shutdown();
                return;
            }
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }
    }
}
