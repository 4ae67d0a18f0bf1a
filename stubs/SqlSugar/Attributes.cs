// Stand-in for SqlSugar, which the registry here does not serve: the configuration, the mapping
// attributes and the entity metadata that src/ uses. Own code written from its callers.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    public enum DbType { Sqlite }

    public enum InitKeyType { Attribute }

    public enum OrderByType { Asc, Desc }

    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }
        public DbType DbType { get; set; }
        /// <summary>
        /// Ignored in this stub, which keeps one connection open until Dispose; SqlSugar closes the
        /// connection after each operation when this is true.
        /// </summary>
        public bool IsAutoCloseConnection { get; set; }
        public InitKeyType InitKeyType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName) { TableName = tableName; }
        public string TableName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public string ColumnName { get; set; }
        public bool IsNullable { get; set; }
        public string DefaultValue { get; set; }
        public string ColumnDataType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SugarIndex : Attribute
    {
        public SugarIndex(string indexName, string fieldName, OrderByType sortType)
        {
            IndexName = indexName;
            FieldName = fieldName;
            SortType = sortType;
        }
        public string IndexName { get; }
        public string FieldName { get; }
        public OrderByType SortType { get; }
    }

    /// <summary>One mapped property: its column name and its SugarColumn settings.</summary>
    internal class ColumnInfo
    {
        public ColumnInfo(PropertyInfo property)
        {
            Property = property;
            Attribute = property.GetCustomAttribute<SugarColumn>() ?? new SugarColumn();
            Name = Attribute.ColumnName ?? property.Name;
        }
        public PropertyInfo Property { get; }
        public SugarColumn Attribute { get; }
        public string Name { get; }
    }

    /// <summary>Table name and columns of an entity type, read once from its attributes.</summary>
    internal class EntityInfo
    {
        private static readonly ConcurrentDictionary<Type, EntityInfo> Cache = new();

        private EntityInfo(Type type)
        {
            TableName = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;
            Columns = type.GetProperties().Select(p => new ColumnInfo(p)).ToList();
        }

        public string TableName { get; }
        public List<ColumnInfo> Columns { get; }

        public static EntityInfo Get(Type type) => Cache.GetOrAdd(type, t => new EntityInfo(t));

        public string ColumnOf(string propertyName) => Columns.First(c => c.Property.Name == propertyName).Name;

        public T Read<T>(SqliteDataReader reader) where T : new()
        {
            var entity = new T();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var column = Columns.FirstOrDefault(c => string.Equals(c.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                if (column != null && !reader.IsDBNull(i))
                    column.Property.SetValue(entity, ReadValue(reader, i, column.Property.PropertyType));
            }
            return entity;
        }

        public static object ReadValue(SqliteDataReader reader, int ordinal, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(DateTime)
                ? reader.GetDateTime(ordinal)
                : Convert.ChangeType(reader.GetValue(ordinal), type, CultureInfo.InvariantCulture);
        }
    }
}
