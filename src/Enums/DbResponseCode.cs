/*
 * Status codes for database operation results, each with a Chinese Description text. Zero is
 * success, 1001 to 1004 are failed insert, delete, update or query, and 9001 onward are
 * connection, SQL, parameter or unknown errors.
 */
using System.ComponentModel;

namespace SyneZo.NetDB.Enums
{
    /// <summary>
    /// 数据库响应状态码
    /// </summary>
    public enum DbResponseCode
    {
        [Description("操作成功")]
        Success = 0,

        [Description("添加数据失败")]
        InsertFailed = 1001,

        [Description("删除数据失败")]
        DeleteFailed = 1002,

        [Description("更新数据失败")]
        UpdateFailed = 1003,
        
        [Description("查询数据失败")]
        QueryFailed = 1004,

        [Description("数据库连接异常")]
        DBConnectionError = 9001,

        [Description("SQL执行错误")]
        SqlExecutionError = 9002,

        [Description("无效的参数")]
        InvalidParameter = 9003,

        /// <summary>
        /// The parameterless generic DbResponse constructor starts from this code.
        /// </summary>
        [Description("未知错误")]
        UnknownError = 9999
    }
}
