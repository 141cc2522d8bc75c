/*
 * Converts rich text between Xaml and HTML, reading and writing Xaml with LINQ to XML and HTML
 * with HtmlAgilityPack. Xaml to HTML goes through the lazy ConvertXamlNodes, which maps block
 * elements to p, ul, ol, li and br, and hands every other element to FormatHtml to become nested
 * b, i, u and span tags. HTML to Xaml goes the other way: AddBlocks builds Paragraph and List
 * blocks and gathers stray inline content into implicit paragraphs, and AddInlines builds Run,
 * Span and LineBreak. FormatXaml and GetStyle read tags and style attributes for AddInlines. No
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace QuadaRo.Windows.Internals
{
    /// <summary>
    /// Turns the Xaml that a TextRange saves into an HTML fragment and HTML into a Xaml Section.
    /// Paragraphs and their alignment, bold, italic, underline, font family, font size, line
    /// breaks and bullet or numbered lists are carried over; the text of any other tag is kept.
    /// </summary>
    internal static class HtmlXamlConverter
    {
        /// <summary>
        /// Every Xaml element that ConvertHtmlToXaml builds is in this namespace, so the output
        /// Section declares it once as its default xmlns.
        /// </summary>
        private static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        /// <summary>
        /// The TextAlignment values that a p's text-align may map to. Matching ignores case, so
        /// "center" becomes "Center", and any other value is dropped.
        /// </summary>
        private static readonly string[] Alignments = { "Left", "Center", "Right", "Justify" };
        /// <summary>
        /// An element that has any of these tags anywhere among its descendants is handled by
        /// AddBlocks as a wrapper of blocks, not as inline content.
        /// </summary>
        private static readonly string[] BlockNames = { "p", "ul", "ol" };

        public static string ConvertXamlToHtml(string xaml)
        {
            // The root's attributes are the document's defaults, not formatting of its own.
            var root = XElement.Parse(xaml, LoadOptions.PreserveWhitespace);
            // Each converted node is written without indentation and the results are joined, so
            // the output has no single root; < and & in text come out escaped.
            return string.Concat(ConvertXamlNodes(root).Select(n => n.ToString(SaveOptions.DisableFormatting)));
        }

        public static string ConvertHtmlToXaml(string html)
        {
            var document = new HtmlDocument();
            document.LoadHtml(html);

            var section = new XElement(Presentation + "Section", new XAttribute(XNamespace.Xml + "space", "preserve"));
            AddBlocks(section, document.DocumentNode.ChildNodes);
            return section.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Lazily maps each child node to HTML, recursing into children. Elements are matched by
        /// local name only, so the Xaml namespace is not checked. Only text and elements are kept.
        /// </summary>
        private static IEnumerable<XNode> ConvertXamlNodes(XElement element)
        {
            foreach (var node in element.Nodes())
            {
                var child = node as XElement;
                if (child == null)
                {
                    // CDATA is also XText, so it comes out as ordinary escaped text.
                    if (node is XText)
                        yield return new XText(((XText) node).Value);
                    continue;
                }

                switch (child.Name.LocalName)
                {
                    case "Paragraph":
                        // The empty string keeps an empty paragraph as <p></p> rather than <p />.
                        var paragraph = new XElement("p", string.Empty, FormatHtml(child, ConvertXamlNodes(child)));
                        // For example TextAlignment="Center" becomes style="text-align:center".
                        // Formatting attributes on the Paragraph itself are applied inside the p
                        // by FormatHtml.
                        var alignment = (string) child.Attribute("TextAlignment");
                        if (alignment != null)
                            paragraph.Add(new XAttribute("style", "text-align:" + alignment.ToLowerInvariant()));
                        yield return paragraph;
                        break;
                    case "List":
                        // Only the Decimal marker gives ol; Disc, any other marker or no marker
                        // gives ul. List and ListItem formatting attributes are not carried over.
                        var isNumbered = (string) child.Attribute("MarkerStyle") == "Decimal";
                        yield return new XElement(isNumbered ? "ol" : "ul", string.Empty, ConvertXamlNodes(child));
                        break;
                    case "ListItem":
                        yield return new XElement("li", string.Empty, ConvertXamlNodes(child));
                        break;
                    case "LineBreak":
                        yield return new XElement("br");
                        break;
                    default:
                        // Run, Span and any other element get no tag of their own, only tags for
                        // their formatting, so a plain Run yields just its text.
                        foreach (var converted in FormatHtml(child, ConvertXamlNodes(child)))
                            yield return converted;
                        break;
                }
            }
        }

        /// <summary>
        /// Wraps the content in the HTML tags that stand for the element's formatting attributes.
        /// </summary>
        private static IEnumerable<XNode> FormatHtml(XElement element, IEnumerable<XNode> content)
        {
            // Example: FontFamily="Arial" FontSize="18.6666666666667" gives one span with style
            // "font-family:Arial;font-size:18.6666666666667px". The size text is passed through
            // unchanged.
            var style = new List<string>();
            var fontFamily = (string) element.Attribute("FontFamily");
            if (fontFamily != null)
                style.Add("font-family:" + fontFamily);
            var fontSize = (string) element.Attribute("FontSize");
            if (fontSize != null)
                style.Add("font-size:" + fontSize + "px");

            // The lazy content is enumerated once here, because each Wrap nests the whole list
            // inside a new element.
            var nodes = content.ToList();
            // Wrapping goes span, u, i, b from the inside out, so italic underlined text becomes
            // <i><u>more</u></i> and b is the outermost tag.
            if (style.Count > 0)
                nodes = Wrap("span", nodes, new XAttribute("style", string.Join(";", style)));
            // Any TextDecorations value that contains Underline counts; other decorations are
            // ignored.
            if (((string) element.Attribute("TextDecorations") ?? string.Empty).Contains("Underline"))
                nodes = Wrap("u", nodes);
            if ((string) element.Attribute("FontStyle") == "Italic")
                nodes = Wrap("i", nodes);
            if ((string) element.Attribute("FontWeight") == "Bold")
                nodes = Wrap("b", nodes);
            return nodes;
        }

        private static List<XNode> Wrap(string tag, List<XNode> nodes, params XAttribute[] attributes)
        {
            // The empty string keeps an element with no content as a start and end tag pair, as in
            // ConvertXamlNodes. The result is a one-element list so that wraps can be chained.
            return new List<XNode> { new XElement(tag, attributes, string.Empty, nodes) };
        }

        /// <summary>
        /// Adds the nodes to a Section or ListItem. Inline content between blocks goes into a
        /// paragraph of its own.
        /// </summary>
        private static void AddBlocks(XElement container, IEnumerable<HtmlNode> nodes)
        {
            // The open implicit paragraph for inline content. It is reset at each block, so inline
            // content after a block starts a new paragraph instead of joining the earlier one.
            XElement paragraph = null;
            foreach (var node in nodes)
            {
                switch (node.Name)
                {
                    case "p":
                        paragraph = null;
                        var block = new XElement(Presentation + "Paragraph");
                        // An unknown text-align value, or one outside Alignments, leaves the
                        // paragraph without TextAlignment.
                        if (GetStyle(node).TryGetValue("text-align", out var align))
                        {
                            var alignment = Alignments.FirstOrDefault(a => a.Equals(align, StringComparison.OrdinalIgnoreCase));
                            if (alignment != null)
                                block.Add(new XAttribute("TextAlignment", alignment));
                        }
                        container.Add(block);
                        // All of a p's children go through AddInlines, so block tags nested in a p
                        // are flattened into its inlines.
                        AddInlines(block, node.ChildNodes);
                        break;
                    case "ul":
                    case "ol":
                        paragraph = null;
                        var list = new XElement(Presentation + "List",
                            new XAttribute("MarkerStyle", node.Name == "ol" ? "Decimal" : "Disc"));
                        container.Add(list);
                        // Only element children become items, so text or white space between li
                        // tags is skipped.
                        foreach (var item in node.ChildNodes.Where(c => c.NodeType == HtmlNodeType.Element))
                        {
                            var listItem = new XElement(Presentation + "ListItem");
                            list.Add(listItem);
                            // A li's children go through AddBlocks, so bare text gets an implicit
                            // paragraph: <li>one</li> gives ListItem, Paragraph, Run "one". Any
                            // other element directly in the list becomes the only content of an
                            // item of its own.
                            AddBlocks(listItem, item.Name == "li" ? item.ChildNodes : (IEnumerable<HtmlNode>) new[] { item });
                        }
                        break;
                    default:
                        // Descendants searches the whole subtree. For <div><b>x</b><p>y</p></div>,
                        // the b goes into an implicit paragraph and the p stands apart. The
                        // wrapper's own formatting, even if it is a b, is not carried over.
                        if (node.Descendants().Any(d => BlockNames.Contains(d.Name)))
                        {
                            // A wrapper such as div or body: its blocks stand on their own.
                            paragraph = null;
                            AddBlocks(container, node.ChildNodes);
                        }
                        else if (node.NodeType == HtmlNodeType.Element || !string.IsNullOrWhiteSpace(node.InnerText))
                        {
                            if (paragraph == null)
                            {
                                paragraph = new XElement(Presentation + "Paragraph");
                                container.Add(paragraph);
                            }
                            AddInlines(paragraph, new[] { node });
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Appends inline Xaml for the nodes to a Paragraph or Span, recursing into elements. Nodes
        /// that are neither text nor element, such as comments, are dropped.
        /// </summary>
        private static void AddInlines(XElement parent, IEnumerable<HtmlNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.NodeType == HtmlNodeType.Text)
                {
                    // HTML shows each run of white space as one space; &nbsp; is not among them.
                    var text = Regex.Replace(((HtmlTextNode) node).Text, "[ \t\r\n\f]+", " ");
                    // Entities are decoded only after collapsing, so encoded spaces and the U+00A0
                    // from &nbsp; keep their count. Text that is only white space still yields a
                    // Run of one space.
                    if (text.Length > 0)
                        parent.Add(new XElement(Presentation + "Run", HtmlEntity.DeEntitize(text)));
                }
                else if (node.Name == "br")
                {
                    parent.Add(new XElement(Presentation + "LineBreak"));
                }
                else if (node.NodeType == HtmlNodeType.Element)
                {
                    var attributes = FormatXaml(node);
                    // An element with no formatting, such as a plain span or an a, adds its
                    // children directly to the parent instead of adding an empty Span.
                    if (attributes.Count == 0)
                    {
                        AddInlines(parent, node.ChildNodes);
                        continue;
                    }

                    // Example: <i><u>more</u></i> gives a Span with FontStyle Italic holding a
                    // Span with TextDecorations Underline holding Run "more". A b with a font-size
                    // style gives one Span with both attributes.
                    var span = new XElement(Presentation + "Span", attributes);
                    parent.Add(span);
                    AddInlines(span, node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// The Xaml attributes that stand for an HTML element's formatting.
        /// </summary>
        private static List<XAttribute> FormatXaml(HtmlNode node)
        {
            var attributes = new List<XAttribute>();
            // Only b, i and u count as formatting tags; any other tag contributes only its style
            // attribute.
            switch (node.Name)
            {
                case "b":
                    attributes.Add(new XAttribute("FontWeight", "Bold"));
                    break;
                case "i":
                    attributes.Add(new XAttribute("FontStyle", "Italic"));
                    break;
                case "u":
                    attributes.Add(new XAttribute("TextDecorations", "Underline"));
                    break;
            }

            var style = GetStyle(node);
            if (style.TryGetValue("font-family", out var family))
            {
                // Quotes are removed, so 'Segoe UI' becomes Segoe UI. A comma-separated list stays
                // one value, and an empty result is dropped.
                family = family.Replace("'", string.Empty).Replace("\"", string.Empty).Trim();
                if (family.Length > 0)
                    attributes.Add(new XAttribute("FontFamily", family));
            }

            // Sizes in px, the unit of WPF's FontSize, or without a unit; others are dropped.
            if (style.TryGetValue("font-size", out var size))
            {
                // Only a trailing px is removed, and the remaining text is kept as written. So
                // 18.6666666666667px gives FontSize 18.6666666666667, while 12pt fails to parse
                // and is dropped.
                size = Regex.Replace(size, "px$", string.Empty);
                if (double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    attributes.Add(new XAttribute("FontSize", size));
            }
            return attributes;
        }

        /// <summary>
        /// Parses the style attribute into lower-cased, trimmed property names and trimmed values.
        /// With no style attribute it returns an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> GetStyle(HtmlNode node)
        {
            var style = new Dictionary<string, string>();
            var attribute = node.Attributes["style"];
            if (attribute == null)
                return style;

            // DeEntitizeValue decodes entities such as &quot; before the value is split on
            // semicolons.
            foreach (var declaration in attribute.DeEntitizeValue.Split(';'))
            {
                var colon = declaration.IndexOf(':');
                // Splitting at the first colon keeps values that contain colons whole. A
                // declaration with no colon or no name is skipped, and a repeated property keeps
                // its last value.
                if (colon > 0)
                    style[declaration.Substring(0, colon).Trim().ToLowerInvariant()] = declaration.Substring(colon + 1).Trim();
            }
            return style;
        }
    }
}
