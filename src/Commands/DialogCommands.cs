using System.Windows.Input;

namespace QuadaRo.Windows.Commands
{
    /// <summary>
    /// Commands that the dialogs' buttons invoke and their code-behind binds.
    /// </summary>
    public static class DialogCommands
    {
        /// <summary>
        /// Accepts and closes the dialog.
        /// </summary>
        public static readonly RoutedUICommand Ok = new RoutedUICommand("OK", "Ok", typeof (DialogCommands));
    }
}
