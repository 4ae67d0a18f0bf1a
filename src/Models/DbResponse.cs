using SyneZo.Core.Models;
using SyneZo.NetDB.Enums;

namespace SyneZo.NetDB.Models
{
    /// <summary>
    /// 泛型响应类
    /// </summary>
    /// <typeparam name="T">响应数据类型</typeparam>
    public class DbResponse<T> : DbResponse
    {
        /// <summary>
        /// 受影响的行数
        /// </summary>
        public int AffectedRows { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        public T ResponseData { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DbResponse() : base("")
        {
            // A bare response starts as UnknownError, not Success, so success has to be set
            // explicitly.
            ResponseCode = DbResponseCode.UnknownError;
            ResponseInfo = string.Empty;
            AffectedRows = 0;
            ResponseErrorDetail = null;
            ResponseData = default(T);
        }


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="data">响应数据</param>
        /// <param name="message">响应消息</param>
        /// <param name="affectedRows">受影响的行数</param>
        public DbResponse(T data, string message = "", int affectedRows = 0) : base(message)
        {
            // This path goes through the success base constructor, so ResponseCode is Success
            // whatever the data holds.
            AffectedRows = affectedRows;
            ResponseData = data;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="errorCode">错误响应码</param>
        /// <param name="message">响应消息</param>
        /// <param name="ex">异常信息</param>
        public DbResponse(DbResponseCode errorCode, Exception ex = null, string message = "") : base(errorCode, ex, message)
        {
            // The base constructor already sets this code; setting it again leaves the same value.
            ResponseCode = errorCode;
        }
    }

    /// <summary>
    /// Result for operations with no data. Success or failure is carried in ResponseCode, not by an
    /// exception.
    /// </summary>
    public class DbResponse : BaseResponse
    {
        /// <summary>
        /// 响应状态码
        /// </summary>
        public DbResponseCode ResponseCode { get; set; }

        /// <summary>
        /// 非泛型响应类，如果走这这个构造函数，必定是操作成功并返回的
        /// </summary>
        /// <param name="message">操作成功的响应信息</param>
        public DbResponse(string message = "") : base(message)
        {
            ResponseCode = DbResponseCode.Success;
        }

        /// <summary>
        /// 非泛型响应类，如果走这个构造函数，必定是操作失败并返回的
        /// </summary>
        /// <param name="errorCode">失败响应码</param>
        /// <param name="ex">异常信息</param>
        public DbResponse(DbResponseCode errorCode, Exception ex = null, string message = "") : base(ex, message)
        {
            ResponseCode = errorCode;
        }
    }
}
