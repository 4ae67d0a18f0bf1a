// Stand-in for SyneZo.Core.Models.BaseResponse, the maker's own library, which cannot be had here.
// Written from its callers in src/: only the members they use.
namespace SyneZo.Core.Models
{
    /// <summary>
    /// 响应基类
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// 响应信息
        /// </summary>
        public string ResponseInfo { get; set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public Exception ResponseErrorDetail { get; set; }

        /// <summary>
        /// 成功响应
        /// </summary>
        public BaseResponse(string message)
        {
            IsSuccess = true;
            ResponseInfo = message;
        }

        /// <summary>
        /// 失败响应，消息为空时取异常的消息
        /// </summary>
        public BaseResponse(Exception ex, string message)
        {
            ResponseErrorDetail = ex;
            ResponseInfo = string.IsNullOrEmpty(message) ? ex?.Message ?? string.Empty : message;
        }
    }
}
