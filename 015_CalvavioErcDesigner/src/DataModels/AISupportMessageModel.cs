/*
 * Represents one chat message in the AI support conversation and exposes it to data binding.
 * Setters raise change notices on every assignment, even when the value is unchanged. They also
 * raise notices for the computed properties that read them, such as DisplayText and
 * HasEditProposal. A message can carry a component confirmation whose question replaces the text
 * on display, progress detail text, and an edit proposal made of change groups and flat change
 * rows. Flags mark pending, tool and intermediate messages, and control whether the message is
 * shown and whether it is fed back into the conversation context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AISupportMessageModel : INotifyPropertyChanged
    {
        private AiComponentConfirmationModel _componentConfirmation = null;
        private string _sender;
        private string _text;
        /// <summary>
        /// Null until progress detail is set, so HasProgressDetailText starts false.
        /// </summary>
        private string _progressDetailText = null;
        private string _editProposalSummary = null;
        private List<AISupportChangeRowModel> _editProposalChangeRows = new List<AISupportChangeRowModel>();
        private List<AISupportChangeGroupModel> _editProposalChangeGroups = new List<AISupportChangeGroupModel>();
        private bool _isPending = false;
        private bool _isToolMessage = false;
        private bool _isIntermediateOutput = false;
        private int _intermediatePhaseId = 0;
        /// <summary>
        /// This flag and _includeInConversationContext start true, so a new message is shown and
        /// sent as context unless they are cleared.
        /// </summary>
        private bool _isVisible = true;
        private bool _includeInConversationContext = true;
        /// <summary>
        /// Defaults to local time at construction; the public setter replaces it.
        /// </summary>
        private DateTime _createdAt = DateTime.Now;

        /// <summary>
        /// Keeps subscribers out of serialization along with the event's backing field.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Not written by System.Text.Json, so a confirmation is lost when messages are serialized
        /// with it.
        /// </summary>
        [JsonIgnore]
        public AiComponentConfirmationModel ComponentConfirmation
        {
            get => _componentConfirmation;
            set
            {
                // HasComponentConfirmation and DisplayText are raised too, since both are computed
                // from this field.
                _componentConfirmation = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComponentConfirmation)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasComponentConfirmation)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
            }
        }

        [JsonIgnore]
        public bool HasComponentConfirmation => ComponentConfirmation != null;

        /// <summary>
        /// Shows the confirmation's question when one is set and its question text is not null;
        /// otherwise falls back to Text.
        /// </summary>
        [JsonIgnore]
        public string DisplayText => ComponentConfirmation?.QuestionText ?? Text;

        public string Sender
        {
            get => _sender;
            set
            {
                _sender = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sender)));
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                // DisplayText is raised too, though it only shows Text while no confirmation
                // question is present.
                _text = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
            }
        }

        public string ProgressDetailText
        {
            get => _progressDetailText;
            set
            {
                _progressDetailText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressDetailText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasProgressDetailText)));
            }
        }

        /// <summary>
        /// Whitespace-only detail text counts as absent.
        /// </summary>
        public bool HasProgressDetailText => !string.IsNullOrWhiteSpace(ProgressDetailText);

        public string EditProposalSummary
        {
            get => _editProposalSummary;
            set
            {
                _editProposalSummary = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditProposalSummary)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasEditProposal)));
            }
        }

        /// <summary>
        /// True when either list has at least one entry; a null list compares as false through the
        /// lifted comparison.
        /// </summary>
        public bool HasEditProposal => EditProposalChangeGroups?.Count > 0 || EditProposalChangeRows?.Count > 0;

        public List<AISupportChangeGroupModel> EditProposalChangeGroups
        {
            get => _editProposalChangeGroups;
            set
            {
                // Null is replaced with an empty list, so HasEditProposal and bindings never see
                // null. Items added to the list in place raise no notice; assign a new list to
                // refresh bindings.
                _editProposalChangeGroups = value ?? new List<AISupportChangeGroupModel>();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditProposalChangeGroups)));
            }
        }

        public List<AISupportChangeRowModel> EditProposalChangeRows
        {
            get => _editProposalChangeRows;
            set
            {
                // Same null-to-empty rule as the groups setter.
                _editProposalChangeRows = value ?? new List<AISupportChangeRowModel>();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditProposalChangeRows)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditProposalChangeGroups)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasEditProposal)));
            }
        }

        public bool IsPending
        {
            get => _isPending;
            set
            {
                _isPending = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPending)));
            }
        }

        public bool IsToolMessage
        {
            get => _isToolMessage;
            set
            {
                _isToolMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsToolMessage)));
            }
        }
        public bool IsIntermediateOutput
        {
            get => _isIntermediateOutput;
            set
            {
                _isIntermediateOutput = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIntermediateOutput)));
            }
        }
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public bool IncludeInConversationContext
        {
            get => _includeInConversationContext;
            set
            {
                _includeInConversationContext = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IncludeInConversationContext)));
            }
        }

        public int IntermediatePhaseId
        {
            get => _intermediatePhaseId;
            set
            {
                _intermediatePhaseId = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntermediatePhaseId)));
            }
        }

        public DateTime CreatedAt
        {
            get => _createdAt;
            set
            {
                _createdAt = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreatedAt)));
            }
        }
    }
}
