/*
 * Turns a chat message into a stack of WPF elements by walking its lines once and taking, at each
 * line, the first block rule that fits: fenced code, table, quote, heading, list item, then
 * paragraph. Multi-line blocks advance the shared index themselves, so the loop's own increment
 * lands on the next unread line. All text except code goes through Inline; blank lines only
 * separate blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace InventorKI.AddIn.UI
{
    /// <summary>
    /// Renders the Markdown the system prompt asks the model for: paragraphs, headings, lists,
    /// quotes, fenced code blocks and tables, with **bold** and `inline code` inside text.
    /// </summary>
    public static class ChatMarkdownRenderer
    {
        private static readonly FontFamily Mono = new FontFamily("Cascadia Code, Consolas");
        /// <summary>
        /// Group 1 is the marker (dash, star, plus or digits with a dot), group 2 the item text;
        /// leading whitespace is allowed and later decides indentation.
        /// </summary>
        private static readonly Regex ListItem = new Regex(@"^\s*([-*+]|\d+\.)\s+(.*)$");
        /// <summary>
        /// Up to six hashes followed by whitespace; group 1's length is the level, so "#Title"
        /// without a space is not a heading.
        /// </summary>
        private static readonly Regex Heading = new Regex(@"^(#{1,6})\s+(.*)$");

        public static UIElement Render(string text, ChatTheme theme, Brush foreground)
        {
            var panel = new StackPanel();
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.TrimStart().StartsWith("```"))
                {
                    var code = new List<string>();
                    // The loop stops on the closing fence, and the outer increment then skips it;
                    // a language tag on the opening fence is dropped, and a missing closing fence
                    // makes the rest of the message code.
                    for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith("```"); i++) code.Add(lines[i]);
                    panel.Children.Add(new Border
                    {
                        Background = theme.InputBackground,
                        BorderBrush = theme.SeparatorBrush,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 6, 8, 6),
                        Margin = new Thickness(0, 4, 0, 4),
                        Child = new TextBlock { Text = string.Join("\n", code), FontFamily = Mono, FontSize = 12, Foreground = foreground, TextWrapping = TextWrapping.Wrap },
                    });
                }
                else if (IsTableRow(line) && i + 1 < lines.Length && IsSeparatorRow(lines[i + 1]))
                {
                    var rows = new List<string[]> { Cells(line) };
                    // Adding 2 skips the header and the separator row; the table ends at the first
                    // line that does not start with a pipe.
                    for (i += 2; i < lines.Length && IsTableRow(lines[i]); i++) rows.Add(Cells(lines[i]));
                    // Steps back onto the last row so the outer increment lands on the line that
                    // ended the table.
                    i--;
                    panel.Children.Add(Table(rows, theme, foreground));
                }
                else if (line.TrimStart().StartsWith(">"))
                {
                    var quote = new List<string>();
                    for (; i < lines.Length && lines[i].TrimStart().StartsWith(">"); i++) quote.Add(lines[i].TrimStart().Substring(1).TrimStart());
                    i--;
                    panel.Children.Add(new Border
                    {
                        BorderBrush = theme.SeparatorBrush,
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        Padding = new Thickness(8, 2, 0, 2),
                        Margin = new Thickness(0, 4, 0, 4),
                        Child = Inline(string.Join("\n", quote), theme.TextSecondary, theme),
                    });
                }
                else if (Heading.Match(line) is { Success: true } h)
                {
                    var block = Inline(h.Groups[2].Value, foreground, theme);
                    block.FontWeight = FontWeights.SemiBold;
                    // Levels 1 to 6 give sizes 16 down to 11, against body text at 13.
                    block.FontSize = 17 - h.Groups[1].Value.Length;
                    block.Margin = new Thickness(0, 6, 0, 2);
                    panel.Children.Add(block);
                }
                else if (ListItem.Match(line) is { Success: true } item)
                {
                    var marker = item.Groups[1].Value;
                    // More than one leading whitespace character counts as a nested item and
                    // indents 24 instead of 8; there is only this one extra level.
                    var row = new DockPanel { Margin = new Thickness(line.Length - line.TrimStart().Length > 1 ? 24 : 8, 1, 0, 1) };
                    var bullet = new TextBlock { Text = char.IsDigit(marker[0]) ? marker : "•", Foreground = foreground, Width = 18 };
                    DockPanel.SetDock(bullet, Dock.Left);
                    row.Children.Add(bullet);
                    row.Children.Add(Inline(item.Groups[2].Value, foreground, theme));
                    panel.Children.Add(row);
                }
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    // Following lines join the paragraph until IsPlain rejects one, so a single
                    // line break inside prose stays a break within one text block rather than
                    // starting a new paragraph.
                    var paragraph = new List<string> { line };
                    while (i + 1 < lines.Length && IsPlain(lines[i + 1], lines, i + 1)) paragraph.Add(lines[++i]);
                    var block = Inline(string.Join("\n", paragraph), foreground, theme);
                    block.Margin = new Thickness(0, 2, 0, 2);
                    panel.Children.Add(block);
                }
            }
            return panel;
        }

        /// <summary>
        /// Mirrors Render's block tests, so a paragraph stops exactly where another block would
        /// start; a pipe line without a separator row below it stays plain text.
        /// </summary>
        private static bool IsPlain(string line, string[] lines, int index)
            => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("```") && !line.TrimStart().StartsWith(">")
               && !Heading.IsMatch(line) && !ListItem.IsMatch(line)
               && !(IsTableRow(line) && index + 1 < lines.Length && IsSeparatorRow(lines[index + 1]));

        private static bool IsTableRow(string line) => line.Trim().StartsWith("|") && line.Trim().Length > 1;

        /// <summary>
        /// Every cell between the outer pipes must be two or more dashes with optional colons, so
        /// "| --- | :-: |" qualifies while "| - |" does not.
        /// </summary>
        private static bool IsSeparatorRow(string line) => IsTableRow(line) && line.Trim().Trim('|').Split('|').All(c => Regex.IsMatch(c.Trim(), @"^:?-{2,}:?$"));

        private static string[] Cells(string line) => line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();

        private static UIElement Table(List<string[]> rows, ChatTheme theme, Brush foreground)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            int columns = rows.Max(r => r.Length);
            for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int r = 0; r < rows.Count; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < columns; c++)
                {
                    // Rows shorter than the widest one are padded with empty cells, so every grid
                    // position gets a bordered cell.
                    var cell = Inline(c < rows[r].Length ? rows[r][c] : "", foreground, theme);
                    if (r == 0) cell.FontWeight = FontWeights.SemiBold;
                    // Each cell draws only its right and bottom edges; the outer border adds left
                    // and top, closing the grid without doubled lines.
                    var border = new Border
                    {
                        BorderBrush = theme.SeparatorBrush,
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Background = r == 0 ? theme.InputBackground : Brushes.Transparent,
                        Padding = new Thickness(6, 3, 6, 3),
                        Child = cell,
                    };
                    Grid.SetRow(border, r);
                    Grid.SetColumn(border, c);
                    grid.Children.Add(border);
                }
            }
            return new Border { BorderBrush = theme.SeparatorBrush, BorderThickness = new Thickness(1, 1, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = grid };
        }

        /// <summary>A text block with **bold** and `inline code` runs.</summary>
        private static TextBlock Inline(string text, Brush foreground, ChatTheme theme)
        {
            var block = new TextBlock { Foreground = foreground, FontSize = 13, TextWrapping = TextWrapping.Wrap };
            // The capturing group makes Split keep the matched spans as their own parts, so "a
            // **b** c" gives "a ", "**b**" and " c".
            foreach (var part in Regex.Split(text, @"(\*\*[^*]+\*\*|`[^`]+`)"))
            {
                if (part.Length > 4 && part.StartsWith("**") && part.EndsWith("**"))
                    block.Inlines.Add(new Run(part.Substring(2, part.Length - 4)) { FontWeight = FontWeights.Bold });
                else if (part.Length > 2 && part.StartsWith("`") && part.EndsWith("`"))
                    block.Inlines.Add(new Run(part.Substring(1, part.Length - 2)) { FontFamily = Mono, Background = theme.InputBackground });
                else if (part.Length > 0)
                    block.Inlines.Add(new Run(part));
            }
            return block;
        }
    }
}
