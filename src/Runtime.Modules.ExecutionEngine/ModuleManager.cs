using System.Text.Json.Nodes;

namespace Runtime.Modules.ExecutionEngine
{
    /// <summary>
    /// Holds the registered modules; initializes and starts them dependencies first, stops them in
    /// reverse. A dependency that is not registered is passed over.
    /// </summary>
    public sealed class ModuleManager
    {
        private readonly List<ModuleBase> _modules = new();
        private readonly Dictionary<string, JsonObject?> _configs = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<ModuleBase> _started = new();

        public IReadOnlyList<ModuleBase> Modules => _modules;

        public void Register(ModuleBase module, JsonObject? config = null)
        {
            _modules.RemoveAll(m => string.Equals(m.ModuleName, module.ModuleName, StringComparison.OrdinalIgnoreCase));
            _modules.Add(module);
            _configs[module.ModuleName] = config;
        }

        public ModuleBase? GetModule(string name) =>
            _modules.FirstOrDefault(m => string.Equals(m.ModuleName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Initializes every module in dependency order and starts those whose Initialize returned
        /// true. Returns false when any module failed to initialize or start.
        /// </summary>
        public bool InitializeAndStartAll()
        {
            bool ok = true;
            foreach (var module in GetStartOrder())
            {
                if (!module.Initialize(_configs[module.ModuleName]) || !module.Start())
                {
                    ok = false;
                    continue;
                }
                _started.Add(module);
            }
            return ok;
        }

        public void StopAll()
        {
            for (int i = _started.Count - 1; i >= 0; i--)
                _started[i].Stop();
            _started.Clear();
        }

        /// <summary>Stops the started modules and forgets every registration.</summary>
        public void Clear()
        {
            StopAll();
            _modules.Clear();
            _configs.Clear();
        }

        public List<ModuleBase> GetStartOrder()
        {
            var order = new List<ModuleBase>();
            var visiting = new HashSet<ModuleBase>();
            foreach (var module in _modules)
                Visit(module, order, visiting);
            return order;
        }

        private void Visit(ModuleBase module, List<ModuleBase> order, HashSet<ModuleBase> visiting)
        {
            if (order.Contains(module) || !visiting.Add(module)) return;
            foreach (var dependency in module.Dependencies)
            {
                var dep = GetModule(dependency);
                if (dep != null) Visit(dep, order, visiting);
            }
            order.Add(module);
        }
    }
}
