/*
 * Shows one news item by converting its DetailMarkdown with Markdig into a WPF FlowDocument,
 * applying the body font, colours and line height, and restyling table header rows before the
 * document goes into BodyViewer. If any of that throws, the raw text is shown as a single plain
 * paragraph with the same styling. Hyperlink commands open only absolute URIs that HyperlinkPolicy
 * allows, through the shell. Mouse-wheel scrolling is recomputed in document lines, and the window
 * can be dragged from anywhere except the document viewer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Markdig;
using Markdig.Wpf;
using RenbeNia.Helpers;
using RenbeNia.Models;

namespace RenbeNia.Views.Windows
{
    public partial class NewsDetailWindow : Window
    {
        /// <summary>
        /// BodyLineHeight is both the document line height and the unit of wheel scrolling, so
        /// changing it changes both together.
        /// </summary>
        private const double BodyFontSize = 14d;
        private const double BodyLineHeight = 22d;

        /// <summary>
        /// Shared static brushes applied to every table header cell.
        /// </summary>
        private static readonly SolidColorBrush HeaderBg = new SolidColorBrush(Color.FromRgb(38, 38, 38));
        private static readonly SolidColorBrush HeaderFg = new SolidColorBrush(Color.FromRgb(255, 255, 255));

        public NewsDetailWindow(NewsItem item)
        {
            InitializeComponent();
            DataContext = item;
            try
            {
                var pipeline = new MarkdownPipelineBuilder().UseSupportedExtensions().Build();
                // Null markdown becomes an empty string so the conversion always receives text.
                var document = StyleFlowDocument(Markdig.Wpf.Markdown.ToFlowDocument(item.DetailMarkdown ?? string.Empty, pipeline));
                DecorateTables(document);
                BodyViewer.Document = document;
            }
            catch
            {
                // Fallback when conversion, styling or table decoration throws: the markdown
                // source is shown verbatim as one unparsed paragraph.
                var plain = new FlowDocument(new Paragraph(new Run(item.DetailMarkdown ?? string.Empty)));
                BodyViewer.Document = StyleFlowDocument(plain);
            }
        }

        private static FlowDocument StyleFlowDocument(FlowDocument doc)
        {
            // The font comes from the application's resource pack URI; the part after # names the
            // family inside that folder.
            doc.FontFamily = new FontFamily("/RenbeNia;component/Assets/Fonts/Inter/static/#Inter 18pt");
            doc.FontSize = BodyFontSize;
            doc.Foreground = new SolidColorBrush(Color.FromRgb(230, 230, 230));
            doc.PagePadding = new Thickness(0d, 0d, 16d, 0d);
            doc.LineHeight = BodyLineHeight;
            doc.Background = Brushes.Transparent;
            return doc;
        }

        /// <summary>
        /// Only top-level blocks are walked here; DecorateTablesIn descends into Sections itself.
        /// </summary>
        private static void DecorateTables(FlowDocument doc)
        {
            foreach (Block block in doc.Blocks)
            {
                DecorateTablesIn(block);
            }
        }

        private static void DecorateTablesIn(Block block)
        {
            switch (block)
            {
                case Table table:
                    // The header is taken to be the first row of the first row group; a table with
                    // no groups or no rows is left unstyled.
                    TableRow headerRow = table.RowGroups.FirstOrDefault()?.Rows.FirstOrDefault();
                    if (headerRow == null)
                    {
                        return;
                    }
                    foreach (TableCell cell in headerRow.Cells)
                    {
                        cell.Background = HeaderBg;
                        cell.Foreground = HeaderFg;
                        cell.FontWeight = FontWeights.Bold;
                    }
                    break;
                // Only Sections are searched recursively; other containers such as lists are not
                // entered, so a table inside a list item keeps the default styling.
                case Section section:
                    foreach (Block child in section.Blocks)
                    {
                        DecorateTablesIn(child);
                    }
                    break;
            }
        }

        /// <summary>
        /// The link target arrives as the command parameter. It is opened only when it is a
        /// non-blank string that parses as an absolute URI and passes HyperlinkPolicy.IsAllowed.
        /// Failures to start the shell are swallowed, and the event is marked handled in every
        /// case.
        /// </summary>
        private void OnHyperlinkClick(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is string url
                && !string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && HyperlinkPolicy.IsAllowed(uri))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                }
                catch
                {
                }
            }
            e.Handled = true;
        }

        private void BodyViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The ScrollViewer sits inside BodyViewer's template, so it is found by walking the
            // visual tree; if none exists yet, the wheel event is left to default handling.
            ScrollViewer scrollViewer = FindDescendantScrollViewer(BodyViewer);
            if (scrollViewer == null)
            {
                return;
            }
            // The distance follows the system wheel setting. One notch (Delta 120) with
            // WheelScrollLines 3 moves 3 × 22 = 66 units up. A negative Delta raises the offset
            // and scrolls down.
            int lines = SystemParameters.WheelScrollLines;
            double notches = e.Delta / 120d;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - notches * lines * BodyLineHeight);
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, counting root itself; it
        /// returns null when there is none.
        /// </summary>
        private static ScrollViewer FindDescendantScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                ScrollViewer found = FindDescendantScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // Presses inside the document viewer do not start a drag, so those clicks stay with
            // the viewer. The Source test catches the viewer itself, and the ancestor walk catches
            // elements whose routed source differs.
            if (e.Source is FlowDocumentScrollViewer)
            {
                return;
            }
            if (e.OriginalSource is FrameworkElement element && IsDescendantOf(element, BodyViewer))
            {
                return;
            }
            DragMove();
        }

        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            // Each step prefers the logical parent and falls back to the visual parent, so the
            // walk can cross both content and template boundaries; node itself counts as a match.
            for (DependencyObject current = node; current != null; current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current))
            {
                if (current == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
