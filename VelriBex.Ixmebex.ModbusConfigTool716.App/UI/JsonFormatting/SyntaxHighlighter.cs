using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.JsonFormatting
{
    /// <summary>
    /// Colours the property names, strings, numbers and literals of the JSON text in a document.
    /// </summary>
    public static class SyntaxHighlighter
    {
        /// <summary>
        /// Group 1 is a string, which group 2 (a following colon) makes a property name; group 3
        /// is a number and group 4 a literal.
        /// </summary>
        private static readonly Regex TokenExpression = new Regex(
            @"(""(?:\\.|[^""\\])*"")(\s*:)?|(-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)|\b(true|false|null)\b", RegexOptions.Compiled);

        private static readonly Brush PropertyNameBrush = Brushes.DarkBlue;
        private static readonly Brush StringBrush = Brushes.Brown;
        private static readonly Brush NumberBrush = Brushes.DarkGreen;
        private static readonly Brush LiteralBrush = Brushes.Blue;

        public static void HighlightText(FlowDocument document)
        {
            new TextRange(document.ContentStart, document.ContentEnd).ClearAllProperties();

            // The positions are collected first, because formatting splits the runs that are
            // walked here; text pointers keep their place across those splits.
            var tokens = new List<(TextPointer Start, TextPointer End, Brush Brush)>();
            foreach (Run run in document.Blocks.OfType<Paragraph>().SelectMany(x => x.Inlines.OfType<Run>()).ToList())
            {
                foreach (Match match in TokenExpression.Matches(run.Text))
                {
                    Brush brush = match.Groups[1].Success ? (match.Groups[2].Success ? PropertyNameBrush : StringBrush)
                        : match.Groups[3].Success ? NumberBrush : LiteralBrush;
                    int length = match.Groups[1].Success ? match.Groups[1].Length : match.Length;
                    tokens.Add((run.ContentStart.GetPositionAtOffset(match.Index), run.ContentStart.GetPositionAtOffset(match.Index + length), brush));
                }
            }

            foreach (var token in tokens)
            {
                new TextRange(token.Start, token.End).ApplyPropertyValue(TextElement.ForegroundProperty, token.Brush);
            }
        }
    }
}
