namespace SyneZo.NetDB.Models
{
    /// <summary>
    /// Export filter. The defaults select page 1 with 20 rows per page and include per-item
    /// details; either time bound may be null.
    /// </summary>
    public class ExportQueryModel
    {
        /// <summary>
        /// SN号码
        /// </summary>
        public string SerialNumber { get; set; } = "";
        
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }
        
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }
        
        /// <summary>
        /// 是否仅导出当前页
        /// </summary>
        public bool ExportCurrentPage { get; set; }
        
        /// <summary>
        /// 每页大小
        /// </summary>
        public int PageSize { get; set; } = 20;
        
        /// <summary>
        /// 当前页码
        /// </summary>
        public int PageIndex { get; set; } = 1;
        
        /// <summary>
        /// 是否导出详细测试项信息
        /// </summary>
        public bool IncludeDetails { get; set; } = true;
    }
}
