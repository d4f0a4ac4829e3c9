/*
 * Keeps a log of signal readings in a SQLite file, signal_log.db, in the same PowerPulseWin
 * application data folder. Each row holds one reading with a Unix millisecond timestamp, a
 * frequency in kHz, a raw RSSI, an RSSI in dB and a device number. The constructor creates the
 * table and its two indexes before any other call. Readings go in through InsertReading and come
 * back in three forms: bucketed by time interval, as raw rows newest first, or as every row oldest
 * first for export. DeleteOlderThan and DeleteAll trim the log, and each method opens and closes
 * its own connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using PowerPulseWin.Models;

namespace PowerPulseWin.Database
{
    /// <summary>
    /// Signal strength log database. Every reading is stored with timestamp,
    /// frequency, RSSI, RSSI_dB, and device ID.
    /// </summary>
    public class SignalLogDbHelper : IDisposable
    {
        private const string DatabaseName = "signal_log.db";
        private readonly string _connectionString;

        public SignalLogDbHelper()
        {
            var appDataPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerPulseWin");
            Directory.CreateDirectory(appDataPath);
            var dbPath = System.IO.Path.Combine(appDataPath, DatabaseName);
            _connectionString = $"Data Source={dbPath}";
            // Runs before the constructor returns, so the table and indexes exist for every later
            // call.
            EnsureCreated();
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private void EnsureCreated()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS signal_log (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                ts INTEGER NOT NULL,
                freq_khz INTEGER NOT NULL,
                rssi INTEGER NOT NULL,
                rssi_db REAL DEFAULT 0,
                device_id INTEGER DEFAULT 0
            )";
            // ts, freq_khz and rssi are NOT NULL, so every insert must supply them, while rssi_db
            // and device_id fall back to 0.
            cmd.ExecuteNonQuery();

            // Index on ts serves the time-range filters and ORDER BY ts in the read queries and
            // the cutoff in DeleteOlderThan.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_ts ON signal_log (ts)";
            cmd.ExecuteNonQuery();

            // Composite index lets a query filtered by one frequency scan only that frequency's
            // rows within the time range.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_freq_ts ON signal_log (freq_khz, ts)";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Kaydet / Insert a single signal reading.
        /// </summary>
        public void InsertReading(int freqKhz, int rssi, double rssiDb, int deviceId)
        {
            // Stamps the reading with the current UTC time in milliseconds since the Unix epoch,
            // the same unit the query methods take for start and end.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            InsertReading(ts, freqKhz, rssi, rssiDb, deviceId);
        }

        /// <summary>
        /// Kaydet / Insert a single signal reading with explicit timestamp.
        /// </summary>
        public void InsertReading(long timestamp, int freqKhz, int rssi, double rssiDb, int deviceId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO signal_log (ts, freq_khz, rssi, rssi_db, device_id)
                           VALUES (@ts, @freq, @rssi, @rssiDb, @deviceId)";
            cmd.Parameters.AddWithValue("@ts", timestamp);
            cmd.Parameters.AddWithValue("@freq", freqKhz);
            cmd.Parameters.AddWithValue("@rssi", rssi);
            cmd.Parameters.AddWithValue("@rssiDb", rssiDb);
            cmd.Parameters.AddWithValue("@deviceId", deviceId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Get aggregated signal data grouped by time interval, optionally filtered by frequency.
        /// Returns average, min, max for each bucket.
        /// </summary>
        public List<LogPoint> GetAggregatedData(int freqKhz, long startMs, long endMs, long groupIntervalMs)
        {
            var list = new List<LogPoint>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();

            // A frequency of 0 or below drops the filter, so the buckets then mix all frequencies.
            string freqWhere = freqKhz > 0 ? " AND freq_khz = @freq" : "";

            // Both operands are integers, so SQLite divides with truncation and each bucket key is
            // the start of its interval: with an interval of 60000, a ts of 1000125000 gives
            // 16668, times 60000 gives bucket 1000080000. The interval must be positive, and start
            // and end are both inclusive.
            cmd.CommandText = $@"SELECT (ts / @interval) * @interval AS bucket,
                            AVG(rssi) AS avg_rssi, MIN(rssi) AS min_rssi,
                            MAX(rssi) AS max_rssi, COUNT(*) AS cnt
                            FROM signal_log
                            WHERE ts >= @start AND ts <= @end{freqWhere}
                            GROUP BY bucket ORDER BY bucket ASC";
            cmd.Parameters.AddWithValue("@interval", groupIntervalMs);
            cmd.Parameters.AddWithValue("@start", startMs);
            cmd.Parameters.AddWithValue("@end", endMs);
            if (freqKhz > 0)
                cmd.Parameters.AddWithValue("@freq", freqKhz);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Columns are read by position in the SELECT: bucket, average, minimum, maximum
                // and the count of readings in the bucket.
                list.Add(new LogPoint(
                    reader.GetInt64(0), reader.GetDouble(1),
                    reader.GetDouble(2), reader.GetDouble(3),
                    reader.GetInt32(4)));
            }
            return list;
        }

        /// <summary>
        /// Get all distinct frequencies that have been logged.
        /// </summary>
        public List<int> GetLoggedFrequencies()
        {
            var list = new List<int>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // DISTINCT with ORDER BY yields each logged frequency once, lowest first; an empty log
            // yields an empty list.
            cmd.CommandText = "SELECT DISTINCT freq_khz FROM signal_log ORDER BY freq_khz";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(reader.GetInt32(0));
            }
            return list;
        }

        /// <summary>
        /// Get total count of log records.
        /// </summary>
        public int GetTotalCount()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM signal_log";
            // COUNT(*) is 64-bit, and Convert.ToInt32 throws OverflowException when the count
            // exceeds int.MaxValue.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Get raw readings for table view, newest first, optionally limited.
        /// </summary>
        public List<RawReading> GetRawData(int freqKhz, long startMs, long endMs, int limit)
        {
            var list = new List<RawReading>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();

            string freqWhere = freqKhz > 0 ? " AND freq_khz = @freq" : "";
            // A limit of 0 or below omits LIMIT and returns every matching row.
            string limitClause = limit > 0 ? " LIMIT @limit" : "";

            // Only fixed fragments are concatenated into the SQL; every value goes in as a
            // parameter.
            cmd.CommandText = @"SELECT ts, freq_khz, rssi, rssi_db, device_id
                            FROM signal_log
                            WHERE ts >= @start AND ts <= @end" + freqWhere + @"
                            ORDER BY ts DESC" + limitClause;
            cmd.Parameters.AddWithValue("@start", startMs);
            cmd.Parameters.AddWithValue("@end", endMs);
            if (freqKhz > 0)
                cmd.Parameters.AddWithValue("@freq", freqKhz);
            if (limit > 0)
                cmd.Parameters.AddWithValue("@limit", limit);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Positional reads follow the column order of the SELECT above.
                list.Add(new RawReading(
                    reader.GetInt64(0), reader.GetInt32(1), reader.GetInt32(2),
                    reader.GetDouble(3), reader.GetInt32(4)));
            }
            return list;
        }

        /// <summary>
        /// Get all data for export (CSV).
        /// </summary>
        public List<RawReading> GetAllDataForExport()
        {
            var list = new List<RawReading>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Reads the whole table at once, oldest first, with no range or frequency filter, so
            // the list grows with the log.
            cmd.CommandText = "SELECT ts, freq_khz, rssi, rssi_db, device_id FROM signal_log ORDER BY ts ASC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new RawReading(
                    reader.GetInt64(0), reader.GetInt32(1), reader.GetInt32(2),
                    reader.GetDouble(3), reader.GetInt32(4)));
            }
            return list;
        }

        /// <summary>
        /// Delete all data older than the specified timestamp.
        /// </summary>
        public int DeleteOlderThan(long timestampMs)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The strict comparison keeps a reading whose ts equals the cutoff.
            cmd.CommandText = "DELETE FROM signal_log WHERE ts < @ts";
            cmd.Parameters.AddWithValue("@ts", timestampMs);
            // Returns the number of rows removed.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Delete ALL log data.
        /// </summary>
        public void DeleteAll()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM signal_log";
            // Removes the rows but keeps the table and indexes; with AUTOINCREMENT, new ids
            // continue past the previous highest.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Nothing to release: each method disposes its own connection and command.
        /// </summary>
        public void Dispose() { }
    }
}
