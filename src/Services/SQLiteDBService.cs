/*
 * Prepares a SQLite database through SqlSugar and returns the connection settings wrapped in a
 * DbResponse. InitializeDB builds the settings from the file path and creates the folder if it is
 * missing. For an existing file it then reads the database_version table. A version differing from
 * the service's own, a missing table or a failed read leads it to copy the file to a timestamped
 * backup and drop its unique indexes. It then creates the mapped tables and records a new version
 * row when the stored version differs.
 */
using SqlSugar;
using SyneZo.NetDB.Enums;
using SyneZo.NetDB.Interfaces;
using SyneZo.NetDB.Models;

namespace SyneZo.NetDB.Services
{
    /// <summary>数据库服务</summary>
    public class SQLiteDBService : IDBService
    {
        private string _databaseFilePath;
        /// <summary>
        /// Compared by exact string equality with the stored VersionLast, so any difference
        /// triggers the upgrade path, whether older or newer.
        /// </summary>
        private string _databaseVersion = "1.2.0";

        public SQLiteDBService(string databaseFilePath)
        {
            _databaseFilePath = databaseFilePath;
        }

        /// <summary>初始化</summary>
        /// <returns></returns>
        public async Task<DbResponse<ConnectionConfig>> InitializeDB()
        {
            try
            {
                ConnectionConfig connectionConfig = new ConnectionConfig()
                {
                    ConnectionString = $"Data Source={_databaseFilePath};",
                    DbType = SqlSugar.DbType.Sqlite,
                    IsAutoCloseConnection = true,
                    InitKeyType = InitKeyType.Attribute,
                };

                //检查目录是否存在
                var directoryPath = Path.GetDirectoryName(_databaseFilePath);
                // A bare name such as "app.db" has an empty directory part, so nothing is created
                // and the file lands relative to the working directory.
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // 检查是否需要备份（版本变更或新数据库）
                var isExistDatabaseFile = File.Exists(_databaseFilePath);
                // Stays false for a brand-new file, so a new database is neither backed up nor
                // stripped of indexes.
                bool needBackup = false;
                if (isExistDatabaseFile)
                {
                    try
                    {
                        using (var db = new SqlSugarClient(connectionConfig))
                        {
                            var isExistDatabaseVersionTable = db.DbMaintenance.IsAnyTable("database_version");
                            if (isExistDatabaseVersionTable)
                            {
                                // The row with the highest Id is taken as the current schema
                                // version.
                                var previousDatabaseVersion = await db.Queryable<DatabaseVersion>().OrderBy(it => it.Id, OrderByType.Desc).FirstAsync();
                                // A table with no rows falls back to "0.0.0", which differs from
                                // the service version and so forces a backup.
                                var lastDatabaseVersionHistory = previousDatabaseVersion?.VersionLast ?? "0.0.0";
                                if (lastDatabaseVersionHistory != _databaseVersion) needBackup = true;
                            }
                            else
                            {
                                needBackup = true;
                            }
                        }
                    }
                    catch
                    {
                        // Any error while reading the version is treated like a version change.
                        needBackup = true;
                    }
                    if (needBackup)
                    {
                        // Runs synchronously, and its own catch keeps a failed copy from stopping
                        // initialization.
                        CopyDateBaseFileAsync();
                    }
                }

                using (var db = new SqlSugarClient(connectionConfig))
                {
                    // 版本变更时删除唯一索引，允许插入重复数据
                    // 比如后续数据上传需要修改之前的数据
                    if (needBackup)
                    {
                        // Done only on the upgrade path and before InitTables touches the schema.
                        DropUniqueIndexes(db);
                    }

                    // Tables are mapped from attributes because the settings use
                    // InitKeyType.Attribute.
                    db.CodeFirst.InitTables(
                        typeof(DatabaseVersion),
                        typeof(TestProduct),
                        typeof(TestData),
                        typeof(TestDataDetail),
                        typeof(DataUnlockRecord),
                        typeof(UploadQueue),
                        typeof(UploadResult));

                    // Read again because a new file has no version table until InitTables runs; it
                    // then yields null, so a first row with VersionPrevious "0.0.0" is inserted.
                    var previousDatabaseVersion = await db.Queryable<DatabaseVersion>().OrderBy(it => it.Id, OrderByType.Desc).FirstAsync();
                    var lastDatabaseVersionHistory = previousDatabaseVersion?.VersionLast ?? "0.0.0";
                    if (lastDatabaseVersionHistory != _databaseVersion)
                    {
                        var newDatabaseVersion = new DatabaseVersion()
                        {
                            VersionPrevious = lastDatabaseVersionHistory,
                            VersionLast = _databaseVersion,
                            UpdateTime = DateTime.Now,
                        };
                        await db.Insertable(newDatabaseVersion).ExecuteCommandAsync();
                    }
                }
                // A code of 0 marks success.
                return new DbResponse<ConnectionConfig>(connectionConfig, "数据库初始化成功", 0);
            }
            catch (Exception ex)
            {
                // Every failure, including folder creation, is reported as DBConnectionError.
                return new DbResponse<ConnectionConfig>(DbResponseCode.DBConnectionError, ex, "数据库初始化失败");
            }
        }

        /// <summary>复制数据库文件</summary>
        public void CopyDateBaseFileAsync()
        {
            try
            {
                if (File.Exists(_databaseFilePath))
                {
                    var fileName = Path.GetFileNameWithoutExtension(_databaseFilePath);
                    var extension = Path.GetExtension(_databaseFilePath);
                    // For "data.db" this gives "data_" plus a 14-digit timestamp plus ".db"; a
                    // second copy in the same second makes File.Copy throw, and the catch ignores
                    // it.
                    var backupFileName = $"{fileName}_{DateTime.Now:yyyyMMddHHmmss}{extension}";
                    // For a bare file name the directory is empty, so the backup goes next to it
                    // in the working directory.
                    var backupPath = Path.Combine(Path.GetDirectoryName(_databaseFilePath)!, backupFileName);
                    File.Copy(_databaseFilePath, backupPath);
                }
            }
            catch
            {
                // 备份失败不影响主流程
            }
        }

        /// <summary>
        /// 删除数据库中的所有唯一索引
        /// 用于版本升级时允许插入重复数据（如设备序列号重复测试）
        /// </summary>
        private void DropUniqueIndexes(ISqlSugarClient db)
        {
            try
            {
                // 查询所有用户自定义的索引（排除系统索引）
                var indexList = db.Ado.SqlQuery<string>(@"SELECT name FROM sqlite_master WHERE type='index' AND sql LIKE '%UNIQUE%' AND name NOT LIKE 'sqlite_%'");
                if (indexList != null && indexList.Count > 0)
                {
                    foreach (var indexName in indexList)
                    {
                        try
                        {
                            // Embedded double quotes are doubled so the name stays one valid
                            // quoted identifier.
                            db.Ado.ExecuteCommand($"DROP INDEX IF EXISTS \"{indexName.Replace("\"", "\"\"")}\"");
                        }
                        catch
                        {
                            // 忽略单个索引删除失败
                        }
                    }
                }
            }
            catch
            {
                // 忽略删除索引失败，不影响主流程
            }
        }
    }
}
