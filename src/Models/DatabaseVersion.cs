using SqlSugar;

namespace SyneZo.NetDB.Models
{
    [SugarTable("database_version")]
    public class DatabaseVersion
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        [SugarColumn(ColumnName = "version_previous", IsNullable = false)]
        public string VersionPrevious { get; set; }

        [SugarColumn(ColumnName = "version_last", IsNullable = false)]
        public string VersionLast { get; set; }

        /// <summary>
        /// A SQLite expression, so a row inserted without this column gets the database's local
        /// clock time. An entity left unset carries the local time at which it was created.
        /// </summary>
        [SugarColumn(ColumnName = "update_time", DefaultValue = "datetime('now', 'localtime')")]
        public DateTime UpdateTime { get; set; } = DateTime.Now;
    }
}
