// Stand-in for SqlSugar, which the registry here does not serve: queries, inserts, updates and
// deletes built from the callers' lambdas, with every value passed as a parameter. Own code written
// from its callers.
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    /// <summary>Turns a lambda into SQL: members of its parameters become columns, anything that uses
    /// no parameter is evaluated and passed as a parameter.</summary>
    internal class SqlTranslator : ExpressionVisitor
    {
        private static readonly Dictionary<ExpressionType, string> Operators = new()
        {
            [ExpressionType.Equal] = "=",
            [ExpressionType.NotEqual] = "<>",
            [ExpressionType.LessThan] = "<",
            [ExpressionType.LessThanOrEqual] = "<=",
            [ExpressionType.GreaterThan] = ">",
            [ExpressionType.GreaterThanOrEqual] = ">=",
            [ExpressionType.AndAlso] = "AND",
            [ExpressionType.OrElse] = "OR",
        };

        private readonly LambdaExpression _lambda;
        private readonly string[] _aliases;
        private readonly Dictionary<string, object> _parameters;
        private bool _usesParameter;

        private SqlTranslator(LambdaExpression lambda, string[] aliases, Dictionary<string, object> parameters)
        {
            _lambda = lambda;
            _aliases = aliases;
            _parameters = parameters;
        }

        /// <param name="aliases">The table alias of each lambda parameter by position; null for bare column names.</param>
        public static string Translate(LambdaExpression lambda, string[] aliases, Dictionary<string, object> parameters)
            => new SqlTranslator(lambda, aliases, parameters).ToSql(lambda.Body);

        private string ToSql(Expression node)
        {
            if (!UsesParameter(node))
                return AddParameter(Evaluate(node));
            switch (node)
            {
                case UnaryExpression { NodeType: ExpressionType.Convert } unary:
                    return ToSql(unary.Operand);
                case BinaryExpression { NodeType: ExpressionType.AndAlso or ExpressionType.OrElse } binary:
                    return $"({ToSql(binary.Left)} {Operators[binary.NodeType]} {ToSql(binary.Right)})";
                case BinaryExpression binary when Operators.TryGetValue(binary.NodeType, out var op):
                    return $"{ToSql(binary.Left)} {op} {ToSql(binary.Right)}";
                case MemberExpression { Expression: ParameterExpression parameter } member:
                    var column = $"\"{EntityInfo.Get(parameter.Type).ColumnOf(member.Member.Name)}\"";
                    var alias = _aliases[_lambda.Parameters.IndexOf(parameter)];
                    return alias == null ? column : $"{alias}.{column}";
                // String Contains becomes instr(...) > 0 in this stub, which matches
                // case-sensitively; SqlSugar turns it into a LIKE '%value%' condition, which
                // SQLite matches case-insensitively for ASCII letters.
                case MethodCallExpression { Method.Name: "Contains", Object: { } text } call when text.Type == typeof(string):
                    return $"instr({ToSql(text)}, {ToSql(call.Arguments[0])}) > 0";
                case MethodCallExpression { Method.Name: "Contains", Object: { } list } call:
                    // The whole list is one JSON parameter, so its length is not bound by SQLite's parameter limit.
                    return $"{ToSql(call.Arguments[0])} IN (SELECT value FROM json_each({AddParameter(JsonSerializer.Serialize(Evaluate(list)))}))";
                default:
                    throw new NotSupportedException($"Expression not supported: {node}");
            }
        }

        private bool UsesParameter(Expression node)
        {
            _usesParameter = false;
            Visit(node);
            return _usesParameter;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            _usesParameter = true;
            return node;
        }

        private static object Evaluate(Expression node)
            => Expression.Lambda<Func<object>>(Expression.Convert(node, typeof(object))).Compile()();

        private string AddParameter(object value)
        {
            var name = "@p" + _parameters.Count;
            _parameters[name] = value;
            return name;
        }
    }

    /// <summary>The WHERE conditions of one statement and the parameters of its values.</summary>
    public abstract class SqlBuilder<T>
    {
        internal readonly AdoProvider Ado;
        internal readonly EntityInfo Entity = EntityInfo.Get(typeof(T));
        internal string[] Aliases = { null };
        internal readonly List<string> Wheres = new();
        internal readonly Dictionary<string, object> Parameters = new();

        internal SqlBuilder(AdoProvider ado) { Ado = ado; }

        internal string Translate(LambdaExpression lambda) => SqlTranslator.Translate(lambda, Aliases, Parameters);

        internal string WhereSql => Wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", Wheres);

        internal async Task<int> ExecuteAsync(string sql)
        {
            using var command = Ado.CreateCommand(sql, Parameters);
            return await command.ExecuteNonQueryAsync();
        }
    }

    public class SugarQueryable<T> : SqlBuilder<T> where T : class, new()
    {
        private readonly List<string> _orders = new();
        private string _from;

        internal SugarQueryable(AdoProvider ado) : base(ado) { _from = $"\"{Entity.TableName}\""; }

        public SugarQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            Wheres.Add(Translate(predicate));
            return this;
        }

        public SugarQueryable<T> OrderBy(Expression<Func<T, object>> key, OrderByType type = OrderByType.Asc)
        {
            _orders.Add(Translate(key) + (type == OrderByType.Desc ? " DESC" : " ASC"));
            return this;
        }

        public SugarQueryable<T> OrderByDescending(Expression<Func<T, object>> key) => OrderBy(key, OrderByType.Desc);

        public SugarQueryable<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> on) => Join("LEFT JOIN", on);

        public SugarQueryable<T, T2> InnerJoin<T2>(Expression<Func<T, T2, bool>> on) => Join("INNER JOIN", on);

        private SugarQueryable<T, T2> Join<T2>(string join, Expression<Func<T, T2, bool>> on)
        {
            Aliases = new[] { "t0", "t1" };
            _from = $"\"{Entity.TableName}\" t0 {join} \"{EntityInfo.Get(typeof(T2)).TableName}\" t1 ON {Translate(on)}";
            return new SugarQueryable<T, T2>(this);
        }

        /// <summary>The first row, or null when nothing matches.</summary>
        public async Task<T> FirstAsync() => (await ReadAsync(1, 0)).FirstOrDefault();

        public Task<T> FirstAsync(Expression<Func<T, bool>> predicate) => Where(predicate).FirstAsync();

        public Task<List<T>> ToListAsync() => ReadAsync(-1, 0);

        /// <summary>Page pageIndex, counted from 1, of pageSize rows.</summary>
        public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize) => ReadAsync(pageSize, (pageIndex - 1) * pageSize);

        public async Task<int> CountAsync()
        {
            using var command = Ado.CreateCommand($"SELECT COUNT(*) FROM {_from}{WhereSql}", Parameters);
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        private async Task<List<T>> ReadAsync(int limit, int offset)
        {
            var parameters = new Dictionary<string, object>(Parameters) { ["@limit"] = limit, ["@offset"] = offset };
            var orderBy = _orders.Count == 0 ? "" : " ORDER BY " + string.Join(", ", _orders);
            using var command = Ado.CreateCommand(
                $"SELECT * FROM {_from}{WhereSql}{orderBy} LIMIT @limit OFFSET @offset", parameters);
            using var reader = await command.ExecuteReaderAsync();
            var list = new List<T>();
            while (await reader.ReadAsync())
                list.Add(Entity.Read<T>(reader));
            return list;
        }
    }

    /// <summary>A join of T with T2: lambdas of one parameter see T, of two see both.</summary>
    public class SugarQueryable<T, T2> where T : class, new()
    {
        private readonly SugarQueryable<T> _query;

        internal SugarQueryable(SugarQueryable<T> query) { _query = query; }

        public SugarQueryable<T, T2> Where(Expression<Func<T, bool>> predicate)
        {
            _query.Where(predicate);
            return this;
        }

        public SugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> predicate)
        {
            _query.Wheres.Add(_query.Translate(predicate));
            return this;
        }

        /// <summary>
        /// The selector is ignored in this stub and only the join is kept, so the result can only
        /// be counted; in SqlSugar, Select projects the chosen columns into TResult rows.
        /// </summary>
        public SugarSelectQueryable<T> Select<TResult>(Expression<Func<T, T2, TResult>> selector) => new(_query);
    }

    public class SugarSelectQueryable<T> where T : class, new()
    {
        private readonly SugarQueryable<T> _query;

        internal SugarSelectQueryable(SugarQueryable<T> query) { _query = query; }

        /// <summary>Counts the joined rows, whatever the selected column holds.</summary>
        public Task<int> CountAsync() => _query.CountAsync();
    }

    public class InsertableProvider<T> where T : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly List<T> _entities;

        internal InsertableProvider(AdoProvider ado, List<T> entities)
        {
            _ado = ado;
            _entities = entities;
        }

        public async Task<int> ExecuteCommandAsync()
        {
            var rows = 0;
            foreach (var entity in _entities)
            {
                using var command = InsertCommand(entity, "");
                rows += await command.ExecuteNonQueryAsync();
            }
            return rows;
        }

        public async Task<int> ExecuteReturnIdentityAsync()
        {
            using var command = InsertCommand(_entities[0], "; SELECT last_insert_rowid()");
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        /// <summary>Every column but the identity, so the database numbers the row.</summary>
        private SqliteCommand InsertCommand(T entity, string tail)
        {
            var info = EntityInfo.Get(typeof(T));
            var columns = info.Columns.Where(c => !c.Attribute.IsIdentity).ToList();
            var parameters = columns.Select((c, i) => KeyValuePair.Create("@p" + i, c.Property.GetValue(entity))).ToDictionary();
            return _ado.CreateCommand($"INSERT INTO \"{info.TableName}\" ({string.Join(", ", columns.Select(c => $"\"{c.Name}\""))}) " +
                                      $"VALUES ({string.Join(", ", parameters.Keys)}){tail}", parameters);
        }
    }

    public class UpdateableProvider<T> : SqlBuilder<T> where T : class, new()
    {
        private readonly List<string> _sets = new();

        internal UpdateableProvider(AdoProvider ado) : base(ado) { }

        /// <summary>it => it.Column == value sets that column.</summary>
        public UpdateableProvider<T> SetColumns(Expression<Func<T, bool>> column)
        {
            _sets.Add(Translate(column));
            return this;
        }

        public UpdateableProvider<T> Where(Expression<Func<T, bool>> predicate)
        {
            Wheres.Add(Translate(predicate));
            return this;
        }

        public Task<int> ExecuteCommandAsync() => ExecuteAsync($"UPDATE \"{Entity.TableName}\" SET {string.Join(", ", _sets)}{WhereSql}");
    }

    public class DeleteableProvider<T> : SqlBuilder<T> where T : class, new()
    {
        internal DeleteableProvider(AdoProvider ado) : base(ado) { }

        public DeleteableProvider<T> Where(Expression<Func<T, bool>> predicate)
        {
            Wheres.Add(Translate(predicate));
            return this;
        }

        public Task<int> ExecuteCommandAsync() => ExecuteAsync($"DELETE FROM \"{Entity.TableName}\"{WhereSql}");
    }
}
