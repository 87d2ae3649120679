using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;


namespace Calvavio.ErcBasics.Dtos
{
    public class DtoTypedAttribute
    {
        /// <summary>
        /// Name of the attribute.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Value as string.
        /// </summary>
        public string Value { get; set; } = null!;

        /// <summary>
        /// Data type of the value.
        /// </summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// The DataType comes from the runtime type of value, e.g. an int gives Integer and a
        /// TimeSpan gives milliseconds text.
        /// </summary>
        public static DtoTypedAttribute FromValue(string name, object value)
        {
            var textValue = value.ToStringAndType(out var dataType);
            return new DtoTypedAttribute
            {
                Name = name,
                DataType = dataType,
                Value = textValue,
            };
        }
    }
}
