/*
 * Holds one group of proposed AI support changes for a single area and target, together with its
 * rows, and tracks whether the group is applied, was ever applied, or is finalized. The three
 * flags feed CanApply and CanUndo. Each flag setter raises change notices for the derived
 * properties that depend on it, so bound buttons refresh. Applying once makes HasBeenApplied
 * stick, so after an undo the group can be applied again until IsFinalized locks both actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AISupportChangeGroupModel : INotifyPropertyChanged
    {
        private bool _isApplied = false;
        private bool _isFinalized = false;
        private bool _hasBeenApplied = false;
        private string _displayArea;
        private string _displayTarget;

        /// <summary>
        /// Keeps the event's handler list out of serialization, so subscribers are not written with
        /// the model.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        internal ICommand UndoOverride { get; set; }

        public string Area { get; set; }
        public string Target { get; set; }
        public string TargetId { get; set; }

        /// <summary>
        /// Returns Area until an override is set; assigning null restores the fallback.
        /// </summary>
        public string DisplayArea { get => _displayArea ?? Area; set => _displayArea = value; }

        public string DisplayTarget { get => _displayTarget ?? Target; set => _displayTarget = value; }

        public string Description { get; set; }

        public string Summary { get; set; }

        public bool WasReapplied { get; set; }

        public bool IsApplied
        {
            get => _isApplied;
            set
            {
                if (_isApplied != value)
                {
                    _isApplied = value;
                    // HasBeenApplied only moves to true here; setting IsApplied back to false
                    // never clears it.
                    if (value) HasBeenApplied = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsApplied)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanApply)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
                }
            }
        }

        public bool HasBeenApplied
        {
            get => _hasBeenApplied;
            set
            {
                if (_hasBeenApplied != value)
                {
                    _hasBeenApplied = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBeenApplied)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanApply)));
                }
            }
        }

        public bool IsFinalized
        {
            get => _isFinalized;
            set
            {
                if (_isFinalized != value)
                {
                    _isFinalized = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFinalized)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanApply)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
                }
            }
        }

        /// <summary>
        /// Trace: a fresh group gives false; after IsApplied goes true then false, HasBeenApplied
        /// is true so this becomes true; IsFinalized true forces false.
        /// </summary>
        public bool CanApply => HasBeenApplied && !IsApplied && !IsFinalized;
        public bool CanUndo => IsApplied && !IsFinalized;

        public List<AISupportChangeRowModel> Rows { get; set; } = new List<AISupportChangeRowModel>();
    }
}
