/*
 * Backs the dialog that edits one trigger condition. It offers the room objects of the allowed
 * resource types, both as a filtered view sorted by Id and through an object picker, and keeps the
 * chosen object, operator and value in its own fields. The constructor seeds those fields from the
 * condition, reading the stored Value as a number, a text or a tag name depending on the object's
 * resource type. Nothing is written back until UpdateCurrentValues runs, and a caller should call
 * it only after ValidateFields returns true. Setting SelectedObject recomputes the flags the view
 * uses to choose a value editor.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.ViewModels
{
    internal class EditConditionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The condition being edited. Only UpdateCurrentValues writes to it.
        /// </summary>
        private readonly ConditionModel _conditionModel;
        private readonly ICollectionView _objectCollection;

        public ConditionModel ConditionModel
        {
            get { return _conditionModel; }
        }

        public ICollectionView ObjectCollection
        {
            get { return _objectCollection; }
        }

        public ObjectPickerViewModel? ObjectPicker { get; }
        public bool UseObjectPicker => ObjectPicker != null;

        /// <summary>
        /// Value fields for every kind of object are kept side by side. Which one is read or
        /// written depends on the selected object's ResourceType.
        /// </summary>
        private ObjectModel? _selectedObject;
        private int _intValue;
        private string? _textValue;
        private int _selectedOperator;
        private TokenModel? _selectedToken = null;
        /// <summary>
        /// A stored Rfid condition value is matched to a token from this list by Name.
        /// </summary>
        public static ObservableCollection<TokenModel> RfidTokenList => RoomDirector.Instance.RfidViewModel.RfidTokenList;
        private bool _selectedIsIo;
        private bool _selectedIsString;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public static string[] Symbols => ConditionOperatorHelper.Symbols;
        /// <summary>
        /// Only the first two operator symbols are offered for text conditions. The SelectedObject
        /// setter resets the operator to Equals when a text object is chosen while the operator
        /// index is above 1.
        /// </summary>
        public static string[] StringSymbols => ConditionOperatorHelper.Symbols.Take(2).ToArray();

        public EditConditionViewModel(ConditionModel conditionModel, ObjectPickerState pickerState=null)
        {
            this._conditionModel = conditionModel;

            // The filter keeps inputs, outputs, variables, text inputs and RFID readers. Objects of
            // any other type cannot be chosen in this dialog.
            this._objectCollection = new ListCollectionView(RoomDirector.Instance.ObjectCollection)
            {
                Filter = item =>
                    item is Calvavio.ErcDesigner.DataModels.ObjectModel obj &&
                    obj.ResourceType is ResourceType.Input or ResourceType.InternalObject or ResourceType.Output or ResourceType.TextInput or ResourceType.RfidReader
            };
            this._objectCollection.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));

            // The picker gets the filtered, sorted objects and starts on the condition's current
            // object. A new ObjectPickerState is used when the caller passes none.
            ObjectPicker = new ObjectPickerViewModel(
                this._objectCollection.Cast<Calvavio.ErcDesigner.DataModels.ObjectModel>(),
                RoomDirector.Instance.RoomOverviewViewModel,
                pickerState ?? new ObjectPickerState(),
                RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == conditionModel.ObjectId),
                true);

            // Set before SelectedObject, so the setter's reset to Equals compares against the
            // stored operator.
            this._selectedOperator = (int)conditionModel.ConditionOperator;
            // Goes through the setter, so SelectedIsIo and SelectedIsString are computed here. An
            // unknown or empty ObjectId leaves the selection null and skips the switch.
            this.SelectedObject = RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == conditionModel.ObjectId);
            if (this._selectedObject != null)
            {
                switch (this._selectedObject.ResourceType)
                {
                    // These types keep no value here. UpdateCurrentValues has no case for them, so
                    // their stored Value and operator are left unchanged and only ObjectId is
                    // written.
                    case ResourceType.DmxChannel:
                    case ResourceType.System:
                    case ResourceType.DmxScene:
                        break;

                    case ResourceType.Input:
                    case ResourceType.InternalObject:
                    case ResourceType.Output:
                        // A Value that does not parse leaves _intValue at 0, because TryParse sets
                        // it to 0 on failure.
                        int.TryParse(conditionModel.Value, out _intValue);
                        break;
                    case ResourceType.TextInput:
                        this._textValue = conditionModel.Value;
                        break;
                    case ResourceType.RfidReader:
                        // A tag name that is not in the list leaves the token null, which
                        // ValidateFields then rejects.
                        this._selectedToken = RfidTokenList.FirstOrDefault(t => t.Name == conditionModel.Value);
                        break;
                }
            }
        }

        internal void UpdateCurrentValues()
        {
            // A cleared selection stores an empty id here and an empty Value just below.
            _conditionModel.ObjectId = this.SelectedObject?.Id ?? string.Empty;
            if (this._selectedObject == null)
            {
                _conditionModel.Value = string.Empty;
            }
            else
            {
                switch (this._selectedObject.ResourceType)
                {
                    case ResourceType.Input:
                    case ResourceType.InternalObject:
                    case ResourceType.Output:
                        // Written with ToString and read back with int.TryParse in the
                        // constructor.
                        _conditionModel.Value = this._intValue.ToString();
                        _conditionModel.ConditionOperator = (ConditionOperator)this._selectedOperator;
                        break;
                    case ResourceType.TextInput:
                        _conditionModel.Value = this._textValue ?? string.Empty;
                        _conditionModel.ConditionOperator = (ConditionOperator)this._selectedOperator;
                        break;
                    case ResourceType.RfidReader:
                        _conditionModel.Value = this._selectedToken?.Name;
                        // Tag conditions always use Equals, whatever operator is selected.
                        _conditionModel.ConditionOperator = ConditionOperator.Equal;
                        break;
                }
            }
        }

        internal bool ValidateFields()
        {
            if (this.SelectedObject == null)
            {
                RadMessageBox.Show("You need to choose an object", System.Windows.MessageBoxButton.OK, false);
                return false;
            }

            // Only Rfid objects need an extra check. Every other type passes as long as an object
            // is selected.
            switch (this._selectedObject!.ResourceType)
            {
                case ResourceType.RfidReader:
                    if (string.IsNullOrEmpty(this._selectedToken?.Name))
                    {
                        RadMessageBox.Show("You need to choose an Rfid tag", System.Windows.MessageBoxButton.OK, false);
                        return false;
                    }
                    break;
            }
            return true;
        }

        public ObjectModel? SelectedObject
        {
            get { return _selectedObject; }
            set
            {
                if (value != _selectedObject)
                {
                    this._selectedObject = value;
                    // Keeps the picker showing the same object. This runs only when the value
                    // actually changes.
                    if (ObjectPicker != null) ObjectPicker.SelectedObject = value;
                    NotifyPropertyChanged();
                }

                // These flags are recomputed on every set, even when the object is unchanged.
                this.SelectedIsIo = this._selectedObject?.ResourceType is ResourceType.Input or ResourceType.Output;
                this.SelectedIsString = this._selectedObject?.ResourceType is ResourceType.TextInput;
                // Operator indexes above 1 have no entry in StringSymbols, so choosing a text
                // object falls back to Equals.
                if (this.SelectedIsString && this._selectedOperator > 1)
                    this.SelectedOperator = (int)ConditionOperator.Equal;
            }
        }

        public TokenModel? SelectedToken
        {
            get { return _selectedToken; }
            set
            {
                if (value != _selectedToken)
                {
                    this._selectedToken = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int IntValue
        {
            get { return _intValue; }
            set
            {
                if (value != _intValue)
                {
                    this._intValue = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string TextValue
        {
            get { return _textValue; }
            set
            {
                if (value != _textValue)
                {
                    this._textValue = value;
                    NotifyPropertyChanged();
                }
            }
        }


        public int SelectedOperator
        {
            get { return _selectedOperator; }
            set
            {
                if (value != _selectedOperator)
                {
                    this._selectedOperator = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SelectedIsIo
        {
            get { return this._selectedIsIo; }
            set
            {
                if (value != _selectedIsIo)
                {
                    this._selectedIsIo = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SelectedIsString
        {
            get { return this._selectedIsString; }
            set
            {
                if (value != _selectedIsString)
                {
                    this._selectedIsString = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
