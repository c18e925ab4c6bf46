namespace Runtime.Modules.ExecutionEngine
{
    /// <summary>
    /// The one engine of a run: its module manager and the project folder it loaded.
    /// </summary>
    public sealed class ExecutionEngine
    {
        public static ExecutionEngine Instance { get; } = new();

        public ModuleManager ModuleManager { get; } = new();

        public string? ProjectPath { get; set; }
    }
}
