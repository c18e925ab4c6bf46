using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.MLEngine;
using Runtime.Modules.Scheduler;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.ScanCycle
{
    /// <summary>
    /// Coordina el ciclo de escaneo de FullEHMI Runtime mediante un motor de ticks determinista.
    /// 
    /// Responsabilidades:
    /// - Ejecutar un ciclo fijo (scanIntervalMs) independiente de la UI.
    /// - Leer I/O (tags) al inicio de cada tick.
    /// - Ejecutar schedules (eventos `output`) dentro del mismo tick.
    /// - Ejecutar modelos ML (TimeSeries / ONNX) dentro del mismo tick.
    /// - Enforzar exclusión mutua para evitar reentrancia/overlaps.
    /// 
    /// Notas de arquitectura:
    /// - Máxima una ejecución de tick en paralelo; si hay overrun, el siguiente tick se omite.
    /// - Bajo efecto secundario en la UI: toda interacción con UI debe ser vía eventos.
    /// </summary>
    public sealed class ScanCycleCoordinator : ModuleBase
    {
        public override string ModuleName => "ScanCycleCoordinator";

        public override IReadOnlyList<string> Dependencies => new[] { "TagsModule", "SchedulerModule", "MLEngine" };

        private Timer? _timer;
        private int _scanIntervalMs = 100;

        // Enforzar no-overlap del ciclo.
        private int _inTick;

        // Diagnóstico básico + tick id para throttling.
        private long _tickId;
        private long _tickCount;
        private long _skippedTicks;
        private long _overrunCount;
        private double _maxTickDurationMs;
        private long _lastMetricsLogTickCount;

        public override bool Initialize(JsonObject? config = null)
        {
            ConfigureScanIntervalFromDefaultSchedule();
            SetStatus($"Initialized (scanIntervalMs={_scanIntervalMs})");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            _tickId = 0;
            _inTick = 0;
            _timer?.Dispose();
            _timer = new Timer(_ => Tick(), null, 0, _scanIntervalMs);
            SetRunning(true);
            return true;
        }

        public override void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            SetRunning(false);
        }

        private void Tick()
        {
            if (!IsRunning) return;
            if (Interlocked.CompareExchange(ref _inTick, 1, 0) != 0)
            {
                // Previo tick aún en ejecución; overrun dentro del mismo intervalo.
                Interlocked.Increment(ref _skippedTicks);
                return;
            }

            try
            {
                var tickId = ++_tickId;
                var sw = Stopwatch.StartNew();

                var localNow = DateTime.Now;
                var utcNow = DateTime.UtcNow;

                var engine = ExecutionEngine.ExecutionEngine.Instance;
                var tagsModule = engine.ModuleManager.GetModule("TagsModule") as TagsModule;
                var scheduler = engine.ModuleManager.GetModule("SchedulerModule") as SchedulerModule;
                var ml = engine.ModuleManager.GetModule("MLEngine") as MLEngineModule;

                var tm = tagsModule?.TagManager;
                if (tm != null) tm.BeginScanTick(tickId);
                try
                {
                    // 1) Lectura I/O
                    tagsModule?.TagIOHandler.ReadAllTags();

                    // 2) Schedules (publishes al TagsModule)
                    scheduler?.ScheduleManager.CheckSchedulesOnce(localNow);

                    // 3) ML
                    ml?.RunTimeSeriesModelsIfDue(utcNow);
                }
                finally
                {
                    // Nunca olvidar EndScanTick (incluso ante error/excepción).
                    tm?.EndScanTick();
                }
                sw.Stop();

                var durationMs = sw.Elapsed.TotalMilliseconds;
                _maxTickDurationMs = Math.Max(_maxTickDurationMs, durationMs);

                Interlocked.Increment(ref _tickCount);

                // Métrica de overrun: si el tick tarda más que el intervalo configurado.
                if (durationMs > _scanIntervalMs)
                {
                    Interlocked.Increment(ref _overrunCount);
                }
                else
                {
                    // Marca periódica para diagnóstico (cada 100 ticks).
                    if (Interlocked.Read(ref _tickCount) - _lastMetricsLogTickCount >= 100)
                    {
                        _lastMetricsLogTickCount = Interlocked.Read(ref _tickCount);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ScanCycleCoordinator] Tick error: {ex.GetType().Name} - {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _inTick, 0);
            }
        }

        /// <summary>
        /// Configura el scanIntervalMs a partir del schedule Default (sin depender de SchedulerModule).
        /// </summary>
        private void ConfigureScanIntervalFromDefaultSchedule()
        {
            try
            {
                var dataFolder = AppContext.BaseDirectory;
                var projectPath = ExecutionEngine.ExecutionEngine.Instance.ProjectPath;

                if (string.IsNullOrWhiteSpace(projectPath))
                    projectPath = Path.Combine(dataFolder, "data");

                var schedulesPath = Path.Combine(projectPath, "schedules.json");
                if (!File.Exists(schedulesPath))
                {
                    var alternative = Path.Combine(projectPath, "json", "schedules.json");
                    if (File.Exists(alternative))
                        schedulesPath = alternative;
                    else
                        return;
                }

                var json = File.ReadAllText(schedulesPath);
                if (string.IsNullOrWhiteSpace(json)) return;

                if (JsonNode.Parse(json) is not JsonObject root) return;
                if (root["schedules"] is not JsonArray list) return;

                foreach (var node in list)
                {
                    if (node is not JsonObject o) continue;

                    var name = o["name"]?.GetValue<string>() ?? "";
                    if (!string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Si el usuario cambia el targetType a tags/attributes/alarms, se respeta ese control manual.
                    var targetType = o["targetType"]?.GetValue<string>() ?? "";
                    if (!string.IsNullOrWhiteSpace(targetType)
                        && !string.Equals(targetType, "System", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(targetType, "None", StringComparison.OrdinalIgnoreCase))
                    {
                        // No es default.
                        return;
                    }

                    // Prioriza intervalMilliseconds, si no existe usa intervalSeconds.
                    int ms = o["intervalMilliseconds"]?.GetValue<int>() ?? 0;
                    if (ms > 0)
                    {
                        _scanIntervalMs = Math.Max(10, Math.Min(ms, 60000));
                        return;
                    }

                    int seconds = o["intervalSeconds"]?.GetValue<int>() ?? 0;
                    if (seconds > 0)
                    {
                        var derivedMs = Math.Max(10, seconds * 1000);
                        _scanIntervalMs = Math.Min(derivedMs, 60000);
                    }

                    return;
                }
            }
            catch
            {
                // Mantener defaults.
            }
        }
    }
}
