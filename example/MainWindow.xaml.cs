/*
 * Shows a window with an Html string dependency property, which defaults to a short HTML fragment
 * and is read and written through the Html wrapper. Its click handler builds a two-level exception
 * chain and opens an ExceptionDialog on it.
 */
using System;
using System.Windows;
using QuadaRo.Windows.Dialogs;

namespace QuadaRo.Windows.Example
{
    public partial class MainWindow
    {
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.Register("Html", typeof (string), typeof (MainWindow),
                new PropertyMetadata("<p><b>Hello</b>, <i>world</i>.</p>"));

        public MainWindow()
        {
            InitializeComponent();
        }

        public string Html
        {
            get { return (string) GetValue(HtmlProperty); }
            set { SetValue(HtmlProperty, value); }
        }

        private void ShowExceptionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each exception is thrown and caught rather than only constructed, so each
                // carries a stack trace, and the outer one holds the inner one as InnerException.
                try
                {
                    throw new InvalidOperationException("The inner failure.");
                }
                catch (Exception inner)
                {
                    throw new ApplicationException("The outer failure.", inner);
                }
            }
            catch (Exception ex)
            {
                // ShowDialog opens the dialog modally, so the handler returns only after the
                // dialog is closed.
                new ExceptionDialog(ex, "Something went wrong in the example.").ShowDialog();
            }
        }
    }
}
