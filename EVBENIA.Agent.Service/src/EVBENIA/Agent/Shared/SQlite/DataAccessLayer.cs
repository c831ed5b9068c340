/*
 * Keeps each entity the agent knows in one SQLite table, with its token, revocation and master
 * flags and its domain controller settings. Each public call opens its own connection from the
 * string built in the constructor, runs one statement and closes it. An instance therefore holds
 * no open connection and can be created freely. A writable instance also runs the embedded schema
 * script; the folder for the file is created in either mode.
 */
using EVBENIA.Agent.Shared.Models;
using Microsoft.Data.Sqlite;

namespace EVBENIA.Agent.Shared.SQlite;

/// <summary>
/// The agent's local store, shared by the service and the configuration utility. Its file is the
/// EVBENIA_AGENT_DB setting, else agent.db in the machine's common application data.
/// </summary>
public class DataAccessLayer
{
    private readonly string _connectionString;

    /// <summary>
    /// Selects the native SQLite provider once per process, before any connection is opened.
    /// </summary>
    static DataAccessLayer()
    {
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
    }

    public DataAccessLayer(bool readOnly = false)
    {
        var path = Environment.GetEnvironmentVariable("EVBENIA_AGENT_DB");
        if (string.IsNullOrEmpty(path))
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVBENIA", "agent.db");
        }
        // Creating the folder does nothing when it already exists. It also runs in read-only mode,
        // though the file itself is created only in ReadWriteCreate mode.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate }.ToString();
        if (!readOnly)
        {
            // Runs on every writable construction, not only the first, so the script is executed
            // again against an existing database each time.
            using var stream = typeof(DataAccessLayer).Assembly.GetManifestResourceStream("EVBENIA.Agent.Shared.SQlite.schema.sql");
            Execute(new StreamReader(stream).ReadToEnd());
        }
    }

    /// <summary>
    /// The token of the stored entity at the given position (0 is the first stored), or null.
    /// </summary>
    public string GetEntityToken(int index)
    {
        // OFFSET selects by position in Id order: index 0 is the lowest Id and 1 the next. An
        // index past the last row returns no rows, and so null.
        return Query("SELECT AuthToken FROM tblEntity ORDER BY Id LIMIT 1 OFFSET @index", r => r.GetString(0), ("@index", index)).FirstOrDefault();
    }

    public bool IsTokenRevoked(string authToken)
    {
        // An unknown token and a stored token not flagged as revoked both give false.
        return Query("SELECT 1 FROM tblEntity WHERE AuthToken = @token AND IsTokenRevoked = 1", r => true, ("@token", authToken)).Any();
    }

    /// <summary>
    /// IsSuccess is false when no entity has that GUID.
    /// </summary>
    public EntityConfDetailsModel GetEntityDetailByGUID(string entityGUID)
    {
        // EntityGUID is the conflict target of the upsert in SaveEntity, so at most one row
        // matches. NULL text columns come back as null, and IsMaster is true only for a stored 1.
        return Query("SELECT EntityName, EntityGUID, MediationServerName, AuthToken, IsMaster, DomainControllers, Admin, Password, RootOU, SecurityType, UniversalSecurityGroup FROM tblEntity WHERE EntityGUID = @guid",
            r => new EntityConfDetailsModel
            {
                IsSuccess = true,
                EntityName = Text(r, 0),
                EntityGUID = Text(r, 1),
                MediationServerName = Text(r, 2),
                AuthToken = Text(r, 3),
                IsMaster = r.GetInt64(4) == 1,
                DCConfiguration = new DCConfigurationModel
                {
                    DomainControllers = Text(r, 5),
                    Admin = Text(r, 6),
                    Password = Text(r, 7),
                    RootOU = Text(r, 8),
                    SecurityType = Text(r, 9),
                    UniversalSecurityGroup = Text(r, 10)
                }
            }, ("@guid", entityGUID)).FirstOrDefault() ?? new EntityConfDetailsModel();
    }

    public void UpdateEntityIsMaster(string entityGUID, bool isMaster)
    {
        // A GUID with no row changes nothing and raises no error.
        Execute("UPDATE tblEntity SET IsMaster = @isMaster WHERE EntityGUID = @guid", ("@isMaster", isMaster ? 1 : 0), ("@guid", entityGUID));
    }

    public void UpdateEntityTokenRevoked(string entityGUID)
    {
        Execute("UPDATE tblEntity SET IsTokenRevoked = 1 WHERE EntityGUID = @guid", ("@guid", entityGUID));
    }

    /// <summary>
    /// Adds the entity or replaces the stored one with the same GUID; a saved token is not revoked.
    /// </summary>
    public void SaveEntity(EntityConfDetailsModel entity)
    {
        // A missing settings object stores NULL in every domain controller column.
        var dc = entity.DCConfiguration ?? new DCConfigurationModel();
        // IsMaster is not among the columns, so an update keeps the row's flag and an insert
        // leaves it to the table default. Every other column, the settings included, is
        // overwritten with the model's values.
        Execute(@"INSERT INTO tblEntity (EntityGUID, EntityName, MediationServerName, AuthToken, IsTokenRevoked, DomainControllers, Admin, Password, RootOU, SecurityType, UniversalSecurityGroup)
VALUES (@guid, @name, @mediator, @token, 0, @dcs, @admin, @password, @rootOU, @securityType, @group)
ON CONFLICT(EntityGUID) DO UPDATE SET EntityName = excluded.EntityName, MediationServerName = excluded.MediationServerName, AuthToken = excluded.AuthToken, IsTokenRevoked = 0,
DomainControllers = excluded.DomainControllers, Admin = excluded.Admin, Password = excluded.Password, RootOU = excluded.RootOU, SecurityType = excluded.SecurityType, UniversalSecurityGroup = excluded.UniversalSecurityGroup",
            ("@guid", entity.EntityGUID), ("@name", entity.EntityName), ("@mediator", entity.MediationServerName), ("@token", entity.AuthToken),
            ("@dcs", dc.DomainControllers), ("@admin", dc.Admin), ("@password", dc.Password), ("@rootOU", dc.RootOU), ("@securityType", dc.SecurityType), ("@group", dc.UniversalSecurityGroup));
    }

    private static string Text(SqliteDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetString(i);

    private SqliteCommand Command(SqliteConnection connection, string sql, (string, object)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null values are bound as DBNull.Value so they reach SQLite as NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private void Execute(string sql, params (string, object)[] parameters)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object)[] parameters)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        // Rows are read into a list before the reader and connection are disposed, so callers can
        // use the results after the connection closes.
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(read(reader));
        }
        return rows;
    }
}
