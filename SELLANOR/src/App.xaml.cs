using System.Windows;
using GallaRo;

namespace SELLANOR
{
    /// <summary>
    /// The start: sets the OEM profile before anything reads OEMManager.Current, makes the per-user
    /// folders the pages write to, then opens Main through StartupUri.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
            if (!AppLocalPaths.EnsureFolders(out string error))
            {
                Log.Error(OEMManager.AppName + ": App: the user folders cannot be written: " + error);
            }
            base.OnStartup(e);
        }
    }
}
