using SqlSugar;
using SyneZo.NetDB.Models;

namespace SyneZo.NetDB.Interfaces
{
    /// <summary>
    /// 数据库服务接口
    /// </summary>
    public interface IDBService
    {
        /// <summary>
        /// 初始化数据库(如果需要的话会自动创建)
        /// </summary>
        Task<DbResponse<ConnectionConfig>> InitializeDB();
    }
}
