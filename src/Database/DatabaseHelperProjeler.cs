/*
 * Stores projects and their per-step values in a SQLite file, projelerim.db, under the user's
 * roaming application data folder, in two tables: projeler holds one row per project with step and
 * row counts and the active step and row, and datalar holds one value per project, step and row.
 * The constructor builds the connection string and creates the tables, so every later call can
 * rely on them existing. Each public method opens its own connection, runs one command with bound
 * parameters and closes it again, so no connection or transaction is shared between calls. Data
 * rows are tied to a project only through datalar.ProjeId, and DeleteProje removes both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using PowerPulseWin.Models;

namespace PowerPulseWin.Database
{
    /// <summary>
    /// SQLite database helper for Projeler.
    /// </summary>
    public class DatabaseHelperProjeler : IDisposable
    {
        /// <summary>
        /// File name only; the constructor joins it onto the PowerPulseWin folder in application
        /// data.
        /// </summary>
        private const string DatabaseName = "projelerim.db";
        /// <summary>
        /// Set once in the constructor; every method opens a fresh connection from it.
        /// </summary>
        private readonly string _connectionString;

        public DatabaseHelperProjeler()
        {
            var appDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PowerPulseWin");
            // Creates the folder when it is absent and does nothing when it exists, so SQLite can
            // create the database file inside it on first open.
            Directory.CreateDirectory(appDataPath);
            var dbPath = System.IO.Path.Combine(appDataPath, DatabaseName);
            _connectionString = $"Data Source={dbPath}";
            // Runs before the constructor returns, so the tables and the default project exist
            // before any other method is called.
            EnsureCreated();
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and disposes it through
        /// its using declaration.
        /// </summary>
        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private void EnsureCreated()
        {
            using var connection = Open();
            using var command = connection.CreateCommand();

            // Projeler tablosu
            command.CommandText = @"
            CREATE TABLE IF NOT EXISTS projeler (
                Proje_id INTEGER PRIMARY KEY AUTOINCREMENT,
                Proje_adi TEXT,
                Adim_Sayisi INTEGER,
                Sira_Sayisi INTEGER,
                Aktif_Adim INTEGER DEFAULT 0,
                Aktif_Sira INTEGER DEFAULT 0
            )";
            // IF NOT EXISTS keeps an existing table and its rows, so column changes in this
            // statement are not applied to a table that already exists.
            command.ExecuteNonQuery();

            // Datalar tablosu
            command.CommandText = @"
            CREATE TABLE IF NOT EXISTS datalar (
                DataId INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjeId INTEGER,
                Adim INTEGER,
                Sira INTEGER,
                Deger INTEGER
            )";
            command.ExecuteNonQuery();

            // Hic proje yoksa varsayılan proje ekle
            command.CommandText = "SELECT COUNT(*) FROM projeler";
            // COUNT(*) comes back as a boxed 64-bit integer, hence the conversion before
            // comparing.
            var projeSayisi = Convert.ToInt64(command.ExecuteScalar());
            if (projeSayisi == 0)
            {
                // Seeds one project of 10 steps by 10 rows only when the table is empty; its
                // active step and row take the column defaults of 0. On a newly created table it
                // receives Proje_id 1, the id DeleteProje will not remove.
                command.CommandText = "INSERT INTO projeler (Proje_adi, Adim_Sayisi, Sira_Sayisi) VALUES ('Sample Project', 10, 10)";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a project with caller-supplied active step and row and returns nothing;
        /// AddProjeAndGetId is the variant that reports the new id.
        /// </summary>
        public void AddProje(string adi, int adim, int sira, int aktifAdim, int aktifSira)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO projeler (Proje_adi, Adim_Sayisi, Sira_Sayisi, Aktif_Adim, Aktif_Sira)
                           VALUES (@adi, @adim, @sira, @aktifAdim, @aktifSira)";
            command.Parameters.AddWithValue("@adi", adi);
            command.Parameters.AddWithValue("@adim", adim);
            command.Parameters.AddWithValue("@sira", sira);
            command.Parameters.AddWithValue("@aktifAdim", aktifAdim);
            command.Parameters.AddWithValue("@aktifSira", aktifSira);
            command.ExecuteNonQuery();
        }

        public string AddProjeAndGetId(string adi, int adim, int sira)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Both statements run on the same connection, so last_insert_rowid() reports the id of
            // the row this INSERT just created, and the new project starts at active step and row
            // 0.
            command.CommandText = @"INSERT INTO projeler (Proje_adi, Adim_Sayisi, Sira_Sayisi, Aktif_Adim, Aktif_Sira)
                           VALUES (@adi, @adim, @sira, 0, 0); SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("@adi", adi);
            command.Parameters.AddWithValue("@adim", adim);
            command.Parameters.AddWithValue("@sira", sira);
            // The id is returned as text to match Proje.Id; "1" is used only when the scalar comes
            // back null.
            return command.ExecuteScalar()?.ToString() ?? "1";
        }

        /// <summary>
        /// Proje adi, adim, sira ve aktif adim/sira bilgilerini guncelle.
        /// </summary>
        public void UpdateProjeInfo(Proje proje)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE projeler SET Proje_adi = @adi, Adim_Sayisi = @adim, Sira_Sayisi = @sira,
                           Aktif_Adim = @aktifAdim, Aktif_Sira = @aktifSira WHERE Proje_id = @id";
            command.Parameters.AddWithValue("@adi", proje.Adi);
            command.Parameters.AddWithValue("@adim", proje.Adim);
            command.Parameters.AddWithValue("@sira", proje.Sira);
            command.Parameters.AddWithValue("@aktifAdim", proje.AktifAdim);
            command.Parameters.AddWithValue("@aktifSira", proje.AktifSira);
            // Rows are matched by Proje.Id; an id with no row updates nothing and raises no error.
            command.Parameters.AddWithValue("@id", proje.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Always inserts a new row, even when one for the same project, step and row exists;
        /// UpdateData is the method that changes an existing value.
        /// </summary>
        public void AddData(string projeId, int adim, int sira, int deger)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO datalar (ProjeId, Adim, Sira, Deger)
                           VALUES (@projeId, @adim, @sira, @deger)";
            command.Parameters.AddWithValue("@projeId", projeId);
            command.Parameters.AddWithValue("@adim", adim);
            command.Parameters.AddWithValue("@sira", sira);
            command.Parameters.AddWithValue("@deger", deger);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns true when at least one datalar row belongs to the project, that is, when any
        /// value has been recorded for it.
        /// </summary>
        public bool GrafikVarmi(Proje proje)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM datalar WHERE ProjeId = @id";
            command.Parameters.AddWithValue("@id", proje.Id);
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }

        public Proje? GetProje(string id)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM projeler WHERE Proje_id = @id";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            // Proje_id is the primary key, so at most one row can match; when none does, the
            // method returns null.
            if (reader.Read())
            {
                // Columns are read by name, and Convert.ToInt32 narrows the 64-bit integers SQLite
                // returns.
                return new Proje(
                    reader["Proje_id"].ToString()!,
                    reader["Proje_adi"]?.ToString() ?? "",
                    Convert.ToInt32(reader["Adim_Sayisi"]),
                    Convert.ToInt32(reader["Sira_Sayisi"]),
                    Convert.ToInt32(reader["Aktif_Adim"]),
                    Convert.ToInt32(reader["Aktif_Sira"]));
            }
            return null;
        }

        /// <summary>
        /// Returns true only when more than one project exists: two rows give true, while the
        /// single seeded project alone gives false.
        /// </summary>
        public bool TekProje()
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM projeler";
            return Convert.ToInt64(command.ExecuteScalar()) > 1;
        }

        public void UpdateData(string projeId, int adim, int sira, int deger)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Changes every row matching project, step and row; when none matches, nothing is
            // written, so the value must first be stored with AddData.
            command.CommandText = "UPDATE datalar SET Deger = @deger WHERE Adim = @adim AND Sira = @sira AND ProjeId = @projeId";
            command.Parameters.AddWithValue("@deger", deger);
            command.Parameters.AddWithValue("@adim", adim);
            command.Parameters.AddWithValue("@sira", sira);
            command.Parameters.AddWithValue("@projeId", projeId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Proje aktif adim/sira bilgilerini guncelle.
        /// </summary>
        public void UpdateProje(Proje proje)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Writes only the active step and row; the name and sizes stay as stored, unlike
            // UpdateProjeInfo.
            command.CommandText = "UPDATE projeler SET Aktif_Adim = @aktifAdim, Aktif_Sira = @aktifSira WHERE Proje_id = @id";
            command.Parameters.AddWithValue("@aktifAdim", proje.AktifAdim);
            command.Parameters.AddWithValue("@aktifSira", proje.AktifSira);
            command.Parameters.AddWithValue("@id", proje.Id);
            command.ExecuteNonQuery();
        }

        public void DeleteProje(string id)
        {
            // Proje ID=1 silinemez
            if (int.TryParse(id, out int pid) && pid == 1) return;

            // An id that does not parse as an integer skips the guard above and still reaches this
            // DELETE.
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM projeler WHERE Proje_id = @id";
            command.Parameters.AddWithValue("@id", id);
            command.ExecuteNonQuery();
            // Removes the project's datalar rows afterwards on a separate connection; the two
            // deletes are not wrapped in one transaction.
            DeleteData(id);
        }

        public void DeleteData(string projeId)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM datalar WHERE ProjeId = @projeId";
            command.Parameters.AddWithValue("@projeId", projeId);
            command.ExecuteNonQuery();
        }

        public List<Proje> GetProjeList()
        {
            var list = new List<Proje>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            // No ORDER BY is given, so rows arrive in whatever order SQLite returns them.
            command.CommandText = "SELECT * FROM projeler";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Proje(
                    reader["Proje_id"].ToString()!,
                    reader["Proje_adi"]?.ToString() ?? "",
                    Convert.ToInt32(reader["Adim_Sayisi"]),
                    Convert.ToInt32(reader["Sira_Sayisi"]),
                    Convert.ToInt32(reader["Aktif_Adim"]),
                    Convert.ToInt32(reader["Aktif_Sira"])));
            }
            // Reverses the read order before returning; when rows are read by ascending id, the
            // most recently added project comes first.
            list.Reverse();
            return list;
        }

        public List<Data> GetDataList(string projeId)
        {
            var list = new List<Data>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Rows come back unordered; callers that need step or row order must sort the list.
            command.CommandText = "SELECT * FROM datalar WHERE ProjeId = @projeId";
            command.Parameters.AddWithValue("@projeId", projeId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Data(
                    Convert.ToInt32(reader["DataId"]),
                    reader["ProjeId"]?.ToString() ?? "",
                    Convert.ToInt32(reader["Adim"]),
                    Convert.ToInt32(reader["Sira"]),
                    Convert.ToInt32(reader["Deger"])));
            }
            return list;
        }

        /// <summary>
        /// Nothing to release: every method disposes its own connection and command before
        /// returning.
        /// </summary>
        public void Dispose() { }
    }
}
