/*
 * Holds one condition on a room object (an object id, an operator and a value) and turns it into
 * readable expression text for bindings. Each of the three setters rebuilds Expression even when
 * its own value is unchanged. The rebuild looks the id up in
 * RoomDirector.Instance.ObjectCollection and formats the text by that object's ResourceType. When
 * no object matches, or the type has no format here, Expression keeps its earlier text.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
    public class ConditionModel : INotifyPropertyChanged
    {
        private string _objectId;
        /// <summary>
        /// Starts as "0", which the integer branches of UpdateExpression parse as 0.
        /// </summary>
        private string _value = "0";
        private ConditionOperator _conditionOperator;
        private string _expression;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string ObjectId
        {
            get { return _objectId; }
            set
            {
                if (value != _objectId)
                {
                    _objectId = value;
                    NotifyPropertyChanged();
                }
                // Runs on every set, so setting the same id again after the object has entered the
                // collection still produces an expression.
                UpdateExpression();
            }
        }

        public string Value
        {
            get { return _value; }
            // Example: the input "a'b" loses its outer double quotes to become a'b, and the single
            // quote then becomes an underscore, giving a_b. A double quote inside, as in x"y,
            // gives x_y, and null stays null. Value therefore never holds a quote, so the quoted
            // text in TextInput and RfidReader expressions cannot be closed early.
            set
            {
                // Izbacivanje narovljenih navodnika
                value = value?.Trim('"').Replace('"', '_').Replace('\'', '_');

                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged();
                }
                UpdateExpression();
            }
        }


        public ConditionOperator ConditionOperator
        {
            get { return _conditionOperator; }
            set
            {
                if (value != _conditionOperator)
                {
                    _conditionOperator = value;
                    NotifyPropertyChanged();
                }
                UpdateExpression();
            }
        }

        private void UpdateExpression()
        {
            // Pronadji model koristeći ObjectId
            ObjectModel objectModel = RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == ObjectId);

            if (objectModel == null)
                return; // Nema izabranog objekta → ne menjaj izraz

            // Na osnovu ResourceType generiši ispravan izraz
            switch (objectModel.ResourceType)
            {
                case ResourceType.TextInput:
                    Expression = $"{ObjectId} {ConditionOperatorHelper.GetSymbol(_conditionOperator)} \"{Value}\"";
                    break;
                case ResourceType.RfidReader:
                    // The chosen operator is ignored here, so a reader condition is always written
                    // with the Equal symbol.
                    Expression = $"{ObjectId} {ConditionOperatorHelper.GetSymbol(ConditionOperator.Equal)} \"{Value}\"";
                    break;
                case ResourceType.Input:
                case ResourceType.Output:
                    // The Trim drops surrounding whitespace, so " 5 " parses as 5. A non-number or
                    // null gives the placeholder "<id> ?".
                    if (Value != null && int.TryParse(Value.Trim(), out int valueInt))
                    {
                        // A comparison with zero is written as a state: Equal with 0 gives "<id>
                        // is Inactive" and NotEqual with 0 gives "<id> is Active". Any other pair,
                        // such as Equal with 1, uses the operator symbol and the parsed integer.
                        if (ConditionOperator == ConditionOperator.Equal && valueInt == 0)
                            Expression = $"{ObjectId} is Inactive";
                        else if (ConditionOperator == ConditionOperator.NotEqual && valueInt == 0)
                            Expression = $"{ObjectId} is Active";
                        else
                            Expression = $"{ObjectId} {ConditionOperatorHelper.GetSymbol(_conditionOperator)} {valueInt}";
                    }
                    else
                        Expression = $"{ObjectId} ?";
                    break;

                case ResourceType.Sensor:
                    // Works like the input branch but has no active/inactive wording, so Equal
                    // with 0 stays a symbolic comparison.
                    if (Value != null && int.TryParse(Value.Trim(), out int controlValue))
                        Expression = $"{ObjectId} {ConditionOperatorHelper.GetSymbol(_conditionOperator)} {controlValue}";
                    else
                        Expression = $"{ObjectId} ?";
                    break;

                default:
                    // Nema promene
                    break;
            }
        }

        public string Expression
        {
            get { return _expression; }
            // Raises PropertyChanged only when the new text differs, so repeated rebuilds from the
            // setters do not notify listeners again.
            private set
            {
                if (value != _expression)
                {
                    _expression = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
