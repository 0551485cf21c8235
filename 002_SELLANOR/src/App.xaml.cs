using System.Windows;
using GallaRo;

namespace SELLANOR
{
    /// <summary>
    /// The start: sets the OEM profile before anything reads OEMManager.Current, then opens Main
    /// through StartupUri.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
            base.OnStartup(e);
        }
    }
}
