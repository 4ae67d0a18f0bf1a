/*
 * Seeds products whose runs fall on set days after Day1. It then checks the product list query and
 * both Excel exports, reading each written file back with MiniExcel. The list test covers serial
 * filtering, the run time range, paging and TotalCount. The export tests check which rows, columns
 * and values reach the file, the default folder, and the error codes for bad or unmatched input.
 */
using MiniExcelLibs;
using SyneZo.NetDB.Enums;
using SyneZo.NetDB.Models;

namespace SyneZo.NetDB.Tests
{
    public class ListAndExportTests : DbTestBase
    {
        /// <summary>
        /// Runs fall on days 0, 1, 1, 2 and 4. With "-A-" and days 1 to 2, only LINE-A-002 and
        /// LINE-A-004 match: B-003 fails the serial filter, and 001 and 005 fall outside the days.
        /// </summary>
        private async Task AddProductsAsync()
        {
            await AddAsync(Model("LINE-A-001", Day1));
            await AddAsync(Model("LINE-A-002", Day1.AddDays(1)));
            await AddAsync(Model("LINE-B-003", Day1.AddDays(1)));
            await AddAsync(Model("LINE-A-004", Day1.AddDays(2)));
            await AddAsync(Model("LINE-A-005", Day1.AddDays(4)));
        }

        /// <summary>
        /// The header row becomes the keys of each row; numeric cells come back as double, hence 1d
        /// and 1.5d below.
        /// </summary>
        private static List<IDictionary<string, object>> ReadRows(string path) =>
            MiniExcel.Query(path, useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();

        [Fact]
        public async Task ProductListFiltersBySerialNumberAndRunTimeAndPages()
        {
            await AddProductsAsync();
            var query = new TestProductQuery { SerialNumber = "-A-", StartTime = Day1.AddDays(1), EndTime = Day1.AddDays(2), PageSize = 1 };

            var page = (await Service.QueryProductionDataList(query)).ResponseData;
            // TotalCount counts both matches although the page holds one row; page 1 shows A-004,
            // with the later run, and page 2 shows A-002.
            Assert.Equal(2, page.TotalCount);
            Assert.Equal("LINE-A-004", Assert.Single(page).SerialNumber);
            query.PageIndex = 2;
            Assert.Equal("LINE-A-002", Assert.Single((await Service.QueryProductionDataList(query)).ResponseData).SerialNumber);
            // An empty query applies no filter, so all five products count.
            Assert.Equal(5, (await Service.QueryProductionDataList(new TestProductQuery())).ResponseData.TotalCount);
        }

        [Fact]
        public async Task ExportToExcelWritesOnlyTheMatchingProducts()
        {
            await AddProductsAsync();
            var query = new ExportQueryModel { SerialNumber = "-A-", StartTime = Day1.AddDays(1), EndTime = Day1.AddDays(2), PageSize = 1, IncludeDetails = false };

            var all = await Service.ExportToExcel(query, Path.Combine(Folder, "all"));
            Assert.Equal(DbResponseCode.Success, all.ResponseCode);
            // Without ExportCurrentPage, the export ignores PageSize and writes both matches;
            // Order() is there because the test does not check the row order.
            Assert.Equal(new[] { "LINE-A-002", "LINE-A-004" }, ReadRows(all.ResponseData).Select(r => (string)r["产品条码"]).Order());

            query.ExportCurrentPage = true;
            var page = await Service.ExportToExcel(query, Path.Combine(Folder, "page"));
            // With ExportCurrentPage, only the page the list query would show is written, here
            // A-004.
            Assert.Equal("LINE-A-004", Assert.Single(ReadRows(page.ResponseData))["产品条码"]);

            // An empty folder falls back to an Export folder under the application base directory.
            // The file is deleted here because it lies outside the test folder that DisposeAsync
            // removes. Its two rows are the two detail rows of B-003's one run.
            var byDefault = await Service.ExportToExcel(new ExportQueryModel { SerialNumber = "B-003" }, "");
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Export"), Path.GetDirectoryName(byDefault.ResponseData));
            Assert.Equal(2, ReadRows(byDefault.ResponseData).Count);
            File.Delete(byDefault.ResponseData);

            // No matching product gives QueryFailed, not an empty file.
            Assert.Equal(DbResponseCode.QueryFailed, (await Service.ExportToExcel(new ExportQueryModel { SerialNumber = "NONE" }, Folder)).ResponseCode);
        }

        [Fact]
        public async Task BatchExportWritesOneRowPerDetailOrPerRun()
        {
            await AddAsync(Model("SN1", Day1));
            // " SN1" and "SN1" name the same product, and "" and "UNKNOWN" find nothing. The two
            // rows below show it was exported once: one run with two details.
            var codes = new[] { " SN1", "SN1", "", "UNKNOWN" };

            var withDetails = ReadRows((await Service.BatchExportToExcel(codes, Path.Combine(Folder, "details"), true)).ResponseData);
            Assert.Equal(2, withDetails.Count);
            // Each detail row carries 16 columns.
            Assert.Equal(16, withDetails[0].Count);
            // Model stores details numbered 2 then 1, yet the file lists 1 then 2.
            Assert.Equal(new object[] { 1d, 2d }, withDetails.Select(r => r["测试序号"]));

            var runsOnly = ReadRows((await Service.BatchExportToExcel(codes, Path.Combine(Folder, "runs"), false)).ResponseData);
            var run = Assert.Single(runsOnly);
            // Without details, one row per run, with exactly these seven columns in this order.
            Assert.Equal(new[] { "产品条码", "开始时间", "测试时长(秒)", "测试结果", "数据状态", "工位编号", "工单编号" }, run.Keys);
            Assert.Equal("SN1", run["产品条码"]);
            // Model's TestTime of 1500 is written as 1.5 in the seconds column.
            Assert.Equal(1.5d, run["测试时长(秒)"]);

            // Codes that are all blank are rejected as invalid before any query runs.
            Assert.Equal(DbResponseCode.InvalidParameter, (await Service.BatchExportToExcel(new[] { " ", "" }, Folder)).ResponseCode);
            // Unlike ExportToExcel, an empty folder is an invalid parameter here, not a fallback
            // to a default folder.
            Assert.Equal(DbResponseCode.InvalidParameter, (await Service.BatchExportToExcel(codes, "")).ResponseCode);
            // Valid but unknown codes give QueryFailed.
            Assert.Equal(DbResponseCode.QueryFailed, (await Service.BatchExportToExcel(new[] { "UNKNOWN" }, Folder)).ResponseCode);
        }
    }
}
