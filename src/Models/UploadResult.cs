using SqlSugar;

namespace SyneZo.NetDB.Models
{
    /// <summary>
    /// Holds the same product and test data id pair as UploadQueue. Upload time defaults to the
    /// local time at which the entity was created when not set.
    /// </summary>
    [SugarTable("upload_result")]
    [SugarIndex("idx_upload_result_product_id", nameof(UploadResult.ProductId), OrderByType.Asc)]
    [SugarIndex("idx_upload_result_upload_time", nameof(UploadResult.UploadTime), OrderByType.Asc)]
    public class UploadResult
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        [SugarColumn(ColumnName = "product_id")]
        public int ProductId { get; set; }

        [SugarColumn(ColumnName = "test_data_id")]
        public int TestDataId { get; set; }

        [SugarColumn(ColumnName = "upload_time", DefaultValue = "datetime('now', 'localtime')")]
        public DateTime UploadTime { get; set; } = DateTime.Now;
    }
}
