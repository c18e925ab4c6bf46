/*
 * Pairs a model input name with the data source name that supplies it.
 */
namespace ML.SDK.Models
{
    /// <summary>
    /// Both properties are required, so every initializer must set them.
    /// </summary>
    public class InputMapping
    {
        /// <summary>
        /// Gets or sets the name of the model input.
        /// </summary>
        public required string InputName { get; set; }

        /// <summary>
        /// Gets or sets the data source name associated with the input.
        /// This name is used to fetch specific data from the DataAccessLayer.
        /// </summary>
        public required string DataSourceName { get; set; }
    }
}
