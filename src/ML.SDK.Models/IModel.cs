using System.Collections.Generic;
using System.Threading.Tasks;

namespace ML.SDK.Models
{
    /// <summary>
    /// Defines the behavior required for a machine learning model. Includes methods to initialize the model,
    /// train it, and perform predictions.
    /// </summary>
    public interface IModel
    {
        /// <summary>
        /// Gets the name of the model. This name should identify the model clearly,
        /// especially if multiple models are used in the application.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the collection of output mappings that define how the model's output data
        /// should be handled and stored.
        /// </summary>
        IReadOnlyList<OutputMapping> OutputMappings { get; }

        /// <summary>
        /// Initializes the model with the necessary context and data needed for training and predictions.
        /// </summary>
        /// <param name="context">The context object that provides environment details and resources needed by the model.</param>
        /// <param name="inputData">The input data for the model.</param>
        Task Initialize(IModelContext context, IReadOnlyDictionary<string, object> inputData);

        /// <summary>
        /// Executes the training process of the model.
        /// </summary>
        Task Train();

        /// <summary>
        /// Performs prediction using the model and the provided input data.
        /// </summary>
        /// <param name="inputData">The data on which the model will perform tasks.</param>
        /// <param name="outputName">Optional name of the output to predict.</param>
        /// <returns>A task that represents the prediction result, containing the output of the model's computation.</returns>
        Task<object> PredictAsync(IReadOnlyDictionary<string, object> inputData, string outputName = null);

        /// <summary>
        /// Disposes the resources used by the model, such as memory allocated for model computations.
        /// </summary>
        void Dispose();
    }
}
