/*
 * Exposes one static WPF routed command for command bindings to handle and invoke.
 */
using System.Windows.Input;

namespace SELLANOR.Page.MainLCDDisplay
{
    public static class CustomCommands
    {
        /// <summary>
        /// Arguments are the display text, the command name and the owner type.
        /// </summary>
        public static readonly RoutedUICommand ToggleStrikethrough = new RoutedUICommand(
            "Toggle Strikethrough",
            "ToggleStrikethrough",
            typeof(CustomCommands));
    }
}
