namespace ML.SDK.Models
{
    /// <summary>
    /// Context handed to IModel.Initialize by the engine that hosts the model.
    /// </summary>
    public interface IModelContext
    {
    }
}
