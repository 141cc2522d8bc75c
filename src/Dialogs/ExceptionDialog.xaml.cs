/*
 * Shows an exception in a dialog whose bindings resolve against the dialog itself. The public
 * constructor chains to the internal one, which loads the XAML and sets DataContext. It also binds
 * the Ok command to close with DialogResult true and binds Copy to the clipboard handler. The
 * public constructor then stores the optional message and wraps the exception in an
 * ExceptionViewModel. Copying puts the message, when not blank, above the view model's text.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using QuadaRo.Windows.Commands;
using QuadaRo.Windows.Internals;
using QuadaRo.Windows.Properties;

namespace QuadaRo.Windows.Dialogs
{
    /// <summary>
    /// Interaction logic for ExceptionDialog.xaml
    /// </summary>
    public partial class ExceptionDialog
    {
        /// <summary>
        /// The exception must be non-null, because the view model and the title both read it at
        /// once.
        /// </summary>
        public ExceptionDialog(Exception exception, string customMessage = null)
            : this()
        {
            CustomMessage = customMessage;
            Exception = new ExceptionViewModel(exception);
            Title = Strings.Title_ExceptionDialog(exception.GetType().Name);
        }

        internal ExceptionDialog()
        {
            InitializeComponent();
            DataContext = this;
            CommandBindings.Add(new CommandBinding(DialogCommands.Ok, (sender, args) =>
            {
                DialogResult = true;
            }));

            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyExceptionToClipboard));
        }

        public bool HasCustomMessage { get { return !string.IsNullOrWhiteSpace(CustomMessage); } }
        public string CustomMessage { get; private set; }
        public ExceptionViewModel Exception { get; private set; }

        private void CopyExceptionToClipboard(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            var sb = new StringBuilder();

            if (HasCustomMessage)
            {
                sb.AppendLine(string.Format("Custom Message: {0}", CustomMessage));
            }

            sb.AppendLine(Exception.ToString());

            Clipboard.SetText(sb.ToString(), TextDataFormat.Text);
        }
    }
}
