using SELLANOR.Common;

namespace GarraDor
{
    public static partial class GACommonMedia
    {
        /// <summary>
        /// Opens the convert tool (ConvertDialog) on its own, for no particular device; it asks
        /// for the file and writes to the temp folder.
        /// </summary>
        public static void CallConvertTools()
        {
            var dialog = new ConvertDialog();
            dialog.ApplyInitialSettings();
            dialog.ShowDialog();
        }
    }
}
