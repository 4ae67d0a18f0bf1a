/*
 * Gives every test its own temporary folder with a database that InitializeDB has just set up;
 * xUnit makes a new instance for each test, so the Guid folder and the service are never shared.
 * InitializeAsync fails the test at once if setup does not return Success. DisposeAsync deletes
 * the folder afterwards. Model and AddAsync seed data through the service. Scalar reads a file
 * with its own connection, so a test sees what was really written.
 */
using Microsoft.Data.Sqlite;
using SyneZo.NetDB.Enums;
using SyneZo.NetDB.Models;
using SyneZo.NetDB.Services;

namespace SyneZo.NetDB.Tests
{
    /// <summary>Each test gets its own folder and an initialised SQLite file in it.</summary>
    public abstract class DbTestBase : IAsyncLifetime
    {
        /// <summary>
        /// A fixed start day, so tests can build runs a whole number of days apart and filter on
        /// exact ranges.
        /// </summary>
        protected static readonly DateTime Day1 = new(2026, 12, 1, 8, 0, 0);

        /// <summary>
        /// The Guid makes the folder unique for each test instance.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "netdb-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly SqlSugarOperateService Service = new();

        /// <summary>
        /// The database sits one level below Folder, so backups written next to it land in the data
        /// folder.
        /// </summary>
        protected string DbPath => Path.Combine(Folder, "data", "station.db");

        public async Task InitializeAsync() =>
            Assert.Equal(DbResponseCode.Success, (await Service.InitializeDB(new SQLiteDBService(DbPath))).ResponseCode);

        public Task DisposeAsync()
        {
            // Pooled connections can keep the SQLite file open, which would make deleting the
            // folder fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
            return Task.CompletedTask;
        }

        /// <summary>A product with one run a start time, each run with details numbered 2 then 1.</summary>
        protected static TestProductWithData Model(string serialNumber, params DateTime[] startTimes) => new()
        {
            Product = new TestProduct { SerialNumber = serialNumber },
            TestDatas = startTimes.Select(start => new TestDataWithDetails
            {
                MainData = new TestData { StartTime = start, TestTime = 1500, TestResult = "Pass", StationNumber = "ST01" },
                Details = new[] { 2, 1 }.Select(n => new TestDataDetail
                {
                    TestNumber = n, TestItem = "电压" + n, StandardLimit = "-", LowerLimit = "1", UpperLimit = "5",
                    TestValue = "3.3", ValueUnit = "V", ValueDescription = "-", TestResult = "Pass"
                }).ToList()
            }).ToList()
        };

        /// <summary>
        /// The Success check makes a failed insert stop the test here, not at a later, less clear
        /// assertion.
        /// </summary>
        protected async Task AddAsync(TestProductWithData model, int testUpperLimit = -1, bool isUploaded = false) =>
            Assert.Equal(DbResponseCode.Success, (await Service.AddTestData(model, testUpperLimit, isUploaded)).ResponseCode);

        /// <summary>Reads one value straight from a SQLite file.</summary>
        protected object Scalar(string sql, string path = null)
        {
            // A separate connection that bypasses the service; path lets a test read a backup or
            // another file instead of the test database.
            using var connection = new SqliteConnection($"Data Source={path ?? DbPath}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
    }
}
