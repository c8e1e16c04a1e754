using System.Windows.Documents;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.JsonFormatting
{
    /// <summary>
    /// A <see cref="ITextFormatter"/> implementation for plain text for text boxes and text blocks.
    /// </summary>
    public class PlainTextFormatter : ITextFormatter
    {
        /// <summary>
        /// Gets the unformatted text.
        /// </summary>
        /// <param name="document">The document to obtain the plain text from.</param>
        public string GetText(FlowDocument document)
        {
            TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
            return textRange.Text;
        }

        /// <summary>
        /// Sets the text of the document.
        /// </summary>
        /// <param name="document">The document in which to put the text.</param>
        /// <param name="text">The text to put into the document.</param>
        public void SetText(FlowDocument document, string text)
        {
            // The range spans the whole document, so all existing content is replaced, not
            // appended to.
            TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
            textRange.Text = text;

            // Highlighting runs after every set, so any earlier formatting is applied again to the
            // new text.
            SyntaxHighlighter.HighlightText(document);
        }
    }
}
