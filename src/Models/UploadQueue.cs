using SqlSugar;

namespace SyneZo.NetDB.Models
{
    /// <summary>
    /// One row per test run waiting for upload, keyed by product and test data ids. Create time
    /// defaults to the local time at which the entity was created.
    /// </summary>
    [SugarTable("upload_queue")]
    [SugarIndex("idx_upload_queue_product_id", nameof(UploadQueue.ProductId), OrderByType.Asc)]
    [SugarIndex("idx_upload_queue_test_data_id", nameof(UploadQueue.TestDataId), OrderByType.Asc)]
    public class UploadQueue
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        [SugarColumn(ColumnName = "product_id")]
        public int ProductId { get; set; }

        [SugarColumn(ColumnName = "test_data_id")]
        public int TestDataId { get; set; }

        [SugarColumn(ColumnName = "create_time", DefaultValue = "datetime('now', 'localtime')")]
        public DateTime CreateTime { get; set; } = DateTime.Now;
    }
}
