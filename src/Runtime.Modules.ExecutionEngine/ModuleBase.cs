/*
 * Defines the life cycle shared by runtime modules: ModuleManager calls Initialize and then Start
 * in dependency order, and Stop in reverse. Subclasses report progress through the protected
 * setters and raise methods, so Status, IsRunning and LastError stay readable from outside.
 */
using System.Text.Json.Nodes;

namespace Runtime.Modules.ExecutionEngine
{
    /// <summary>
    /// Base of every runtime module: a name, the modules it needs first, and its life cycle.
    /// </summary>
    public abstract class ModuleBase
    {
        public abstract string ModuleName { get; }

        /// <summary>
        /// Names of modules that must be initialized and started before this one; ModuleManager
        /// matches them case-insensitively and skips any name that is not registered.
        /// </summary>
        public virtual IReadOnlyList<string> Dependencies => Array.Empty<string>();

        public bool IsRunning { get; private set; }

        public string Status { get; private set; } = string.Empty;

        public string? LastError { get; private set; }

        public event EventHandler? Initialized;

        public event EventHandler<string>? Error;

        public abstract bool Initialize(JsonObject? config = null);

        public abstract bool Start();

        public abstract void Stop();

        protected void SetStatus(string status) => Status = status;

        protected void SetRunning(bool running) => IsRunning = running;

        protected void RaiseInitialized() => Initialized?.Invoke(this, EventArgs.Empty);

        protected void RaiseError(string message)
        {
            // LastError is set before the event fires, so a handler that reads it sees this
            // message.
            LastError = message;
            Error?.Invoke(this, message);
        }
    }
}
