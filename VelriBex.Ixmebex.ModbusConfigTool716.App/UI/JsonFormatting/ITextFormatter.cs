using System.Windows.Documents;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.JsonFormatting
{
    /// <summary>
    /// Puts text into a document and reads it back.
    /// </summary>
    public interface ITextFormatter
    {
        string GetText(FlowDocument document);

        void SetText(FlowDocument document, string text);
    }
}
