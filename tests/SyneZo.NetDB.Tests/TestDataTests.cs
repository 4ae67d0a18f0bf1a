/*
 * Tests the test-data service against a SQLite database, with each case building products through
 * the base class's Model and AddAsync helpers. The cases cover storing runs through the
 * AddTestData overloads, refusing incomplete or failing models without leaving partial rows, the
 * upper limit on normal runs, counting and voiding by serial number with optional unlock keys, the
 * ordering of queried runs, and moving upload-queue entries into results. Service responses are
 * checked alongside raw row counts read through Scalar.
 */
using SqlSugar;
using SyneZo.NetDB.Enums;
using SyneZo.NetDB.Models;
using SyneZo.NetDB.Services;

namespace SyneZo.NetDB.Tests
{
    public class TestDataTests : DbTestBase
    {
        [Fact]
        public async Task AddTestDataStoresRunsThroughBothOverloads()
        {
            // Both calls use the same serial number, so the rows below should hold one product but
            // two runs.
            Assert.Equal(DbResponseCode.Success, (await Service.AddTestData(Model("SN1", Day1), -1, false)).ResponseCode);
            Assert.Equal(DbResponseCode.Success, (await Service.AddTestData(Model("SN1", Day1.AddDays(1)))).ResponseCode);

            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM test_product"));
            Assert.Equal(2L, Scalar("SELECT COUNT(DISTINCT guid_id) FROM test_data"));
            // Four detail rows are two per run, matching the test numbers 1 and 2 that the query
            // test reads back.
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM test_data_detail"));
            // Neither run is marked uploaded, so each gets a queue entry.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM upload_queue"));
            Assert.Equal(2, (await Service.GetProductTestCount("SN1")).ResponseData);
        }

        [Fact]
        public async Task AddTestDataRefusesIncompleteModelsAndStoresAllOrNothing()
        {
            // One model has a product but no runs and the other has runs but no product, and both
            // are refused before anything is written.
            Assert.Equal(DbResponseCode.InvalidParameter, (await Service.AddTestData(new TestProductWithData { Product = new TestProduct { SerialNumber = "SN1" } }, -1, false)).ResponseCode);
            Assert.Equal(DbResponseCode.InvalidParameter, (await Service.AddTestData(new TestProductWithData { TestDatas = new() }, false, -1)).ResponseCode);

            var model = Model("SN1", Day1, Day1.AddDays(1));
            // The first run stays valid, so the all-zero sum below shows that its product, run and
            // queue rows were discarded along with the failing run.
            model.TestDatas[1].MainData.TestResult = "Unknown";
            Assert.Equal(DbResponseCode.InsertFailed, (await Service.AddTestData(model, -1, false)).ResponseCode);
            Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM test_product) + (SELECT COUNT(*) FROM test_data) + (SELECT COUNT(*) FROM upload_queue)"));

            // An uploaded run goes to the results, not the queue.
            await AddAsync(Model("SN2", Day1), isUploaded: true);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM upload_queue"));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM upload_result"));
        }

        [Fact]
        public async Task UpperLimitCountsOnlyNormalRunsSoVoidingFreesIt()
        {
            await AddAsync(Model("SN1", Day1, Day1.AddDays(1)), testUpperLimit: 2);
            // Two normal runs already exist, so a third at limit 2 is refused, and the message
            // carries the limit.
            var refused = await Service.AddTestData(Model("SN1", Day1.AddDays(2)), 2, false);
            Assert.Equal(DbResponseCode.InsertFailed, refused.ResponseCode);
            Assert.Contains("2", refused.ResponseInfo);

            // Voiding leaves the rows in place, so the total below is 3 while the normal count is
            // only the new run, 1.
            Assert.Equal(DbResponseCode.Success, (await Service.SetProductTestDataInvalid("SN1")).ResponseCode);
            await AddAsync(Model("SN1", Day1.AddDays(2)), testUpperLimit: 2);
            Assert.Equal(3, (await Service.GetProductTestCount("SN1")).ResponseData);
            Assert.Equal(1, (await Service.GetProductTestNormalCount("SN1")).ResponseData);
        }

        [Fact]
        public async Task CountsAndVoidingBySerialNumber()
        {
            var model = Model("SN1", Day1, Day1.AddDays(1));
            // A Debug run counts toward the total but not toward the normal count, giving 2
            // against 1.
            model.TestDatas[0].MainData.DataStatus = "Debug";
            await AddAsync(model);
            await AddAsync(Model("EMPTY"));
            Assert.Equal(2, (await Service.GetProductTestCount("SN1")).ResponseData);
            Assert.Equal(1, (await Service.GetProductTestNormalCount("SN1")).ResponseData);
            // A serial with no runs reads as zero rather than as an error.
            Assert.Equal(0, (await Service.GetProductTestCount("EMPTY")).ResponseData);

            Assert.Equal(DbResponseCode.Success, (await Service.SetProductTestDataInvalid("SN1")).ResponseCode);
            // Both runs, including the Debug one, become Invalid.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM test_data WHERE data_status = 'Invalid'"));
            Assert.Equal(0, (await Service.GetProductTestNormalCount("SN1")).ResponseData);

            var empty = await Service.SetProductTestDataInvalid("");
            Assert.Equal(DbResponseCode.InvalidParameter, empty.ResponseCode);
            Assert.Equal("条码不允许为空", empty.ResponseInfo);
            // An unknown serial is reported as a query failure, unlike the empty one above.
            Assert.Equal(DbResponseCode.QueryFailed, (await Service.SetProductTestDataInvalid("NONE")).ResponseCode);
        }

        [Fact]
        public async Task UnlockKeyIsUsedOncePerProduct()
        {
            await AddAsync(Model("SN1", Day1));
            await AddAsync(Model("SN2", Day1));
            Assert.Equal(DbResponseCode.Success, (await Service.SetProductTestDataInvalid("SN1", "KEY-1")).ResponseCode);
            Assert.Equal(0, (await Service.GetProductTestNormalCount("SN1")).ResponseData);

            await AddAsync(Model("SN1", Day1.AddDays(1)));
            // Reusing the key on the same product is refused, and the message names when it was
            // first used.
            var again = await Service.SetProductTestDataInvalid("SN1", "KEY-1");
            Assert.Equal(DbResponseCode.QueryFailed, again.ResponseCode);
            Assert.Matches(@"该秘钥已在 \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} 被使用", again.ResponseInfo);
            // The run added after the voiding stays normal because the refused call changed
            // nothing.
            Assert.Equal(1, (await Service.GetProductTestNormalCount("SN1")).ResponseData);

            // The same key is accepted on another product, so a key is spent per product and not
            // globally.
            Assert.Equal(DbResponseCode.Success, (await Service.SetProductTestDataInvalid("SN2", "KEY-1")).ResponseCode);
        }

        [Fact]
        public async Task QueryProductionDataReturnsRunsNewestFirstWithOrderedDetails()
        {
            await AddAsync(Model("SN1", Day1.AddDays(2)), isUploaded: true);
            await AddAsync(Model("SN1", Day1, Day1.AddDays(1)));

            var data = (await Service.QueryProductionData("SN1")).ResponseData;
            Assert.Equal("SN1", data.Product.SerialNumber);
            // The uploaded run was stored first but has the latest start time, so ordering follows
            // StartTime from newest to oldest, not insertion order.
            Assert.Equal(new[] { Day1.AddDays(2), Day1.AddDays(1), Day1 }, data.TestDatas.Select(d => d.MainData.StartTime));
            Assert.Equal(new[] { true, false, false }, data.TestDatas.Select(d => d.IsUploaded));
            // Every run's details come back ordered by test number.
            Assert.All(data.TestDatas, d => Assert.Equal(new[] { 1, 2 }, d.Details.Select(x => x.TestNumber)));
            Assert.Equal("3.3", data.TestDatas[0].Details[0].TestValue);

            Assert.Equal(DbResponseCode.QueryFailed, (await Service.QueryProductionData("NONE")).ResponseCode);
        }

        [Fact]
        public async Task AddUploadResultMovesTheQueueEntryToTheResults()
        {
            await AddAsync(Model("SN1", Day1));
            // The single queue entry is passed back unchanged to the service.
            var entry = Assert.Single((await Service.GetUploadQueue()).ResponseData);

            Assert.Equal(DbResponseCode.Success, (await Service.AddUploadResult(entry)).ResponseCode);
            Assert.Empty((await Service.GetUploadQueue()).ResponseData);
            Assert.True((await Service.QueryProductionData("SN1")).ResponseData.TestDatas[0].IsUploaded);

            // A caller's own insert that leaves the time unset still stores the current time.
            using var db = new SqlSugarClient((await new SQLiteDBService(DbPath).InitializeDB()).ResponseData);
            await db.Insertable(new UploadQueue { ProductId = 1, TestDataId = 1 }).ExecuteCommandAsync();
            await db.Insertable(new UploadResult { ProductId = 1, TestDataId = 1 }).ExecuteCommandAsync();
            // Only the date is compared, so the check does not hinge on the exact insert moment.
            Assert.Equal(DateTime.Today, Assert.Single((await Service.GetUploadQueue()).ResponseData).CreateTime.Date);
            // A default DateTime is year 1, which sorts before '2000' as text, so any row here
            // means the time was left unset.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM upload_result WHERE upload_time < '2000'"));
        }
    }
}
