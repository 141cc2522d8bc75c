using System.Globalization;

namespace QuadaRo.Windows.Properties
{
    /// <summary>
    /// Texts and formatting shared by the dialogs and the exception report.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// string.Format with the current culture.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// The exception dialog's title, naming the exception's type.
        /// </summary>
        public static string Title_ExceptionDialog(string typeName)
        {
            return Format("Exception: {0}", typeName);
        }
    }
}
