// Stand-in for SqlSugar, which the registry here does not serve: the client, its connection and
// transaction, and the table creation that src/ uses, on Microsoft.Data.Sqlite. Own code written
// from its callers.
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    public interface ISqlSugarClient : IDisposable
    {
        AdoProvider Ado { get; }
    }

    /// <summary>One SQLite connection, opened on first use and closed on Dispose.</summary>
    public class SqlSugarClient : ISqlSugarClient
    {
        public SqlSugarClient(ConnectionConfig config)
        {
            Ado = new AdoProvider(config);
            DbMaintenance = new DbMaintenanceProvider(Ado);
            CodeFirst = new CodeFirstProvider(Ado, DbMaintenance);
        }

        public AdoProvider Ado { get; }
        public DbMaintenanceProvider DbMaintenance { get; }
        public CodeFirstProvider CodeFirst { get; }

        public SugarQueryable<T> Queryable<T>() where T : class, new() => new(Ado);
        public InsertableProvider<T> Insertable<T>(T entity) where T : class, new() => new(Ado, new List<T> { entity });
        public InsertableProvider<T> Insertable<T>(List<T> entities) where T : class, new() => new(Ado, entities);
        public UpdateableProvider<T> Updateable<T>() where T : class, new() => new(Ado);
        public DeleteableProvider<T> Deleteable<T>() where T : class, new() => new(Ado);

        /// <summary>A transaction still open here is rolled back.</summary>
        public void Dispose() => Ado.Close();
    }

    public class AdoProvider
    {
        private readonly ConnectionConfig _config;
        private SqliteConnection _connection;
        private SqliteTransaction _transaction;

        internal AdoProvider(ConnectionConfig config) { _config = config; }

        /// <summary>
        /// The connection stays open from first use until Dispose in this stub, whatever
        /// IsAutoCloseConnection says; in SqlSugar, a true IsAutoCloseConnection closes the
        /// connection after each operation outside a transaction.
        /// </summary>
        private SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _connection = new SqliteConnection(_config.ConnectionString);
                    _connection.Open();
                }
                return _connection;
            }
        }

        internal SqliteCommand CreateCommand(string sql, IDictionary<string, object> parameters = null)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            return command;
        }

        public void BeginTran() => _transaction = Connection.BeginTransaction();

        public void CommitTran()
        {
            _transaction?.Commit();
            _transaction = null;
        }

        /// <summary>Does nothing when no transaction is open.</summary>
        public void RollbackTran()
        {
            _transaction?.Rollback();
            _transaction = null;
        }

        public List<T> SqlQuery<T>(string sql)
        {
            using var command = CreateCommand(sql);
            using var reader = command.ExecuteReader();
            var list = new List<T>();
            while (reader.Read())
                list.Add((T)EntityInfo.ReadValue(reader, 0, typeof(T)));
            return list;
        }

        public int ExecuteCommand(string sql)
        {
            using var command = CreateCommand(sql);
            return command.ExecuteNonQuery();
        }

        internal void Close()
        {
            RollbackTran();
            _connection?.Dispose();
            _connection = null;
        }
    }

    public class DbMaintenanceProvider
    {
        private readonly AdoProvider _ado;

        internal DbMaintenanceProvider(AdoProvider ado) { _ado = ado; }

        public bool IsAnyTable(string tableName)
        {
            using var command = _ado.CreateCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name",
                new Dictionary<string, object> { ["@name"] = tableName });
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
    }

    public class CodeFirstProvider
    {
        private readonly AdoProvider _ado;
        private readonly DbMaintenanceProvider _maintenance;

        internal CodeFirstProvider(AdoProvider ado, DbMaintenanceProvider maintenance)
        {
            _ado = ado;
            _maintenance = maintenance;
        }

        /// <summary>Creates each missing table and each missing SugarIndex.</summary>
        public void InitTables(params Type[] entityTypes)
        {
            foreach (var type in entityTypes)
            {
                var info = EntityInfo.Get(type);
                // An existing table is left as it is in this stub, even if it lacks columns of the
                // entity; SqlSugar's InitTables adds the missing columns to it.
                if (!_maintenance.IsAnyTable(info.TableName))
                    _ado.ExecuteCommand($"CREATE TABLE \"{info.TableName}\" ({string.Join(", ", info.Columns.Select(ColumnSql))})");
                foreach (var index in type.GetCustomAttributes(typeof(SugarIndex), false).Cast<SugarIndex>())
                    _ado.ExecuteCommand($"CREATE INDEX IF NOT EXISTS \"{index.IndexName}\" ON \"{info.TableName}\" " +
                                        $"(\"{info.ColumnOf(index.FieldName)}\" {(index.SortType == OrderByType.Desc ? "DESC" : "ASC")})");
            }
        }

        private static string ColumnSql(ColumnInfo column)
        {
            var attribute = column.Attribute;
            if (attribute.IsIdentity)
                return $"\"{column.Name}\" INTEGER PRIMARY KEY AUTOINCREMENT";
            var type = Nullable.GetUnderlyingType(column.Property.PropertyType) ?? column.Property.PropertyType;
            var sql = $"\"{column.Name}\" " + (attribute.ColumnDataType
                ?? (type == typeof(DateTime) ? "DATETIME" : type == typeof(int) || type == typeof(long) || type == typeof(bool) ? "INTEGER" : "TEXT"));
            if (attribute.IsPrimaryKey)
                sql += " PRIMARY KEY";
            if (!attribute.IsNullable)
                sql += " NOT NULL";
            if (attribute.DefaultValue != null)
                sql += $" DEFAULT ({attribute.DefaultValue})";
            return sql;
        }
    }
}
