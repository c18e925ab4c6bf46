/*
 * Pairs a model output name with the data source name used to store its data; IModel exposes a
 * read-only list of these.
 */
namespace ML.SDK.Models
{
    /// <summary>
    /// Both properties must be set when the object is created.
    /// </summary>
    public class OutputMapping
    {
        /// <summary>
        /// Gets or sets the unique name of the output, used to differentiate between multiple outputs
        /// within the model and to identify the purpose of the output's data.
        /// </summary>
        public required string OutputName { get; set; }

        /// <summary>
        /// Gets or sets the name of the data source used to store this output.
        /// This name is correlated with a data access method to store the output data accordingly.
        /// </summary>
        public required string DataSourceName { get; set; }
    }
}
