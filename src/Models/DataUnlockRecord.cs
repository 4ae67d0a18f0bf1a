using SqlSugar;

namespace SyneZo.NetDB.Models
{
    [SugarTable("data_unlock_record")]
    public class DataUnlockRecord
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }
        
        /// <summary>
        /// Required text; several unlock records can point at the same product id.
        /// </summary>
        [SugarColumn(ColumnName = "unlock_guid", IsNullable = false)]
        public string UnlockGuid { get; set; }
        
        [SugarColumn(ColumnName = "product_id", IsNullable = false)]
        public int ProductId { get; set; }
        
        /// <summary>
        /// Filled by the database's local time when an insert leaves the column out. An entity
        /// left unset carries the local time at which it was created.
        /// </summary>
        [SugarColumn(ColumnName = "unlock_time", DefaultValue = "datetime('now', 'localtime')")]
        public DateTime UnlockTime { get; set; } = DateTime.Now;
    }
}
