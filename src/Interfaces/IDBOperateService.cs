using SyneZo.NetDB.Expand;
using SyneZo.NetDB.Models;

namespace SyneZo.NetDB.Interfaces
{
    /// <summary>
    /// 数据库操作服务接口
    /// </summary>
    public interface IDBOperateService
    {
        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <param name="dbService">数据库服务</param>
        /// <returns>响应结果</returns>
        Task<DbResponse> InitializeDB(IDBService dbService);

        /// <summary>
        /// 获取产品测试数量
        /// </summary>
        /// <param name="serialNumber">SN号码</param>
        /// <returns>测试数量</returns>
        Task<DbResponse<int>> GetProductTestCount(string serialNumber);

        /// <summary>
        /// 获取产品正常状态的测试数量
        /// </summary>
        /// <param name="serialNumber">SN号码</param>
        /// <returns>测试数量</returns>
        Task<DbResponse<int>> GetProductTestNormalCount(string serialNumber);

        /// <summary>
        /// 设置指定产品SN下所有‘检测项目’规范条件为‘Normal’的测试项的数据为无效
        /// </summary>
        /// <param name="serialNumber">SN号码</param>
        /// <returns>是否成功</returns>
        Task<DbResponse> SetProductTestDataInvalid(string serialNumber);


        /// <summary>
        /// 根据指定GUID解锁数据
        /// </summary>
        /// <param name="serialNumber">SN号码</param>
        /// <param name="unlockGuid">GUID</param>
        /// <returns>操作结果</returns>
        Task<DbResponse> SetProductTestDataInvalid(string serialNumber, string unlockGuid);

        /// <summary>
        /// 查询测试产品列表
        /// </summary>
        /// <param name="queryModel">查询条件</param>
        /// <returns>测试产品列表</returns>
        Task<DbResponse<QueryDataList<TestProduct>>> QueryProductionDataList(TestProductQuery queryModel);

        /// <summary>
        /// 查询指定序列号的生产数据
        /// </summary>
        /// <param name="serialNumber">产品序列号</param>
        /// <returns>完整的测试产品数据</returns>
        Task<DbResponse<TestProductWithData>> QueryProductionData(string serialNumber);

        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testDataModel">测试数据模型</param>
        /// <param name="testUpperLimit">设置每个产品SN保留的测试结果记录数量上限，-1表示无限制</param>
        /// <returns>操作结果</returns>
        Task<DbResponse> AddTestData(TestProductWithData testDataModel, int testUpperLimit, bool isUploaded = false);

        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testDataModel">测试数据模型</param>
        /// <param name="isUploaded">是否已经上传</param>
        /// <param name="testUpperLimit">设置每个产品SN保留的测试结果记录数量上限，-1表示无限制</param>
        /// <returns>操作结果</returns>
        Task<DbResponse> AddTestData(TestProductWithData testDataModel, bool isUploaded = false, int testUpperLimit = -1);

        /// <summary>
        /// 获取待上传的测试数据队列
        /// </summary>
        /// <returns>测试数据列表</returns>
        Task<DbResponse<List<UploadQueue>>> GetUploadQueue();

        /// <summary>
        /// 添加上传结果
        /// </summary>
        /// <param name="uploadQueue">上传队列数据</param>
        /// <returns>操作结果</returns>
        Task<DbResponse> AddUploadResult(UploadQueue uploadQueue);

        /// <summary>
        /// 更新上传结果
        /// </summary>
        /// <param name="productId">产品ID</param>
        /// <param name="testDataId">测试数据ID</param>
        /// <returns>操作结果</returns>
        Task<DbResponse> UpdateUploadResult(int productId, int testDataId);
        
        /// <summary>
        /// 导出指定产品的生产数据到Excel文件
        /// </summary>
        /// <param name="queryModel">查询条件参数</param>
        /// <param name="exportFolderPath">导出文件夹路径，如果为空则使用默认路径</param>
        /// <returns>物理地址文件路径</returns>
        Task<DbResponse<string>> ExportToExcel(ExportQueryModel queryModel, string exportFolderPath);

        /// <summary>
        /// 批量导出多个产品的生产数据到Excel文件
        /// </summary>
        /// <param name="serialNumbers">产品序列号列表</param>
        /// <param name="exportFolderPath">导出文件夹路径</param>
        /// <param name="includeDetails">是否包含详细测试项</param>
        /// <returns>导出文件路径</returns>
        Task<DbResponse<string>> BatchExportToExcel(IEnumerable<string> serialNumbers, string exportFolderPath, bool includeDetails = true);
    }
}
