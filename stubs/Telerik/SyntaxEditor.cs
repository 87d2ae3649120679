// Stands in for Telerik UI for WPF: RadSyntaxEditor, its document, tagger and palettes, on a WPF TextBox.
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls.SyntaxEditor.Palettes;
using Telerik.Windows.Controls.SyntaxEditor.Taggers;
using Telerik.Windows.SyntaxEditor.Core.Text;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A multi-line, monospaced text box editing Document. Taggers and Palette are kept for the caller;
    /// the text is shown in one colour.
    /// </summary>
    public class RadSyntaxEditor : TextBox
    {
        private TextDocument _document;

        public RadSyntaxEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            FontFamily = new FontFamily("Consolas");
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public TextDocument Document
        {
            get => _document;
            set
            {
                _document = value;
                Text = value?.Text ?? string.Empty;
            }
        }

        public TaggersRegistry TaggersRegistry { get; } = new TaggersRegistry();

        public SyntaxEditorPalette Palette { get; set; }

        /// <summary>Inserts text at the caret, replacing the selection.</summary>
        public void Insert(string text)
        {
            SelectedText = text;
            CaretIndex = SelectionStart + text.Length;
            SelectionLength = 0;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_document != null)
                _document.Text = Text;
        }
    }

    public class TaggersRegistry
    {
        private readonly List<object> _taggers = new List<object>();

        public void RegisterTagger(object tagger) => _taggers.Add(tagger);
    }
}

namespace Telerik.Windows.SyntaxEditor.Core.Text
{
    public class TextDocument(string text)
    {
        internal string Text { get; set; } = text;

        public TextSnapshot CurrentSnapshot => new TextSnapshot(Text);
    }

    public class TextSnapshot(string text)
    {
        public string GetText() => text;
    }
}

namespace Telerik.Windows.Controls.SyntaxEditor.Taggers
{
    /// <summary>Marks JavaScript keywords and strings in an editor (kept by the editor; not drawn here).</summary>
    public class JavaScriptTagger(RadSyntaxEditor editor)
    {
        public RadSyntaxEditor Editor { get; } = editor;
    }
}

namespace Telerik.Windows.Controls.SyntaxEditor.Palettes
{
    public class SyntaxEditorPalette
    {
        public Color KeywordColor { get; set; }
        public Color StringColor { get; set; }
    }

    public static class SyntaxPalettes
    {
        public static SyntaxEditorPalette Light { get; } = new SyntaxEditorPalette { KeywordColor = Colors.Blue, StringColor = Colors.Brown };
        public static SyntaxEditorPalette Dark { get; } = new SyntaxEditorPalette { KeywordColor = Colors.LightBlue, StringColor = Colors.Orange };
    }
}

namespace Telerik.Windows.Controls.RichTextBoxUI
{
    // The Designer imports this namespace but uses none of its types.
    internal static class NamespaceMarker { }
}
