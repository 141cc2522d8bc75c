/*
 * Tests both directions of HtmlXamlConverter on one shared fixture. It checks Xaml as a TextRange
 * saves it, the Xaml built from HTML, a full round trip back to the same HTML, and the decoding
 * and escaping of entities.
 */
using QuadaRo.Windows.Internals;
using Xunit;

namespace QuadaRo.Windows.Tests
{
    public class HtmlXamlConverterTests
    {
        /// <summary>
        /// The start of every Section that ConvertHtmlToXaml returns, with its attributes in the
        /// order the converter writes them.
        /// </summary>
        private const string SectionStart =
            "<Section xml:space=\"preserve\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">";

        /// <summary>
        /// Serves both as the expected HTML from the saved Xaml and as the input of the round trip.
        /// </summary>
        private const string Html =
            "<p style=\"text-align:center\"><b>Bold</b> and <i><u>more</u></i><br />"
            + "<span style=\"font-family:Arial;font-size:18.6666666666667px\">big</span></p>"
            + "<ul><li><p>one</p></li><li><p>two</p></li></ul><ol><li><p>first</p></li></ol>";

        [Fact]
        public void XamlSavedByTextRangeBecomesHtml()
        {
            // The root's FontFamily, FontSize and other defaults must not appear in the HTML.
            // FontSize 18.6666666666667 must come out with a px suffix.
            var xaml = "<Section xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xml:space=\"preserve\" "
                + "TextAlignment=\"Left\" FontFamily=\"Segoe UI\" FontStyle=\"Normal\" FontWeight=\"Normal\" FontSize=\"12\">"
                + "<Paragraph TextAlignment=\"Center\"><Run FontWeight=\"Bold\">Bold</Run><Run> and </Run>"
                + "<Run FontStyle=\"Italic\" TextDecorations=\"Underline\">more</Run><LineBreak />"
                + "<Run FontFamily=\"Arial\" FontSize=\"18.6666666666667\">big</Run></Paragraph>"
                + "<List MarkerStyle=\"Disc\"><ListItem><Paragraph><Run>one</Run></Paragraph></ListItem>"
                + "<ListItem><Paragraph><Run>two</Run></Paragraph></ListItem></List>"
                + "<List MarkerStyle=\"Decimal\"><ListItem><Paragraph><Run>first</Run></Paragraph></ListItem></List></Section>";

            Assert.Equal(Html, HtmlXamlConverter.ConvertXamlToHtml(xaml));
        }

        [Fact]
        public void HtmlBecomesXamlSectionAndConvertsBack()
        {
            var xaml = HtmlXamlConverter.ConvertHtmlToXaml(Html);

            // Each formatted inline becomes a Span around a Run, and the nested i and u become two
            // nested Spans.
            Assert.Equal(SectionStart
                + "<Paragraph TextAlignment=\"Center\"><Span FontWeight=\"Bold\"><Run>Bold</Run></Span><Run> and </Run>"
                + "<Span FontStyle=\"Italic\"><Span TextDecorations=\"Underline\"><Run>more</Run></Span></Span><LineBreak />"
                + "<Span FontFamily=\"Arial\" FontSize=\"18.6666666666667\"><Run>big</Run></Span></Paragraph>"
                + "<List MarkerStyle=\"Disc\"><ListItem><Paragraph><Run>one</Run></Paragraph></ListItem>"
                + "<ListItem><Paragraph><Run>two</Run></Paragraph></ListItem></List>"
                + "<List MarkerStyle=\"Decimal\"><ListItem><Paragraph><Run>first</Run></Paragraph></ListItem></List></Section>",
                xaml);
            // Converting the generated Xaml back gives exactly the starting HTML.
            Assert.Equal(Html, HtmlXamlConverter.ConvertXamlToHtml(xaml));
        }

        [Fact]
        public void EntitiesAreDecodedAndTextIsEscaped()
        {
            var xaml = HtmlXamlConverter.ConvertHtmlToXaml("<p>a &lt; b &amp;&nbsp;c</p>");

            // &lt; and &amp; are decoded into text, then escaped again when the Xaml is written.
            // &nbsp; becomes U+00A0 and survives both directions.
            Assert.Equal(SectionStart + "<Paragraph><Run>a &lt; b &amp;\u00a0c</Run></Paragraph></Section>", xaml);
            Assert.Equal("<p>a &lt; b &amp;\u00a0c</p>", HtmlXamlConverter.ConvertXamlToHtml(xaml));
        }
    }
}
