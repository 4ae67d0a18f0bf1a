// 示例：调用方如何使用 SyneZo.NetDB。
// 用法：dotnet run --project example [数据库文件路径] [导出文件夹]
using SyneZo.NetDB.Models;
using SyneZo.NetDB.Services;

// With no arguments, the database file and the export folder both go under an example folder in
// the system temp directory.
var databasePath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "SyneZo.NetDB.Example", "station.db");
var exportFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "SyneZo.NetDB.Example", "Export");

var service = new SqlSugarOperateService();
// The later calls pass no path, so the service keeps using the database this call opens.
Print("初始化数据库", await service.InitializeDB(new SQLiteDBService(databasePath)));

// A local function, so each call builds new objects: one product, one run of 1200 and two numbered
// detail rows.
TestProductWithData Model(string serialNumber) => new()
{
    Product = new TestProduct { SerialNumber = serialNumber },
    TestDatas = new List<TestDataWithDetails>
    {
        new()
        {
            MainData = new TestData { StartTime = DateTime.Now, TestTime = 1200, TestResult = "Pass", StationNumber = "ST01", TicketNumber = "WO-001" },
            Details = new List<TestDataDetail>
            {
                new() { TestNumber = 1, TestItem = "电压", StandardLimit = "3.3", LowerLimit = "3.0", UpperLimit = "3.6", TestValue = "3.31", ValueUnit = "V", ValueDescription = "-", TestResult = "Pass" },
                new() { TestNumber = 2, TestItem = "电流", StandardLimit = "-", LowerLimit = "0", UpperLimit = "500", TestValue = "120", ValueUnit = "mA", ValueDescription = "-", TestResult = "Pass" }
            }
        }
    }
};

// The two AddTestData overloads take their last two arguments in opposite order: here the upload
// flag comes first, then the number.
Print("添加已上传数据 SN-0001", await service.AddTestData(Model("SN-0001"), true, -1));
// Here the number comes first and the upload flag last, so SN-0002 is stored as not yet uploaded.
Print("添加待上传数据 SN-0002（上限 3 次）", await service.AddTestData(Model("SN-0002"), 3, false));

var count = await service.GetProductTestCount("SN-0002");
Print($"SN-0002 测试次数: {count.ResponseData}", count);
var normalCount = await service.GetProductTestNormalCount("SN-0002");
Print($"SN-0002 正常测试次数: {normalCount.ResponseData}", normalCount);

// SerialNumber is matched as a part of the serial number, so "SN-" finds both products.
var list = await service.QueryProductionDataList(new TestProductQuery { SerialNumber = "SN-" });
Print($"产品列表（共 {list.ResponseData?.TotalCount} 个）: {string.Join(", ", list.ResponseData?.Select(p => p.SerialNumber) ?? [])}", list);

var data = await service.QueryProductionData("SN-0002");
Print($"SN-0002 数据: {data.ResponseData?.TestDatas?.Count} 次测试，是否已上传: {string.Join(", ", data.ResponseData?.TestDatas?.Select(d => d.IsUploaded) ?? [])}", data);

var queue = await service.GetUploadQueue();
Print($"上传队列: {queue.ResponseData?.Count} 条", queue);
// A null ResponseData gives an empty sequence, so a failed queue read prints nothing here instead
// of throwing.
foreach (var entry in queue.ResponseData ?? [])
    Print($"上传完成 产品 {entry.ProductId} 测试 {entry.TestDataId}", await service.AddUploadResult(entry));

var export = await service.ExportToExcel(new ExportQueryModel { SerialNumber = "SN-" }, exportFolder);
Print($"导出文件: {export.ResponseData}", export);

// Only the code and the message are shown; ResponseData appears only where a caller puts it into
// the title.
static void Print(string title, DbResponse response) =>
    Console.WriteLine($"{title}\n  -> {response.ResponseCode} {response.ResponseInfo}");
