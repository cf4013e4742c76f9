/*
 * Declares the window's own routed commands as shared static instances, so command bindings and
 * menu items refer to the same objects. Each command is created by Make with its menu text.
 */
using System.Windows.Input;

namespace Elsavex.Application
{
    // The window's commands that ApplicationCommands and MediaCommands lack.
    public static class Commands
    {
        public static readonly RoutedUICommand SaveAsVst = Make("Save as Plugin...");
        public static readonly RoutedUICommand ExportJson = Make("Export Json...");
        public static readonly RoutedUICommand ExportWaves = Make("Export Waves...");
        public static readonly RoutedUICommand Exit = Make("Exit");
        public static readonly RoutedUICommand EditToFront = Make("Bring to Front");
        public static readonly RoutedUICommand EditToBack = Make("Send to Back");
        public static readonly RoutedUICommand EditContain = Make("Contain");
        public static readonly RoutedUICommand EditSnapToGrid = Make("Snap to Grid");
        public static readonly RoutedUICommand EditPreferences = Make("Preferences...");
        public static readonly RoutedUICommand HelpAbout = Make("About...");

        /// <summary>
        /// The text serves as both display text and command name, with Commands as the owner type,
        /// so two commands with the same text would share a name.
        /// </summary>
        private static RoutedUICommand Make(string text) => new RoutedUICommand(text, text, typeof(Commands));
    }
}
