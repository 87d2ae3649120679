using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// The AI assistant's chat pane: the messages of AISupportViewModel and its prompt.
    /// </summary>
    public partial class AISupportPanel : UserControl
    {
        public AISupportPanel()
        {
            InitializeComponent();
        }

        public void FocusPrompt() => promptBox.Focus();
    }
}
