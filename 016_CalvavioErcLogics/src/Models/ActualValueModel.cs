namespace Calvavio.ErcLogics.Models
{
    using ErcBasics.Types;

    /// <summary>
    /// Encapsulates the actualizable state of a <see cref="LogicComponent"/>.
    /// </summary>
    public class ActualValueModel
    {
        #region Properties

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id { get; }

        /// <summary>
        /// Gets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public ResourceType ResourceType { get; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public object Value { get; set; }

        #endregion Properties

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ActualValueModel" /> class.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="resourceType">Type of the resource.</param>
        /// <param name="value">The value.</param>
        public ActualValueModel(string id, ResourceType resourceType, object value)
        {
            this.Id = id;
            this.ResourceType = resourceType;
            this.Value = value;
        }

        #endregion Construction
    }
}
