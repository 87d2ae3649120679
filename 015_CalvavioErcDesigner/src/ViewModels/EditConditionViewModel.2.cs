/*
 * Edits one ConditionModel through bindable properties. The constructor finds the referenced
 * object, then loads the stored value into the integer, text or token field chosen by that
 * object's ResourceType. It builds a filtered, Id-sorted view of
 * RoomDirector.Instance.ObjectCollection and shares it with an ObjectPickerViewModel. The
 * SelectedObject setter keeps the picker in sync and recomputes the SelectedIsIo and
 * SelectedIsString flags. ValidateFields reports a missing object or RFID tag in a message box,
 * and UpdateCurrentValues copies the object id, value and operator back into the model.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels
{
    internal class EditConditionViewModel : INotifyPropertyChanged
    {
        private readonly ConditionModel _conditionModel;
        private readonly ICollectionView _objectCollection;
        private ObjectModel _selectedObject;
        /// <summary>
        /// Value for digital inputs and outputs, decimal variables and timers; stays 0 when the
        /// stored text doesn't parse.
        /// </summary>
        private int _intValue;
        /// <summary>
        /// Value for text variables and stacks.
        /// </summary>
        private string _textValue;
        /// <summary>
        /// Held as the int of a ConditionOperator so it can be bound as a list index.
        /// </summary>
        private int _selectedOperator;
        private TokenModel _selectedToken;
        private bool _selectedIsIo;
        private bool _selectedIsString;

        public ConditionModel ConditionModel => _conditionModel;
        public ICollectionView ObjectCollection => _objectCollection;
        public ObjectPickerViewModel? ObjectPicker { get; }
        public bool UseObjectPicker => ObjectPicker is not null;
        /// <summary>
        /// Read from RoomDirector on every access, so it follows the RFID view model's current
        /// list.
        /// </summary>
        public static ObservableCollection<TokenModel> RfidTokenList => RoomDirector.Instance.RfidViewModel.RfidTokenList;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static string[] Symbols => ConditionOperatorHelper.Symbols;
        /// <summary>
        /// Only the first two operators; the SelectedObject setter forces any operator above 1 back
        /// to Equal for text and stack objects, so the choice stays inside this list.
        /// </summary>
        public static string[] StringSymbols => ConditionOperatorHelper.Symbols.Take(2).ToArray();

        public EditConditionViewModel(ConditionModel conditionModel, ObjectPickerState? pickerState = null)
        {
            _conditionModel = conditionModel;
            // Only digital inputs and outputs, text, decimal, RFID and stack objects pass the
            // filter, for both the list and the picker.
            _objectCollection = new ListCollectionView(RoomDirector.Instance.ObjectCollection)
            {
                Filter = item => item is ObjectModel obj && obj.ResourceType is ResourceType.DigitalInput or ResourceType.TextVariable or ResourceType.Rfid or ResourceType.DecimalVariable or ResourceType.DigitalOutput or ResourceType.Stack
            };
            // Sorts by the Id property, looked up by name, in ascending order.
            _objectCollection.SortDescriptions.Add(new System.ComponentModel.SortDescription("Id", System.ComponentModel.ListSortDirection.Ascending));
            // The picker's starting selection is found in the unfiltered collection by the
            // condition's ObjectId.
            ObjectPicker = new ObjectPickerViewModel(_objectCollection.Cast<ObjectModel>(), RoomDirector.Instance.RoomOverviewViewModel, pickerState ?? new ObjectPickerState(), RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == conditionModel.ObjectId), allowDisabledSessions: true);

            // Set before SelectedObject so the setter's string check sees it; for example, stored
            // operator 3 on a text variable becomes Equal.
            _selectedOperator = (int)conditionModel.ConditionOperator;

            // Null when no object has the stored Id, which leaves all value fields at their
            // defaults.
            SelectedObject = RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == conditionModel.ObjectId);
            if (SelectedObject is null)
                return;

            switch (SelectedObject.ResourceType)
            {
                // A timer's stored value is not read; the field starts at 0.
                case ResourceType.TimerVariable:
                    _intValue = 0;
                    break;

                case ResourceType.DigitalInput:
                case ResourceType.DecimalVariable:
                case ResourceType.DigitalOutput:
                    // A failed parse leaves _intValue at 0, for example "abc" gives 0.
                    int.TryParse(conditionModel.Value, out _intValue);
                    break;

                case ResourceType.TextVariable:
                case ResourceType.Stack:
                    _textValue = conditionModel.Value;
                    break;

                case ResourceType.Rfid:
                    // Matched by token Name; null when no token has that name, which
                    // ValidateFields then rejects.
                    _selectedToken = RfidTokenList.FirstOrDefault(t => t.Name == conditionModel.Value);
                    break;

                default:
                    return;
            }
        }

        internal void UpdateCurrentValues()
        {
            // Written even when no object is chosen, as an empty id with an empty value.
            _conditionModel.ObjectId = SelectedObject?.Id ?? string.Empty;
            if (SelectedObject is null)
            {
                _conditionModel.Value = string.Empty;
                return;
            }

            switch (SelectedObject.ResourceType)
            {
                case ResourceType.DigitalInput:
                case ResourceType.DecimalVariable:
                case ResourceType.DigitalOutput:
                // Timers share the numeric path, so their value is saved as _intValue's text.
                case ResourceType.TimerVariable:
                    _conditionModel.Value = _intValue.ToString();
                    _conditionModel.ConditionOperator = (ConditionOperator)_selectedOperator;
                    break;

                case ResourceType.TextVariable:
                case ResourceType.Stack:
                    _conditionModel.Value = _textValue ?? string.Empty;
                    _conditionModel.ConditionOperator = (ConditionOperator)_selectedOperator;
                    break;

                case ResourceType.Rfid:
                    // RFID conditions always compare for equality with the chosen token's name,
                    // whatever operator was selected.
                    _conditionModel.Value = _selectedToken?.Name;
                    _conditionModel.ConditionOperator = ConditionOperator.Equal;
                    break;
            }
        }

        /// <summary>
        /// Checks only that an object is chosen and, for RFID, that a token with a name is chosen;
        /// numeric and text values are not checked.
        /// </summary>
        internal bool ValidateFields()
        {
            if (SelectedObject is null)
            {
                RadMessageBox.Show("You need to choose an object", MessageBoxButton.OK, false);
                return false;
            }

            switch (SelectedObject.ResourceType)
            {
                case ResourceType.Rfid:
                    if (string.IsNullOrEmpty(_selectedToken?.Name))
                    {
                        RadMessageBox.Show("You need to choose an Rfid tag", MessageBoxButton.OK, false);
                        return false;
                    }
                    break;

                default: break;
            }
            return true;
        }

        public ObjectModel SelectedObject
        {
            get => _selectedObject;
            set
            {
                // Recomputing the flags sits outside this check, so assigning the same object
                // again still refreshes them.
                if (value != _selectedObject)
                {
                    _selectedObject = value;
                    if (ObjectPicker is not null)
                        ObjectPicker.SelectedObject = value;
                    NotifyPropertyChanged(nameof(SelectedObject));
                }
                SelectedIsIo = _selectedObject?.ResourceType is ResourceType.DigitalInput or ResourceType.DigitalOutput;
                SelectedIsString = _selectedObject?.ResourceType is ResourceType.TextVariable or ResourceType.Stack;
                if (SelectedIsString)
                {
                    // A string object allows only the first two operators, matching StringSymbols.
                    if (_selectedOperator > 1)
                        SelectedOperator = (int)ConditionOperator.Equal;
                }
            }
        }

        public TokenModel SelectedToken
        {
            get => _selectedToken;
            set
            {
                if (value != _selectedToken)
                {
                    _selectedToken = value;
                    NotifyPropertyChanged(nameof(SelectedToken));
                }
            }
        }

        /// <summary>
        /// Like the other setters, raises PropertyChanged only when the value actually changes.
        /// </summary>
        public int IntValue
        {
            get => _intValue;
            set
            {
                if (value != _intValue)
                {
                    _intValue = value;
                    NotifyPropertyChanged(nameof(IntValue));
                }
            }
        }

        public string TextValue
        {
            get => _textValue;
            set
            {
                if (value != _textValue)
                {
                    _textValue = value;
                    NotifyPropertyChanged(nameof(TextValue));
                }
            }
        }

        public int SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                if (value != _selectedOperator)
                {
                    _selectedOperator = value;
                    NotifyPropertyChanged(nameof(SelectedOperator));
                }
            }
        }

        public bool SelectedIsIo
        {
            get => _selectedIsIo;
            set
            {
                if (value != _selectedIsIo)
                {
                    _selectedIsIo = value;
                    NotifyPropertyChanged(nameof(SelectedIsIo));
                }
            }
        }

        public bool SelectedIsString
        {
            get => _selectedIsString;
            set
            {
                if (value != _selectedIsString)
                {
                    _selectedIsString = value;
                    NotifyPropertyChanged(nameof(SelectedIsString));
                }
            }
        }
    }
}
