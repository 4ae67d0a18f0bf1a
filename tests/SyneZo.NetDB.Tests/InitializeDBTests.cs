/*
 * Checks what InitializeDB does to a new file, to a file already at the current version, to a file
 * without a version table and to a file that is not a database. A new file must end with seven
 * tables and one version row. The same version again changes nothing. The other two cases must
 * leave a copy named with a 14-digit suffix next to the file.
 */
using SyneZo.NetDB.Enums;
using SyneZo.NetDB.Services;

namespace SyneZo.NetDB.Tests
{
    public class InitializeDBTests : DbTestBase
    {
        [Fact]
        public void NewFileGetsTheSevenTablesAndAVersionRow()
        {
            // SQLite's COUNT(*) comes back as a long, hence 7L, not 7.
            Assert.Equal(7L, Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('database_version', 'test_product', " +
                                    "'test_data', 'test_data_detail', 'data_unlock_record', 'upload_queue', 'upload_result')"));
            // A fresh file records that it went from 0.0.0 to 1.2.0.
            Assert.Equal("0.0.0->1.2.0", Scalar("SELECT version_previous || '->' || version_last FROM database_version"));
        }

        [Fact]
        public async Task OnlyAnotherVersionOrAnUnreadableFileIsBackedUp()
        {
            // The same version again: no backup, no second version row.
            Assert.Equal(DbResponseCode.Success, (await Service.InitializeDB(new SQLiteDBService(DbPath))).ResponseCode);
            // Only station.db in the data folder means the second call made no backup.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(DbPath)));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM database_version"));

            // No version table: backed up with its UNIQUE index, which the file itself loses.
            var legacy = Path.Combine(Folder, "legacy.db");
            // Opening the connection creates legacy.db; both statements in the command run, giving
            // a versionless table with a unique index.
            Scalar("CREATE TABLE test_product (id INTEGER PRIMARY KEY, serial_number TEXT); " +
                   "CREATE UNIQUE INDEX ux_serial ON test_product (serial_number)", legacy);
            Assert.Equal(DbResponseCode.Success, (await Service.InitializeDB(new SQLiteDBService(legacy))).ResponseCode);
            var backup = Assert.Single(Directory.GetFiles(Folder, "legacy_*.db"));
            // The backup name is the file stem, an underscore, 14 digits and .db.
            Assert.Matches(@"legacy_\d{14}\.db$", backup);
            const string uniqueIndexes = "SELECT COUNT(*) FROM sqlite_master WHERE name = 'ux_serial'";
            Assert.Equal(1L, Scalar(uniqueIndexes, backup));
            // The index survives only in the backup, while the upgraded file now holds version
            // 1.2.0.
            Assert.Equal(0L, Scalar(uniqueIndexes, legacy));
            Assert.Equal("1.2.0", Scalar("SELECT version_last FROM database_version", legacy));

            // A file that is no database: backed up, and the call fails.
            var broken = Path.Combine(Folder, "broken.db");
            // 4096 bytes of text, which SQLite cannot open as a database.
            File.WriteAllText(broken, new string('x', 4096));
            // The call fails, yet the next assertion shows the unreadable file was still copied
            // first.
            Assert.Equal(DbResponseCode.DBConnectionError, (await Service.InitializeDB(new SQLiteDBService(broken))).ResponseCode);
            Assert.Single(Directory.GetFiles(Folder, "broken_*.db"));
        }
    }
}
