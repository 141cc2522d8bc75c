/*
 * Every public method calls GetEncoding first, so an unsupported format throws before any content
 * is read or changed. The DataFormats type used here is this code's own, separate from
 * System.Windows.DataFormats, and GetTextRangeFormat maps it to WPF's names. Html never reaches
 * TextRange directly: it is turned into or out of Xaml and then goes through the Xaml path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;

namespace QuadaRo.Windows.Internals
{
    /// <summary>
    /// Loads and saves a RichTextBox's content, the whole document or the selection. Rtf and Xaml
    /// go through WPF's TextRange, Html through the Xaml form and the text formats are the range's
    /// plain text.
    /// </summary>
    internal static class RichTextBoxHelper
    {
        /// <summary>
        /// With replaceExistingContent true the input replaces the whole document; with false it
        /// replaces only the current selection.
        /// </summary>
        public static void Load(RichTextBox richTextBox, string input, DataFormats format, bool replaceExistingContent)
        {
            // Also rejects the formats that are not supported.
            var encoding = GetEncoding(format);
            var range = GetRange(richTextBox, replaceExistingContent);
            var textRangeFormat = GetTextRangeFormat(format);

            if (format == DataFormats.Html)
            {
                // The recursive call handles the converted markup as Xaml, so it is encoded as
                // UTF-8 and loaded through TextRange, and the encoding and range from this call go
                // unused.
                Load(richTextBox, HtmlXamlConverter.ConvertHtmlToXaml(input), DataFormats.Xaml, replaceExistingContent);
            }
            else if (textRangeFormat == null)
            {
                // The text formats need no encoding, because the input is already a string and is
                // assigned to the range as plain text.
                range.Text = input;
            }
            else
            {
                // TextRange.Load reads bytes, so the string is encoded first, as UTF-8 for both
                // Rtf and Xaml.
                using (var stream = new MemoryStream(encoding.GetBytes(input)))
                {
                    range.Load(stream, textRangeFormat);
                }
            }
        }

        /// <summary>
        /// Reads the stream from its current position and leaves it open.
        /// </summary>
        public static void LoadStream(RichTextBox richTextBox, Stream inputStream, DataFormats format, bool replaceExistingContent)
        {
            var encoding = GetEncoding(format);
            var textRangeFormat = GetTextRangeFormat(format);

            // Rtf and Xaml go to TextRange straight from the stream. Html and the text formats are
            // decoded to a string and then go through Load, so an Html stream is read as UTF-8
            // before it is converted to Xaml. The StreamReader is never disposed, which leaves the
            // caller's stream open.
            if (textRangeFormat != null)
                GetRange(richTextBox, replaceExistingContent).Load(inputStream, textRangeFormat);
            else
                Load(richTextBox, new StreamReader(inputStream, encoding).ReadToEnd(), format, replaceExistingContent);
        }

        public static string Save(RichTextBox richTextBox, DataFormats format, bool saveAllContent)
        {
            var encoding = GetEncoding(format);
            var range = GetRange(richTextBox, saveAllContent);
            var textRangeFormat = GetTextRangeFormat(format);

            // The content is saved as Xaml and then converted, so Html output follows whatever the
            // Xaml form holds.
            if (format == DataFormats.Html)
                return HtmlXamlConverter.ConvertXamlToHtml(Save(richTextBox, DataFormats.Xaml, saveAllContent));

            if (textRangeFormat == null)
                return range.Text;

            using (var stream = new MemoryStream())
            {
                range.Save(stream, textRangeFormat);
                // TextRange writes bytes, so they are decoded with the format's encoding to give
                // the result string.
                return encoding.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns a new stream positioned at its start.
        /// </summary>
        public static Stream SaveStream(RichTextBox richTextBox, DataFormats format, bool saveAllContent)
        {
            var encoding = GetEncoding(format);
            var textRangeFormat = GetTextRangeFormat(format);
            var stream = new MemoryStream();

            if (textRangeFormat != null)
            {
                GetRange(richTextBox, saveAllContent).Save(stream, textRangeFormat);
            }
            else
            {
                // Html and the text formats are saved as a string and then encoded. For example,
                // UnicodeText "ab" becomes 4 bytes, because GetBytes adds no byte order mark.
                var bytes = encoding.GetBytes(Save(richTextBox, format, saveAllContent));
                stream.Write(bytes, 0, bytes.Length);
            }

            // Rewinds the stream after writing, so the caller reads it from the start.
            stream.Position = 0;
            return stream;
        }

        private static TextRange GetRange(RichTextBox richTextBox, bool wholeDocument)
        {
            // The selection is WPF's live range, so loading into it replaces what is selected.
            return wholeDocument
                ? new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd)
                : richTextBox.Selection;
        }

        /// <summary>
        /// The format's name for TextRange.Load and Save; null for the formats that are handled here.
        /// </summary>
        private static string GetTextRangeFormat(DataFormats format)
        {
            switch (format)
            {
                case DataFormats.Rtf:
                    return System.Windows.DataFormats.Rtf;
                case DataFormats.Xaml:
                    return System.Windows.DataFormats.Xaml;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The encoding of the format's text in a stream.
        /// </summary>
        private static Encoding GetEncoding(DataFormats format)
        {
            switch (format)
            {
                case DataFormats.Rtf:
                case DataFormats.Xaml:
                case DataFormats.Html:
                    return Encoding.UTF8;
                case DataFormats.Text:
                    return Encoding.Default;
                case DataFormats.OemText:
                    return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                case DataFormats.StringFormat:
                case DataFormats.UnicodeText:
                    return Encoding.Unicode;
                default:
                    throw new NotSupportedException(string.Format("The format {0} is not supported.", format));
            }
        }
    }
}
