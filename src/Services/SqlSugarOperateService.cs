/*
 * Stores and reads product test records through SqlSugar: products keyed by serial number, their
 * test runs, per-run detail rows, and an upload queue with upload results. InitializeDB must run
 * first, because it stores the connection settings that every later call uses to open its own
 * short-lived client. AddTestData writes a product's runs and either queues each run for upload or
 * marks it uploaded at once, and UpdateUploadResult later moves a queued run to the uploaded
 * state. Query methods read the same tables back for paging, detail views and run counts. The
 * export methods turn the results into one flat sheet saved with MiniExcel.
 */
using MiniExcelLibs;
using SqlSugar;
using System.Data;
using System.Linq.Expressions;
using SyneZo.NetDB.Enums;
using SyneZo.NetDB.Expand;
using SyneZo.NetDB.Interfaces;
using SyneZo.NetDB.Models;

namespace SyneZo.NetDB.Services
{
    /// <summary>
    /// Apart from the stored connection settings, the class keeps no state between calls, so each
    /// operation stands on its own database client and, where used, its own transaction.
    /// </summary>
    public class SqlSugarOperateService : IDBOperateService
    {
        /// <summary>
        /// Set only when InitializeDB succeeds, and read by every other method to build a new
        /// SqlSugarClient.
        /// </summary>
        private ConnectionConfig _config;

        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <param name="dbService"></param>
        /// <returns></returns>
        public async Task<DbResponse> InitializeDB(IDBService dbService)
        {
            // The given IDBService supplies the connection settings as ResponseData. On failure
            // the old value stays, and the response is returned unchanged so the caller sees the
            // reason.
            var res = await dbService.InitializeDB();
            if (res.IsSuccess)
                _config = res.ResponseData;
            return res;
        }

        /// <summary>
        /// 获取产品测试总数
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public async Task<DbResponse<int>> GetProductTestCount(string serialNumber)
        {
            // The client is disposed when the method returns, so no connection is shared between
            // calls.
            using var db = new SqlSugarClient(_config);
            try
            {
                // The inner join counts one row per TestData record of the product with this exact
                // serial number. A product tested three times gives 3, and an unknown serial gives
                // 0.
                var count = await db.Queryable<TestProduct>()
                .InnerJoin<TestData>((tp, td) => tp.Id == td.ProductId)
                .Where((tp) => tp.SerialNumber == serialNumber)
                .Select((tp, td) => td.Id)
                .CountAsync();
                return new DbResponse<int>(count);
            }
            catch (Exception ex)
            {
                return new DbResponse<int>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }

        }
        /// <summary>
        /// 获取符合条件的测试总数
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public async Task<DbResponse<int>> GetProductTestNormalCount(string serialNumber)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // Only runs with status "Normal" are counted. A product with 5 runs, 2 of them set
                // to "Invalid", gives 3. Because the filter also tests td, a product with no runs
                // adds no row and the count is 0.
                var count = await db.Queryable<TestProduct>()
                   .LeftJoin<TestData>((tp, td) => tp.Id == td.ProductId)
                   .Where((tp, td) => tp.SerialNumber == serialNumber && td.DataStatus == "Normal")
                   .Select((tp, td) => td.Id)
                   .CountAsync();
                return new DbResponse<int>(count);
            }
            catch (Exception ex)
            {
                return new DbResponse<int>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }

        }

        /// <summary>
        /// 将测试数据的状态设置为无效
        /// </summary>
        /// <param name="serialNumber"></param>
        public async Task<DbResponse> SetProductTestDataInvalid(string serialNumber)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // The lookup and the bulk update run in one transaction, and an exception rolls
                // them back in the catch block.
                db.Ado.BeginTran();
                if (string.IsNullOrEmpty(serialNumber))
                    return new DbResponse(DbResponseCode.InvalidParameter, new("条码不允许为空"));
                var product = await db.Queryable<TestProduct>()
                   .FirstAsync(it => it.SerialNumber == serialNumber);
                if (product == null)
                    return new DbResponse(DbResponseCode.QueryFailed, new("未找到对应的产品"));
                // Every run of the product becomes "Invalid", whatever its status was. After this
                // the product's Normal count is 0, so the testUpperLimit check in AddTestData lets
                // testing resume.
                await db.Updateable<TestData>()
                    .SetColumns(it => it.DataStatus == "Invalid")
                    .Where(it => it.ProductId == product.Id)
                    .ExecuteCommandAsync();
                db.Ado.CommitTran();
                return new DbResponse("测试数据状态更新成功");
            }
            catch (Exception ex)
            {
                db.Ado.RollbackTran();
                return new DbResponse(DbResponseCode.UpdateFailed, ex, "数据更新异常");
            }
        }
        /// <summary>
        /// 将测试数据的状态设置为无效
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="unlockGuid"></param>
        public async Task<DbResponse> SetProductTestDataInvalid(string serialNumber, string unlockGuid)
        {
            // This overload has no try/catch, so exceptions from its queries reach the caller
            // instead of becoming a DbResponse.
            using var db = new SqlSugarClient(_config);
            if (string.IsNullOrEmpty(serialNumber))
                return new DbResponse(DbResponseCode.InvalidParameter, new("条码不允许为空"));
            if (string.IsNullOrEmpty(unlockGuid))
                return new DbResponse(DbResponseCode.InvalidParameter, new("解锁GUID不允许为空"));
            var product = await db.Queryable<TestProduct>()
               .FirstAsync(it => it.SerialNumber == serialNumber);
            if (product == null)
                return new DbResponse(DbResponseCode.QueryFailed, new("未找到对应的产品"));
            // A key is single-use per product: the lookup matches both the GUID and the product
            // id. The same GUID used on another product finds no record and is accepted.
            var unlockRecord = await db.Queryable<DataUnlockRecord>()
                                       .FirstAsync(it => it.UnlockGuid == unlockGuid
                                                      && it.ProductId == product.Id);

            // 已存在，直接返回错误
            if (unlockRecord != null)
                return new DbResponse(
                            DbResponseCode.QueryFailed,
                            new($"该秘钥已在 {unlockRecord.UnlockTime.ToString("yyyy-MM-dd HH:mm:ss")} 被使用")
                        );

            // 不存在，插入新记录
            var record = new DataUnlockRecord
            {
                ProductId = product.Id,
                UnlockGuid = unlockGuid,
                UnlockTime = DateTime.Now
            };
            // The unlock record is stored before the results are voided. The voiding runs through
            // the other overload on its own client and transaction; if it fails, the record is
            // removed again so the key can be retried.
            await db.Insertable(record).ExecuteCommandAsync();
            // The returned response comes straight from the single-argument overload, so on
            // success the caller sees its message.
            var res = await SetProductTestDataInvalid(serialNumber);
            if (!res.IsSuccess)
                await db.Deleteable<DataUnlockRecord>().Where(it => it.UnlockGuid == unlockGuid && it.ProductId == product.Id).ExecuteCommandAsync();
            return res;
        }
        /// <summary>
        /// 查询测试产品列表
        /// </summary>
        /// <param name="queryModel">查询条件：条码包含的内容、测试开始时间范围与分页</param>
        /// <returns></returns>
        public async Task<DbResponse<QueryDataList<TestProduct>>> QueryProductionDataList(TestProductQuery queryModel)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // The serial filter is a substring match, so "A1" also selects "XA12". With an
                // empty filter every product is a candidate.
                var query = db.Queryable<TestProduct>();
                if (!string.IsNullOrEmpty(queryModel.SerialNumber))
                    query = query.Where(it => it.SerialNumber.Contains(queryModel.SerialNumber));
                // 只保留在时间范围内有测试记录的产品
                if (queryModel.StartTime.HasValue || queryModel.EndTime.HasValue)
                {
                    // Both bounds are inclusive and apply to each run's StartTime. Matching runs
                    // are loaded into memory and reduced to distinct product ids. Runs for
                    // products 1, 1 and 2 give [1, 2], and the product query is then limited to
                    // those ids.
                    var testDataQuery = db.Queryable<TestData>();
                    if (queryModel.StartTime.HasValue)
                        testDataQuery = testDataQuery.Where(it => it.StartTime >= queryModel.StartTime.Value);
                    if (queryModel.EndTime.HasValue)
                        testDataQuery = testDataQuery.Where(it => it.StartTime <= queryModel.EndTime.Value);
                    var productIds = (await testDataQuery.ToListAsync()).Select(it => it.ProductId).Distinct().ToList();
                    query = query.Where(it => productIds.Contains(it.Id));
                }

                // TotalCount counts all matching products before paging, so it is the full result
                // size, not the page size.
                var result = new QueryDataList<TestProduct>
                {
                    TotalCount = await query.CountAsync()
                };
                // 最新的产品在前
                result.AddRange(await query.OrderByDescending(it => it.Id)
                                           .ToPageListAsync(queryModel.PageIndex, queryModel.PageSize));
                // The returned list holds only the requested page. ExportToExcel asks for page 1
                // with int.MaxValue as the size to get everything.
                return new DbResponse<QueryDataList<TestProduct>>(result);
            }
            catch (Exception ex)
            {
                return new DbResponse<QueryDataList<TestProduct>>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }
        /// <summary>
        /// 根据条码查找产品数据
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public async Task<DbResponse<TestProductWithData>> QueryProductionData(string serialNumber)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // The serial number must match exactly, unlike the substring match in
                // QueryProductionDataList.
                var product = await db.Queryable<TestProduct>().FirstAsync(it => it.SerialNumber == serialNumber);
                if (product == null)
                    return new DbResponse<TestProductWithData>(DbResponseCode.QueryFailed, new Exception("产品不存在"));

                // Runs come back newest first, and this order is kept in the result.
                var mainDatas = await db.Queryable<TestData>()
                                           .Where(it => it.ProductId == product.Id)
                                           .OrderByDescending(it => it.StartTime)
                                           .ToListAsync();

                // A product with no runs is returned on its own, and TestDatas is left as the
                // model's default.
                if (!mainDatas.Any())
                    return new DbResponse<TestProductWithData>(new TestProductWithData()
                    {
                        Product = product
                    });

                // IsUploaded below is true when an UploadResult row refers to the run. Runs that
                // are only queued count as not uploaded.
                var uploadResults = await db.Queryable<UploadResult>()
                             .Where(it => it.ProductId == product.Id)
                             .ToListAsync();

                var testDataIds = mainDatas.Select(x => x.Id).ToList();

                // Details for all runs are loaded in one query and split per run in memory. The
                // in-memory sort by TestNumber sets the order within each run.
                var allDetails = await db.Queryable<TestDataDetail>()
                                           .Where(it => testDataIds.Contains(it.TestDataId))
                                           .OrderBy(it => it.TestDataId)
                                           .OrderBy(it => it.TestNumber)
                                           .ToListAsync();

                var result = new TestProductWithData()
                {
                    Product = product,
                    TestDatas = mainDatas.Select(m => new TestDataWithDetails
                    {
                        MainData = m,
                        IsUploaded = uploadResults.Any(u => u.TestDataId == m.Id),
                        Details = allDetails
                            .Where(d => d.TestDataId == m.Id)
                            .OrderBy(d => d.TestNumber)
                            .ToList()
                    }).ToList()
                };

                return new DbResponse<TestProductWithData>(result);
            }
            catch (Exception ex)
            {
                return new DbResponse<TestProductWithData>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }
        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testDataModel"></param>
        /// <param name="isUploaded"></param>
        /// <param name="testUpperLimit"></param>
        /// <returns></returns>

        public async Task<DbResponse> AddTestData(TestProductWithData testDataModel, bool isUploaded = false, int testUpperLimit = -1)
        {
            // The arguments are passed on in reordered form to the overload that takes the limit
            // before the flag. The default limit of -1 turns off the test-count check, which only
            // runs for values above 0.
            return await AddTestData(testDataModel, testUpperLimit, isUploaded);
        }
        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testProductWithData">测试产品及测试详情</param>
        /// <param name="testUpperLimit">测试上限</param>
        /// <param name="isUploaded">是否上传</param>
        public async Task<DbResponse> AddTestData(TestProductWithData testProductWithData, int testUpperLimit, bool isUploaded = false)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // Creating the product and inserting runs, details and queue or result rows form
                // one transaction. An exception rolls all of them back in the catch block.
                db.Ado.BeginTran();

                if (testProductWithData?.Product == null || testProductWithData.TestDatas == null)
                    return new DbResponse(DbResponseCode.InvalidParameter, new Exception("测试数据不完整"));

                int productId;
                // The product is found by exact serial number. A new product is stored with only
                // its SerialNumber; other fields of the given Product are not written.
                var product = await db.Queryable<TestProduct>()
                               .FirstAsync(it => it.SerialNumber == testProductWithData.Product.SerialNumber);

                // 1. 确保产品存在
                if (product == null)
                {
                    // 新建产品并获取ID
                    productId = await db.Insertable(new TestProduct
                    {
                        SerialNumber = testProductWithData.Product.SerialNumber
                    }).ExecuteReturnIdentityAsync();
                }
                else
                {
                    productId = product.Id;
                }
                // The limit counts existing "Normal" runs before anything is inserted. With a
                // limit of 3, two Normal runs allow the insert and three refuse it. The count is
                // taken once and does not include the runs in this batch.
                if (testUpperLimit > 0)
                {
                    var normalCount = await db.Queryable<TestData>().Where(it => it.ProductId == productId && it.DataStatus == "Normal").CountAsync();
                    if (normalCount >= testUpperLimit)
                    {
                        // The rollback also discards a product row created just above for this
                        // call.
                        db.Ado.RollbackTran();
                        return new DbResponse(DbResponseCode.InsertFailed,
                                                      new Exception($"该产品测试次数已超过“{testUpperLimit}”次，已禁止继续测试"));
                    }
                }

                // 2. 处理每个测试数据
                foreach (var testData in testProductWithData.TestDatas)
                {
                    // 2.1 处理主表
                    var mainData = testData.MainData;
                    // These assignments change the caller's objects: each run gets the resolved
                    // product id and a fresh GUID, and any values passed in are replaced.
                    mainData.ProductId = productId; // 设置产品ID
                    mainData.GuidId = Guid.NewGuid().ToString(); // 设置GUID
                    // 插入主表并获取ID
                    int testDataId = await db.Insertable(mainData).ExecuteReturnIdentityAsync();
                    // 2.2 处理明细表
                    foreach (var detail in testData.Details)
                    {
                        detail.TestDataId = testDataId; // 设置主表ID
                    }
                    // The details are inserted as one batch. A null Details list throws in the
                    // loop above, which rolls back the whole call.
                    await db.Insertable(testData.Details).ExecuteCommandAsync();

                    // 2.3 处理上传队列
                    if (!isUploaded)
                    {
                        // A run not yet uploaded goes into the queue read by GetUploadQueue. An
                        // already uploaded run gets a result row directly, which
                        // QueryProductionData reports as IsUploaded.
                        await db.Insertable(new UploadQueue
                        {
                            ProductId = productId,
                            TestDataId = testDataId,
                            CreateTime = DateTime.Now
                        }).ExecuteCommandAsync();
                    }
                    else
                    {
                        await db.Insertable(new UploadResult
                        {
                            ProductId = productId,
                            TestDataId = testDataId,
                            UploadTime = DateTime.Now
                        }).ExecuteCommandAsync();

                    }

                }
                db.Ado.CommitTran();

                return new DbResponse("添加测试数据成功");
            }
            catch (Exception ex)
            {
                db.Ado.RollbackTran();
                return new DbResponse(DbResponseCode.InsertFailed, ex, "数据添加异常");
            }
        }
        /// <summary>
        /// 获取上传队列
        /// </summary>
        /// <returns></returns>
        public async Task<DbResponse<List<UploadQueue>>> GetUploadQueue()
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // Every queue row is returned, with no ordering or paging.
                var res = await db.Queryable<UploadQueue>().ToListAsync();
                return new DbResponse<List<UploadQueue>>(res);
            }
            catch (Exception ex)
            {
                return new DbResponse<List<UploadQueue>>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }
        /// <summary>
        /// 添加上传结果：需要与<see cref="AddTestData(TestProductWithData, bool, int)"/>的使用方分离
        /// </summary>
        /// <param name="uploadQueue"></param>
        /// <returns></returns>
        public async Task<DbResponse> AddUploadResult(UploadQueue uploadQueue)
        {
            // Only the product id and run id of the queue entry are used.
            return await UpdateUploadResult(uploadQueue.ProductId, uploadQueue.TestDataId);
        }
        /// <summary>
        /// 更新上传结果：需要与<see cref="AddTestData(TestProductWithData, bool, int)"/>的使用方分离
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="testDataId"></param>
        /// <returns></returns>
        public async Task<DbResponse> UpdateUploadResult(int productId, int testDataId)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // The result row is inserted and the matching queue row is deleted in one
                // transaction, so the run moves from queued to uploaded together. If no queue row
                // matches, the result row is still inserted.
                db.Ado.BeginTran();
                await db.Insertable(new UploadResult
                {
                    ProductId = productId,
                    TestDataId = testDataId,
                    UploadTime = DateTime.Now
                }).ExecuteCommandAsync();
                await db.Deleteable<UploadQueue>()
                    .Where(it => it.ProductId == productId && it.TestDataId == testDataId)
                    .ExecuteCommandAsync();
                db.Ado.CommitTran();
                return new DbResponse("上传结果更新成功");
            }
            catch (Exception ex)
            {
                db.Ado.RollbackTran();

                return new DbResponse(DbResponseCode.InsertFailed, ex, "上传结果更新异常");
            }
        }
        /// <summary>
        /// 按查询条件导出测试数据到Excel：查询与<see cref="QueryProductionDataList"/>相同，写入与<see cref="BatchExportToExcel"/>相同
        /// </summary>
        /// <param name="queryModel">查询条件，可仅导出当前页</param>
        /// <param name="exportFolderPath">导出文件夹路径，为空时使用程序目录下的Export文件夹</param>
        /// <returns>文件路径</returns>
        public async Task<DbResponse<string>> ExportToExcel(ExportQueryModel queryModel, string exportFolderPath)
        {
            try
            {
                // An empty or whitespace folder becomes an "Export" folder under the application
                // base directory.
                if (string.IsNullOrWhiteSpace(exportFolderPath))
                    exportFolderPath = Path.Combine(AppContext.BaseDirectory, "Export");
                // With ExportCurrentPage false, page 1 with int.MaxValue as its size takes every
                // matching product. With it true, PageIndex 2 and PageSize 20 take the 21st to
                // 40th products by descending Id, as on screen.
                var products = await QueryProductionDataList(new TestProductQuery
                {
                    SerialNumber = queryModel.SerialNumber,
                    StartTime = queryModel.StartTime,
                    EndTime = queryModel.EndTime,
                    PageIndex = queryModel.ExportCurrentPage ? queryModel.PageIndex : 1,
                    PageSize = queryModel.ExportCurrentPage ? queryModel.PageSize : int.MaxValue
                });
                // The code, error detail and message of a failed query are passed through
                // unchanged.
                if (products.ResponseCode != DbResponseCode.Success)
                    return new DbResponse<string>(products.ResponseCode, products.ResponseErrorDetail, products.ResponseInfo);
                if (!products.ResponseData.Any())
                    return new DbResponse<string>(DbResponseCode.QueryFailed, new Exception("未查询到符合条件的数据"));
                // Only the serial numbers are passed on. The time range therefore selects
                // products, but every run of each selected product is exported, not just runs
                // inside the range.
                return await BatchExportToExcel(products.ResponseData.Select(it => it.SerialNumber), exportFolderPath, queryModel.IncludeDetails);
            }
            catch (Exception ex)
            {
                return new DbResponse<string>(DbResponseCode.QueryFailed, ex, "数据导出异常");
            }
        }
        /// <summary>
        /// 按产品条码批量导出测试数据到Excel（支持一次传入多个条码）
        /// 默认操作：根据条码集合查询所有相关的<see cref="TestProduct"/>，再查询对应的<see cref="TestData"/>，可选是否再填充<see cref="TestDataDetail"/>后导出
        /// </summary>
        /// <param name="serialNumbers">产品条码集合</param>
        /// <param name="exportFolderPath">导出文件所在的文件夹</param>
        /// <param name="includeDetails">是否包含测试详情数据（默认：true）</param>
        /// <returns>文件路径</returns>
        public async Task<DbResponse<string>> BatchExportToExcel(IEnumerable<string> serialNumbers, string exportFolderPath, bool includeDetails = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(exportFolderPath))
                    return new DbResponse<string>(DbResponseCode.InvalidParameter, new Exception("导出文件夹路径不允许为空"));
                if (serialNumbers == null)
                    return new DbResponse<string>(DbResponseCode.InvalidParameter, new Exception("产品条码集合不允许为空"));

                // Blank entries are dropped, the rest trimmed and duplicates removed. [" A1",
                // "A1", ""] becomes ["A1"], so a list of only blanks is rejected below.
                var serialNumberList = serialNumbers
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .Distinct()
                    .ToList();

                if (!serialNumberList.Any())
                    return new DbResponse<string>(DbResponseCode.InvalidParameter, new Exception("产品条码集合不允许为空"));

                // A missing export folder is created, including any missing parent folders.
                if (!Directory.Exists(exportFolderPath))
                {
                    Directory.CreateDirectory(exportFolderPath);
                }

                // 1) 查询目标产品
                using var db = new SqlSugarClient(_config);
                // Products are matched by exact serial number. Serial numbers with no product are
                // skipped, and an error is returned only when none match.
                var products = await db.Queryable<TestProduct>()
                    .Where(tp => serialNumberList.Contains(tp.SerialNumber))
                    .ToListAsync();
                if (!products.Any())
                {
                    return new DbResponse<string>(DbResponseCode.QueryFailed, new Exception("未查询到符合条件的数据"));
                }


                var productIds = products.Select(p => p.Id).ToList();

                // 2) 查询所有测试数据（按开始时间倒序）
                var testDatas = await db.Queryable<TestData>()
                    .Where(td => productIds.Contains(td.ProductId))
                    .OrderByDescending(td => td.StartTime)
                    .ToListAsync();

                var testDataIds = testDatas.Select(td => td.Id).ToList();

                // 3) 查询对应的测试详情（可选）
                List<TestDataDetail> allDetails = null;
                // Details are loaded only when requested and when there is at least one run.
                // Otherwise allDetails stays null and each run gets one row.
                if (includeDetails && testDataIds.Any())
                {
                    allDetails = await db.Queryable<TestDataDetail>()
                        .Where(d => testDataIds.Contains(d.TestDataId))
                        .OrderBy(d => d.TestDataId)
                        .OrderBy(d => d.TestNumber)
                        .ToListAsync();
                }

                // 4) 构建平铺数据
                var productMap = products.ToDictionary(p => p.Id, p => p.SerialNumber);

                var exportData = new List<Dictionary<string, object>>();
                foreach (var td in testDatas)
                {
                    var serialNumber = productMap.ContainsKey(td.ProductId)
                        ? productMap[td.ProductId]
                        : "";

                    // With details, a run gets one row per detail and its own columns repeated on
                    // each. A run without details gets one row whose detail columns are empty.
                    if (includeDetails && allDetails != null)
                    {
                        var tdDetails = allDetails.Where(d => d.TestDataId == td.Id).ToList();
                        if (tdDetails.Any())
                        {
                            foreach (var detail in tdDetails)
                            {
                                exportData.Add(new Dictionary<string, object>
                                {
                                    { "产品条码", serialNumber },
                                    { "开始时间", td.StartTime.ToString("yyyy-MM-dd HH:mm:ss") },
                                    { "测试时长(秒)", Math.Round(td.TestTime / 1000.0, 3) },
                                    { "测试结果", td.TestResult },
                                    { "数据状态", td.DataStatus },
                                    { "工位编号", td.StationNumber },
                                    { "工单编号", td.TicketNumber ?? "" },

                                    { "测试序号", detail.TestNumber },
                                    { "测试项目", detail.TestItem },
                                    { "标准限制", detail.StandardLimit },
                                    { "下限值", detail.LowerLimit },
                                    { "上限值", detail.UpperLimit },
                                    { "测试值", detail.TestValue },
                                    { "单位", detail.ValueUnit },
                                    { "值描述", detail.ValueDescription },
                                    { "明细结果", detail.TestResult }
                                });
                            }
                        }
                        else
                        {
                            // The empty detail columns keep the same set of keys as the detail
                            // rows, so every row has the same columns.
                            exportData.Add(new Dictionary<string, object>
                            {
                                { "产品条码", serialNumber },
                                { "开始时间", td.StartTime.ToString("yyyy-MM-dd HH:mm:ss") },
                                { "测试时长(秒)", Math.Round(td.TestTime / 1000.0, 3) },
                                { "测试结果", td.TestResult },
                                { "数据状态", td.DataStatus },
                                { "工位编号", td.StationNumber },
                                { "工单编号", td.TicketNumber ?? "" },

                                { "测试序号", "" },
                                { "测试项目", "" },
                                { "标准限制", "" },
                                { "下限值", "" },
                                { "上限值", "" },
                                { "测试值", "" },
                                { "单位", "" },
                                { "值描述", "" },
                                { "明细结果", "" }
                            });
                        }
                    }
                    else
                    {
                        // Without details, each run becomes a single row with only the seven run
                        // columns.
                        exportData.Add(new Dictionary<string, object>
                        {
                            { "产品条码", serialNumber },
                            { "开始时间", td.StartTime.ToString("yyyy-MM-dd HH:mm:ss") },
                            { "测试时长(秒)", Math.Round(td.TestTime / 1000.0, 3) },
                            { "测试结果", td.TestResult },
                            { "数据状态", td.DataStatus },
                            { "工位编号", td.StationNumber },
                            { "工单编号", td.TicketNumber ?? "" }
                        });
                    }
                }

                // 5. 生成Excel文件
                var fileName = $"测试数据批量导出_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                // The timestamp in the file name is only precise to the second, so two exports to
                // the same folder within one second get the same path.
                var filePath = Path.Combine(exportFolderPath, fileName);
                // Each dictionary is written as one row, with its keys giving the column names.
                MiniExcel.SaveAs(filePath, exportData);
                // On success the response carries the full path of the written file.
                return new DbResponse<string>(filePath, "导出成功");
            }
            catch (Exception ex)
            {
                // Any failure, including file system errors during writing, is reported as
                // QueryFailed.
                return new DbResponse<string>(DbResponseCode.QueryFailed, ex, "数据导出异常");
            }
        }
    }

}
