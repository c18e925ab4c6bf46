using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Runtime.Modules.Historian
{
    /// <summary>
    /// The local historian: tag values stored in a SQLite file at the config's storagePath, one
    /// row per change, read back by time range. Values are recorded only between Start and Stop;
    /// queries work at any time after Initialize.
    /// </summary>
    public sealed class HistorianManager
    {
        private JsonObject _config = new();
        private string _connectionString = string.Empty;
        private readonly HashSet<string> _disabledTags = new(StringComparer.OrdinalIgnoreCase);
        private volatile bool _running;

        /// <summary>Opens (or creates) the database and its table.</summary>
        public void Initialize(JsonObject config)
        {
            _config = config;
            var path = config["storagePath"]?.GetValue<string>() ?? "historian.db";
            // Unpooled, so the file is not held open once a call is done.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
            using var cmd = Command("CREATE TABLE IF NOT EXISTS tag_values (id INTEGER PRIMARY KEY AUTOINCREMENT, tag_name TEXT NOT NULL, timestamp_ms INTEGER NOT NULL, value, quality INTEGER NOT NULL);"
                + "CREATE INDEX IF NOT EXISTS ix_tag_values_tag_time ON tag_values (tag_name, timestamp_ms);");
            cmd.ExecuteNonQuery();
        }

        /// <summary>Reads the config's tag entries; a tag entered with "enabled": false is not recorded.</summary>
        public void LoadTagConfigurations()
        {
            _disabledTags.Clear();
            foreach (var node in _config["tags"] as JsonArray ?? new JsonArray())
            {
                if (node?["tagName"]?.GetValue<string>() is { } name && !(node["enabled"]?.GetValue<bool>() ?? true))
                    _disabledTags.Add(name);
            }
        }

        public void Start() => _running = true;

        public void Stop() => _running = false;

        public void RecordTagValue(string tagName, object? value, int quality)
        {
            if (!_running || _disabledTags.Contains(tagName)) return;
            using var cmd = Command("INSERT INTO tag_values (tag_name, timestamp_ms, value, quality) VALUES ($tag, $ts, $value, $quality)");
            cmd.Parameters.AddWithValue("$tag", tagName);
            cmd.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$value", value is null ? DBNull.Value : value is IConvertible ? value : value.ToString());
            cmd.Parameters.AddWithValue("$quality", quality);
            cmd.ExecuteNonQuery();
        }

        /// <summary>The tag's values from startMs to endMs (Unix milliseconds, inclusive), oldest first; maxRows 0 means all.</summary>
        public IReadOnlyList<(DateTime Timestamp, object? Value, int Quality)> QueryTagValues(string tagName, long startMs, long endMs, int maxRows = 0)
        {
            var rows = new List<(DateTime, object?, int)>();
            using var cmd = Command("SELECT timestamp_ms, value, quality FROM tag_values WHERE tag_name = $tag AND timestamp_ms BETWEEN $start AND $end ORDER BY timestamp_ms, id LIMIT $limit");
            cmd.Parameters.AddWithValue("$tag", tagName);
            cmd.Parameters.AddWithValue("$start", startMs);
            cmd.Parameters.AddWithValue("$end", endMs);
            cmd.Parameters.AddWithValue("$limit", maxRows > 0 ? maxRows : -1);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)).UtcDateTime,
                    reader.IsDBNull(1) ? null : reader.GetValue(1), reader.GetInt32(2)));
            }
            return rows;
        }

        /// <summary>A command on its own open connection, which is closed when the command is disposed.</summary>
        private SqliteCommand Command(string sql)
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Disposed += (_, _) => connection.Dispose();
            return cmd;
        }
    }
}
