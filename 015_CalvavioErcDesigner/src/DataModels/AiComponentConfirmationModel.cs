/*
 * Models a two-way question with a free-text alternative, where each choice object reports its own
 * selection back to the owner through a callback. Selecting one choice clears the others and the
 * free-text flag, while typing a non-blank answer switches to free-text mode and clears every
 * choice. SelectedPrompt resolves to the trimmed answer or to the selected choice's prompt. Each
 * change re-announces the derived flags and asks WPF's command manager to requery, so bound
 * commands re-check whether they can run.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.DataModels;

public sealed class AiComponentConfirmationModel : INotifyPropertyChanged
{
    public AiComponentConfirmationModel()
    {
        // The two placeholder choices must exist before any init accessor runs, because
        // ApprovePrompt and DeclinePrompt write into Choices[0] and Choices[1], and object
        // initializers run after this constructor.
        SetChoices([("", ""), ("", "")]);
    }

    public string QuestionText { get; init; }

    public IReadOnlyList<AiPromptChoiceModel> Choices { get; private set; }

    public string ApprovePrompt
    {
        get => Choices[0].Prompt;
        // The same text is used for both the label and the prompt.
        init => Choices[0].SetText(value, value);
    }

    public string DeclinePrompt
    {
        get => Choices[1].Prompt;
        init => Choices[1].SetText(value, value);
    }

    public bool Approve
    {
        get => Choices[0].IsSelected;
        set => Choices[0].IsSelected = value;
    }

    public bool Decline
    {
        get => Choices[1].IsSelected;
        set => Choices[1].IsSelected = value;
    }

    private bool _other;
    public bool Other
    {
        get => _other;
        set
        {
            // The early return means the clearing loop only runs on a real change. Each choice it
            // clears calls SelectChoice, which only refreshes the derived properties because that
            // choice is now unselected.
            if (_other == value) return;

            _other = value;
            if (value)
                foreach (var choice in Choices)
                    choice.IsSelected = false;

            Changed(nameof(Other));
            SelectionChanged();
        }
    }

    private string _answer = "";
    public string Answer
    {
        get => _answer;
        set
        {
            _answer = value;
            // Blanking the text does not switch Other back off; only selecting a choice or setting
            // Other to false does that.
            if (!string.IsNullOrWhiteSpace(value)) Other = true;

            Changed(nameof(Answer));
            SelectionChanged();
        }
    }

    /// <summary>
    /// This is null when Other is set and Answer is null, and also when no choice is selected. In
    /// both cases HasAnswer is false.
    /// </summary>
    public string SelectedPrompt =>
        Other ? Answer?.Trim() : Choices.FirstOrDefault(choice => choice.IsSelected)?.Prompt;

    public bool HasAnswer => !string.IsNullOrWhiteSpace(SelectedPrompt);

    private string _status;
    public string Status
    {
        get => _status;
        set { _status = value; Changed(nameof(Status)); }
    }

    private bool _isOpen = true;
    public bool IsOpen
    {
        get => _isOpen;
        set { _isOpen = value; Changed(nameof(IsOpen)); }
    }

    private ICommand _confirmCommand;
    public ICommand ConfirmCommand
    {
        get => _confirmCommand;
        set { _confirmCommand = value; Changed(nameof(ConfirmCommand)); }
    }

    internal void SetChoices(IEnumerable<(string Label, string Prompt)> options)
    {
        Choices = options.Select(option => new AiPromptChoiceModel(option.Label, option.Prompt, SelectChoice)).ToArray();
        Changed(nameof(Choices));
    }

    private void SelectChoice(AiPromptChoiceModel selected)
    {
        // Only a choice that becomes selected enforces exclusivity; a deselection just refreshes
        // the dependent properties. Unselecting the others re-enters this method once for each
        // choice that changes, each time with IsSelected false.
        if (selected.IsSelected)
        {
            // Writes the field instead of Other, so the setter's clear-all loop does not also
            // deselect the choice just picked.
            _other = false;
            Changed(nameof(Other));
            foreach (var choice in Choices.Where(choice => choice != selected))
                choice.IsSelected = false;
        }

        SelectionChanged();
    }

    private void SelectionChanged()
    {
        Changed(nameof(Approve));
        Changed(nameof(Decline));
        Changed(nameof(SelectedPrompt));
        Changed(nameof(HasAnswer));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Changed([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Every property change also triggers a command requery, so can-execute states keep up
        // with the selection.
        CommandManager.InvalidateRequerySuggested();
    }
}

/// <summary>
/// One selectable option. Every change to IsSelected first notifies this object's own bindings and
/// then calls the owner's callback.
/// </summary>
public sealed class AiPromptChoiceModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private readonly Action<AiPromptChoiceModel> _selectionChanged;

    internal AiPromptChoiceModel(string label, string prompt, Action<AiPromptChoiceModel> selectionChanged)
    {
        Label = label;
        Prompt = prompt;
        _selectionChanged = selectionChanged;
    }

    public string Label { get; private set; }
    public string Prompt { get; private set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            _selectionChanged(this);
        }
    }

    internal void SetText(string label, string prompt)
    {
        Label = label;
        Prompt = prompt;
        // Only Label is announced; a change to Prompt raises no notification of its own.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
