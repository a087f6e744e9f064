/*
 * Converts a parsed wiki article's HTML into a WPF FlowDocument. ArticleView walks the parser
 * output recursively: Blocks maps block tags to headings, paragraphs, lists and tables, while
 * Inlines and InlineNode map text, links and formatting to inline elements. Both draw on one
 * shared node budget, so very large pages stop rendering early. Ids found on headings and
 * paragraphs are stored so that GoTo can scroll to a fragment once AddTo has run. Each accepted
 * image becomes an empty, sized Image recorded in Pictures, and the picture itself is loaded
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using HtmlAgilityPack;

namespace PrivoVex
{
    /// <summary>
    /// Links an image placeholder to its sources. Control is the sized Image with no picture set.
    /// Unavailable is the collapsed link under wide images, or null for narrower ones. Alternate is
    /// set only for the infobox's main image. DisplayHeight is the scaled height before the 56-unit
    /// cap on Control is applied.
    /// </summary>
    internal sealed class ArticleImage
    {
        public Image Control;
        public TextBlock Unavailable;
        public Uri Url, Alternate;
        public double DisplayHeight;
    }

    internal sealed class ArticleView
    {
        /// <summary>
        /// Picture returns early once Pictures holds this many entries.
        /// </summary>
        const int ImageLimit = 45;
        public static readonly Brush Muted = Brush("#B5B4C7"), Accent = Brush("#C5B7FF"), Mint = Brush("#8FE6D3");
        readonly WikiPage page;
        readonly Action<Uri> navigate;
        /// <summary>
        /// Maps HTML-decoded fragment ids to the heading or paragraph that carried them; a repeated
        /// id overwrites the earlier entry.
        /// </summary>
        readonly Dictionary<string, FrameworkContentElement> anchors = new Dictionary<string, FrameworkContentElement>();
        readonly Uri alternateImage;
        /// <summary>
        /// Blocks and Inlines both decrement this for every node they visit, skipped ones included.
        /// Once it reaches zero, each loop breaks and the rest of the article is left out.
        /// </summary>
        int remainingNodes = 16000;
        public readonly List<ArticleImage> Pictures = new List<ArticleImage>();

        public ArticleView(WikiPage page, Action<Uri> navigate, string fallbackImage)
        {
            this.page = page;
            this.navigate = navigate;
            Uri image;
            // The fallback is kept only when it is an absolute Uri accepted by
            // Sources.IsImageHost; otherwise alternateImage stays null.
            if (Uri.TryCreate(fallbackImage, UriKind.Absolute, out image) && Sources.IsImageHost(image)) alternateImage = image;
        }

        public void AddTo(FlowDocument doc)
        {
            // The XPath pads the class list with spaces so that mw-parser-output matches only as a
            // whole class token. Pages without that div are rendered from the document root.
            var content = page.Document.DocumentNode.SelectSingleNode("//div[contains(concat(' ',normalize-space(@class),' '),' mw-parser-output ')]") ?? page.Document.DocumentNode;
            Blocks(doc.Blocks, content.ChildNodes);
            // The footer is added after the content, so it ends the document even when the node
            // budget cut the article short.
            var footer = new Paragraph { FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 25, 0, 0) };
            footer.Inlines.Add("Источник: ");
            footer.Inlines.Add(Link("Escape from Tarkov Wiki", page.Original, navigate, Accent));
            footer.Inlines.Add("  ·  ");
            // Resolving a bare query against the page address keeps the path and replaces any
            // existing query.
            var history = new Uri(page.Original, "?action=history");
            footer.Inlines.Add(Link("Авторы и история правок", history, navigate, Accent));
            if (page.Revision.HasValue) footer.Inlines.Add("  ·  Редакция " + page.Revision.Value);
            footer.Inlines.Add("  ·  ");
            var license = new Uri("https://escapefromtarkov.fandom.com/ru/wiki/Escape_from_Tarkov_Wiki:Авторские_права");
            footer.Inlines.Add(Link("Лицензия материалов", license, navigate, Accent));
            doc.Blocks.Add(footer);
        }

        /// <summary>
        /// Call this after AddTo, because anchors is filled during rendering. '#Some%20part'
        /// becomes 'Some part' and then 'Some_part', which is looked up as is; an unknown fragment
        /// does nothing.
        /// </summary>
        public void GoTo(string fragment)
        {
            FrameworkContentElement element;
            var decoded = Uri.UnescapeDataString(fragment.TrimStart('#')).Replace(' ', '_');
            if (anchors.TryGetValue(decoded, out element)) element.BringIntoView();
        }

        void Blocks(BlockCollection blocks, IEnumerable<HtmlNode> nodes)
        {
            // Collects consecutive inline content into one paragraph. Every block-level case
            // resets it, so inline content that follows a block starts a new paragraph.
            Paragraph paragraph = null;
            foreach (var node in nodes) {
                if (--remainingNodes <= 0) break;
                if (Skip(node)) continue;
                switch (node.Name) {
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    paragraph = null;
                    // h1 and h2 get size 23 and deeper levels get 17. The heading's own inlines
                    // follow the empty run.
                    var heading = Heading("", node.Name == "h1" || node.Name == "h2" ? 23 : 17);
                    Remember(node, heading);
                    // Ids on inner elements, such as a span inside the heading, also resolve to
                    // the heading, so fragment links aimed at them land there.
                    foreach (var child in node.Descendants().Where(child => child.Attributes["id"] != null)) Remember(child, heading);
                    Inlines(heading.Inlines, node.ChildNodes, true);
                    blocks.Add(heading);
                    break;
                case "p": case "dd": case "dt": case "blockquote": case "pre":
                    paragraph = null;
                    var para = new Paragraph();
                    if (node.Name == "blockquote" || node.Name == "dd") para.Padding = new Thickness(12, 0, 0, 0);
                    Remember(node, para);
                    Inlines(para.Inlines, node.ChildNodes, false);
                    // Paragraphs whose content was entirely skipped or empty are dropped.
                    if (para.Inlines.Count > 0) blocks.Add(para);
                    break;
                case "ul": case "ol":
                    paragraph = null;
                    var list = new List { MarkerStyle = node.Name == "ul" ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal, Margin = new Thickness(10, 4, 0, 10) };
                    // Only direct li children count. Each item renders as blocks, so nested lists
                    // recurse, and items that produce nothing are dropped.
                    foreach (var item in node.Elements("li")) {
                        var listItem = new ListItem();
                        Blocks(listItem.Blocks, item.ChildNodes);
                        if (listItem.Blocks.Count > 0) list.ListItems.Add(listItem);
                    }
                    if (list.ListItems.Count > 0) blocks.Add(list);
                    break;
                case "table":
                    paragraph = null;
                    if (HasClass(node, "va-infobox")) InfoBox(node, blocks); else Table(node, blocks);
                    break;
                // Containers add no block of their own; their children render into the same
                // collection.
                case "figure": case "figcaption": case "div": case "section": case "dl": case "center": case "article":
                    paragraph = null;
                    Blocks(blocks, node.ChildNodes);
                    break;
                // A rule draws nothing and only ends the current paragraph.
                case "hr":
                    paragraph = null;
                    break;
                default:
                    if (paragraph == null) {
                        // Whitespace between blocks must not open an empty paragraph. Once a
                        // paragraph is open, InlineNode keeps whitespace as a single space.
                        if (node.NodeType == HtmlNodeType.Text && string.IsNullOrWhiteSpace(node.InnerText)) continue;
                        paragraph = new Paragraph();
                        blocks.Add(paragraph);
                    }
                    InlineNode(paragraph.Inlines, node, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Renders the first main-image picture above a two-column table weighted 1:3. Header rows
        /// span both columns, and rows with both a label cell and a content cell become pairs. Any
        /// other row, including the main-image row, is dropped.
        /// </summary>
        void InfoBox(HtmlNode node, BlockCollection blocks)
        {
            var image = node.Descendants("tr").Where(row => HasClass(row, "va-infobox-row-mainimage")).SelectMany(row => row.Descendants("img")).FirstOrDefault();
            if (image != null) {
                var paragraph = new Paragraph { Margin = new Thickness(0, 3, 0, 7) };
                Picture(paragraph.Inlines, image, alternateImage);
                if (paragraph.Inlines.Count > 0) blocks.Add(paragraph);
            }
            var table = new Table { CellSpacing = 1, Margin = new Thickness(0, 1, 0, 12) };
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            foreach (var row in node.Descendants("tr")) {
                var cells = row.ChildNodes.Where(cell => cell.Name == "td" || cell.Name == "th").ToArray();
                var header = cells.FirstOrDefault(cell => HasClass(cell, "va-infobox-header"));
                var label = cells.FirstOrDefault(cell => HasClass(cell, "va-infobox-label"));
                var content = cells.FirstOrDefault(cell => HasClass(cell, "va-infobox-content"));
                if (header != null) {
                    var tableRow = new TableRow();
                    // The header text is decoded, stripped of bullet characters and trimmed, so
                    // any links or formatting inside it are lost.
                    var cell = new TableCell(new Paragraph(new Run(WebText(header.InnerText).Replace("•", "").Trim()))) { ColumnSpan = 2, Background = Brush("#2A243A"), Padding = new Thickness(9, 4, 9, 4), FontWeight = FontWeights.SemiBold };
                    tableRow.Cells.Add(cell);
                    group.Rows.Add(tableRow);
                } else if (label != null && content != null) {
                    var tableRow = new TableRow();
                    foreach (var part in new[] { label, content }) {
                        var p = new Paragraph { Margin = new Thickness(0) };
                        Inlines(p.Inlines, part.ChildNodes, false);
                        tableRow.Cells.Add(new TableCell(p) { Background = Brush("#1F1F2B"), Padding = new Thickness(9, 3, 9, 3) });
                    }
                    group.Rows.Add(tableRow);
                }
            }
            if (group.Rows.Count > 0) blocks.Add(table);
        }

        /// <summary>
        /// Tables with up to six columns become a grid. Wider tables are flattened: each cell's
        /// content is added to blocks in row order.
        /// </summary>
        void Table(HtmlNode node, BlockCollection blocks)
        {
            // Keeps only rows whose nearest table ancestor is this node, so rows of nested tables
            // render inside their own cell. Rows with no td or th are dropped, and at most 85 rows
            // are kept.
            var rows = node.Descendants("tr").Where(row => row.Ancestors("table").FirstOrDefault() == node).Select(row => row.ChildNodes.Where(cell => cell.Name == "td" || cell.Name == "th").ToArray()).Where(cells => cells.Length > 0).Take(85).ToList();
            if (rows.Count == 0) return;
            int columns = rows.Max(row => row.Length);
            if (columns > 6) {
                foreach (var row in rows) foreach (var cell in row) Blocks(blocks, cell.ChildNodes);
                return;
            }
            var table = new Table { CellSpacing = 1, Margin = new Thickness(0, 7, 0, 12) };
            for (int i = 0; i < columns; i++) table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            foreach (var cells in rows) {
                var tableRow = new TableRow();
                group.Rows.Add(tableRow);
                int column = 0;
                for (int i = 0; i < cells.Length; i++) {
                    var htmlCell = cells[i];
                    // Each cell takes its colspan but leaves at least one column for every cell
                    // after it, and the last cell fills whatever remains. Example with 4 columns
                    // and cells [colspan 2, plain]: the first gets min(2, 4-0-1)=2 and the last
                    // gets 4-2=2.
                    int span = Math.Min(PositiveInt(htmlCell, "colspan", 1), columns - column - (cells.Length - i - 1));
                    if (i == cells.Length - 1) span = columns - column;
                    column += span;
                    var cell = new TableCell { ColumnSpan = span, Padding = new Thickness(8, 4, 8, 4), Background = Brush(htmlCell.Name == "th" ? "#2A243A" : "#1F1F2B"), FontWeight = htmlCell.Name == "th" ? FontWeights.SemiBold : FontWeights.Normal };
                    // Cell content renders as blocks, so lists and tables inside cells recurse.
                    Blocks(cell.Blocks, htmlCell.ChildNodes);
                    tableRow.Cells.Add(cell);
                }
            }
            blocks.Add(table);
        }

        /// <summary>
        /// Inline counterpart of Blocks, sharing the same node budget. The heading flag suppresses
        /// images.
        /// </summary>
        void Inlines(InlineCollection inlines, IEnumerable<HtmlNode> nodes, bool heading)
        {
            foreach (var node in nodes) {
                if (--remainingNodes <= 0) break;
                if (!Skip(node)) InlineNode(inlines, node, heading);
            }
        }

        void InlineNode(InlineCollection inlines, HtmlNode node, bool heading)
        {
            if (node.NodeType == HtmlNodeType.Text) {
                // Runs of tabs, line breaks and spaces collapse to one space, and text that ends
                // up empty is skipped.
                var textValue = Regex.Replace(WebText(node.InnerText), "[\\t\\r\\n ]+", " ");
                if (textValue.Length > 0) inlines.Add(new Run(textValue));
                return;
            }
            switch (node.Name) {
            case "br": inlines.Add(new LineBreak()); break;
            case "img": if (!heading) Picture(inlines, node, null); break;
            case "a":
                Uri href;
                // The decoded href is resolved against the page address, so relative links become
                // absolute, and only https targets become clickable. An anchor without href
                // resolves to the page itself, and the attribute check then rejects it. Rejected
                // anchors keep their content as plain inlines.
                if (Uri.TryCreate(page.Original, WebText(node.GetAttributeValue("href", "")), out href) && href.Scheme == "https" && node.Attributes["href"] != null) {
                    var link = Link(null, href, navigate, Accent);
                    Inlines(link.Inlines, node.ChildNodes, heading);
                    // A link whose content rendered nothing is dropped.
                    if (link.Inlines.Count > 0) inlines.Add(link);
                } else Inlines(inlines, node.ChildNodes, heading);
                break;
            case "b": case "strong": case "em": case "i": case "code": case "sup": case "sub":
                var span = new Span();
                if (node.Name == "b" || node.Name == "strong") span.FontWeight = FontWeights.SemiBold;
                if (node.Name == "em" || node.Name == "i") span.FontStyle = FontStyles.Italic;
                if (node.Name == "code") span.FontFamily = new FontFamily("Consolas");
                if (node.Name == "sup" || node.Name == "sub") span.FontSize = 11;
                Inlines(span.Inlines, node.ChildNodes, heading);
                // Spans whose content rendered nothing are dropped.
                if (span.Inlines.Count > 0) inlines.Add(span);
                break;
            // Unknown tags are unwrapped, and their children render in place without extra
            // formatting.
            default: Inlines(inlines, node.ChildNodes, heading); break;
            }
        }

        void Picture(InlineCollection inlines, HtmlNode node, Uri alternate)
        {
            if (Pictures.Count >= ImageLimit) return;
            Uri uri;
            // data-src takes precedence over src, and the result is resolved against the page
            // address.
            string source = node.GetAttributeValue("data-src", node.GetAttributeValue("src", ""));
            if (!Uri.TryCreate(page.Original, WebText(source), out uri) || !Sources.IsImageHost(uri)) return;
            // A missing width defaults to 240 and a missing height defaults to the width. Images
            // under 13 in either dimension are skipped.
            int width = PositiveInt(node, "width", 240), height = PositiveInt(node, "height", width);
            if (width < 13 || height < 13) return;
            // Shrinks the image to fit 560 wide by 390 high and never enlarges it. For 800×600,
            // scale = min(1, 0.7, 0.65) = 0.65, so Control gets 520 wide and min(56, 390) = 56
            // high, while DisplayHeight records 390.
            double scale = Math.Min(1, Math.Min(560.0 / width, 390.0 / height));
            var image = new Image { Width = Math.Max(16, width * scale), Height = Math.Max(16, Math.Min(56, height * scale)), Stretch = Stretch.Uniform, Margin = new Thickness(1, 2, 1, 2), ToolTip = WebText(node.GetAttributeValue("alt", "Изображение из вики")) };
            var panel = new StackPanel();
            panel.Children.Add(image);
            TextBlock unavailable = null;
            // Only images whose width attribute is at least 100 get the link to the image address,
            // and it starts collapsed.
            if (width >= 100) {
                unavailable = new TextBlock { Visibility = Visibility.Collapsed, FontSize = 12, Margin = new Thickness(0, 3, 0, 3) };
                unavailable.Inlines.Add(Link("Изображение на Fandom ↗", uri, navigate, Accent));
                panel.Children.Add(unavailable);
            }
            inlines.Add(new InlineUIContainer(panel) { BaselineAlignment = BaselineAlignment.Center });
            Pictures.Add(new ArticleImage { Control = image, Unavailable = unavailable, Url = uri, Alternate = alternate, DisplayHeight = Math.Max(16, height * scale) });
        }

        static bool Skip(HtmlNode node)
        {
            if (node.NodeType == HtmlNodeType.Comment) return true;
            var tag = node.Name;
            // Stripping spaces lets both display:none and display: none hide a node.
            var style = node.GetAttributeValue("style", "").Replace(" ", "");
            return tag == "script" || tag == "style" || tag == "iframe" || tag == "noscript" || tag == "video" || tag == "form" || HasClass(node, "mw-editsection") || HasClass(node, "navbox") || HasClass(node, "va-navbox-border") || HasClass(node, "noprint") || style.IndexOf("display:none", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool HasClass(HtmlNode node, string value)
        {
            var classes = node.GetAttributeValue("class", "");
            // Padding the normalized class list and the value with spaces makes this a whole-token
            // match: 'navbox' matches 'a navbox' but not 'navbox-title'.
            return classes.Length > 0 && (" " + Regex.Replace(classes, "\\s+", " ") + " ").Contains(" " + value + " ");
        }

        void Remember(HtmlNode node, FrameworkContentElement element)
        {
            var id = node.GetAttributeValue("id", "");
            // The id is stored HTML-decoded, and the latest element with a given id wins.
            if (id.Length > 0) anchors[WebText(id)] = element;
        }

        static int PositiveInt(HtmlNode node, string key, int fallback)
        {
            // Missing, non-numeric, zero or negative values return the fallback.
            int value; return int.TryParse(node.GetAttributeValue(key, ""), out value) && value > 0 ? value : fallback;
        }

        static string WebText(string text) { return WebUtility.HtmlDecode(text); }

        /// <summary>
        /// Freezing makes the brush immutable, so the static brushes can be shared by every view.
        /// </summary>
        public static Brush Brush(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

        public static Paragraph Heading(string label, double size)
        {
            // Sizes above 26 get no top margin and all others get 17. KeepWithNext keeps the
            // heading with the block that follows it.
            return new Paragraph(new Run(label)) { FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, size > 26 ? 0 : 17, 0, 8), KeepWithNext = true };
        }

        public static Hyperlink Link(string label, Uri uri, Action<Uri> navigate, Brush foreground)
        {
            var link = new Hyperlink { Foreground = foreground, Cursor = Cursors.Hand, ToolTip = uri.AbsoluteUri };
            // With a null label the link starts empty and the caller fills its inlines, as
            // InlineNode does for anchors.
            if (label != null) link.Inlines.Add(new Run(label));
            // Clicking only calls navigate; the hyperlink has no NavigateUri of its own.
            link.Click += (sender, args) => navigate(uri);
            return link;
        }
    }
}
