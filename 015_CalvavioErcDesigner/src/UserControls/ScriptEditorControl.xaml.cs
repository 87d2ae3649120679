/*
 * Connects a Telerik syntax editor, which uses a JavaScript tagger, to the ScriptModel in
 * DataContext. The model's Script is loaded into a fresh document when editing starts. The editor
 * text is written back when editing stops, when a save is requested, or when the DataContext moves
 * to another model. A syntax palette matching the theme is applied whenever visibility changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls.SyntaxEditor.Palettes;
using Telerik.Windows.Controls.SyntaxEditor.Taggers;
using Telerik.Windows.SyntaxEditor.Core.Text;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcDesigner.ViewModels;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;

public partial class ScriptEditorControl : UserControl
{
    /// <summary>
    /// True while a load or save is running. It keeps the Script change raised by a save from
    /// reloading the document.
    /// </summary>
    private bool _isLoadingScript;

    public ScriptEditorControl()
    {
        InitializeComponent();
        var tagger = new JavaScriptTagger(editor);
        editor.TaggersRegistry.RegisterTagger(tagger);
    }

    private ScriptModel? Model => DataContext as ScriptModel;

    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The editor still holds the old model's text at this point, so it is saved before
        // LoadScript replaces the document. Handlers are removed before EditScript is cleared, so
        // that change triggers no further save.
        if (e.OldValue is ScriptModel oldModel)
        {
            if (oldModel.EditScript)
                SaveScript(oldModel);
            oldModel.PropertyChanged -= Model_PropertyChanged;
            oldModel.OnRequestSave -= Model_OnRequestSave;
            oldModel.EditScript = false;
        }

        if (Model != null)
        {
            Model.PropertyChanged += Model_PropertyChanged;
            Model.OnRequestSave += Model_OnRequestSave;
            LoadScript();
        }
    }

    private void Model_OnRequestSave(object? sender, EventArgs e) => SaveScript();

    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores events from any model other than the current DataContext.
        if (Model is not { } model || sender != model)
        {
            return;
        }

        // Turning EditScript on loads the document and turning it off saves it. An outside change
        // to Script during editing reloads the editor, while the change made by SaveScript is
        // filtered out by the flag.
        if (e.PropertyName == nameof(ScriptModel.EditScript))
        {
            if (model.EditScript)
                LoadScript();
            else
                SaveScript();
        }
        else if (e.PropertyName == nameof(ScriptModel.Script) && model.EditScript && !_isLoadingScript)
        {
            LoadScript();
        }
    }

    private void SaveScript() => SaveScript(Model);

    private void SaveScript(ScriptModel? model)
    {
        if (_isLoadingScript || model == null || editor.Document == null)
        {
            return;
        }

        // The flag is set around the assignment so that the Script change notification it raises
        // does not reload the editor.
        _isLoadingScript = true;
        try
        {
            model.Script = editor.Document.CurrentSnapshot.GetText();
        }
        finally
        {
            _isLoadingScript = false;
        }
    }

    private void LoadScript()
    {
        if (Model == null) return;

        try
        {
            _isLoadingScript = true;
            editor.Document = new TextDocument(Model.Script ?? string.Empty);
            if (Model.EditScript == false)
            {
                Model.EditScript = true;
            }
        }
        finally
        {
            _isLoadingScript = false;
        }
    }

    /// <summary>
    /// Inserts the model's ConstructedFunction into the editor and focuses it. Nothing happens when
    /// there is no document or the text is null or empty.
    /// </summary>
    internal void InsertConstructedFunction()
    {
        if (editor.Document == null)
        {
            return;
        }

        var text = Model?.ConstructedFunction;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        editor.Insert(text);
        editor.Focus();
    }

    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            return;

        switch (RoomDirector.Instance.Preferences.Theme)
        {
            case ThemeType.Light:
                editor.Palette = SyntaxPalettes.Light;
                break;
            default:
                // The dark palette's keyword and string colors are adjusted before it is applied.
                SyntaxPalettes.Dark.KeywordColor = Color.FromRgb(0x99, 0xC0, 0xFF);
                SyntaxPalettes.Dark.StringColor = Colors.Orange;
                editor.Palette = SyntaxPalettes.Dark;
                break;
        }
    }

    public void FocusEditor()
    {
        // Focus is queued on the dispatcher instead of being set at once, so it runs after the
        // work already queued ahead of it.
        Dispatcher.BeginInvoke(new Action(() => editor.Focus()));
    }
}
