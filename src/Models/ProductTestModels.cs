/*
 * Maps three SQLite tables through SqlSugar attributes and defines the shapes used to query and
 * assemble them. A test_product row holds a serial number. Each test_data row is one test run that
 * points at a product through ProductId, and each test_data_detail row is one measured item that
 * points at a run through TestDataId. These links are plain indexed integer columns, not declared
 * foreign keys. TestProductQuery carries serial number, time range and paging filters, and
 * TestProductWithData nests a product with its runs, each wrapped in TestDataWithDetails with its
 * detail rows and an upload flag.
 */
using SqlSugar;

namespace SyneZo.NetDB.Models
{
    /// <summary>
    /// 测试产品主数据表
    /// </summary>
    [SugarTable("test_product")]
    [SugarIndex("idx_test_product_serial_number", nameof(TestProduct.SerialNumber), OrderByType.Asc)]
    public class TestProduct
    {
        /// <summary>
        /// Assigned by the database on insert; TestData.ProductId stores this value.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Indexed but not declared unique, so the schema alone does not stop two rows with the
        /// same serial number.
        /// </summary>
        [SugarColumn(ColumnName = "serial_number", IsNullable = false)]
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// 测试数据主表
    /// </summary>
    [SugarTable("test_data")]
    [SugarIndex("idx_test_data_guid_id", nameof(TestData.GuidId), OrderByType.Asc)]
    [SugarIndex("idx_test_data_product_id", nameof(TestData.ProductId), OrderByType.Asc)]
    [SugarIndex("idx_test_data_test_result", nameof(TestData.TestResult), OrderByType.Asc)]
    [SugarIndex("idx_test_data_start_time", nameof(TestData.StartTime), OrderByType.Asc)]
    public class TestData
    {
        /// <summary>
        /// Assigned on insert; TestDataDetail.TestDataId stores this value.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        [SugarColumn(ColumnName = "guid_id", IsNullable = false)]
        public string GuidId { get; set; }

        /// <summary>
        /// No foreign key is declared, so a value with no matching test_product row is still
        /// accepted.
        /// </summary>
        [SugarColumn(ColumnName = "product_id")]
        public int ProductId { get; set; }

        [SugarColumn(ColumnName = "start_time")]
        public DateTime StartTime { get; set; }

        [SugarColumn(ColumnName = "test_time")]
        public int TestTime { get; set; }

        /// <summary>
        /// The CHECK is part of the column type, so SQLite rejects any value but 'Pass', 'Fail' or
        /// 'NotExecuted'. The comparison is case-sensitive, so 'pass' fails the insert.
        /// </summary>
        [SugarColumn(ColumnName = "test_result", IsNullable = false, ColumnDataType = "TEXT CHECK(test_result IN ('Pass', 'Fail', 'NotExecuted'))")]
        public string TestResult { get; set; }

        [SugarColumn(ColumnName = "station_number", IsNullable = false)]
        public string StationNumber { get; set; }

        /// <summary>
        /// The only nullable text column in this table; the other strings must be set before
        /// insert.
        /// </summary>
        [SugarColumn(ColumnName = "ticket_number", IsNullable = true)]
        public string TicketNumber { get; set; }

        /// <summary>
        /// The SQL default covers inserts that omit the column, and the initializer covers new
        /// entities. A null value still breaks NOT NULL, and only 'Normal', 'Debug' or 'Invalid'
        /// pass the CHECK.
        /// </summary>
        [SugarColumn(ColumnName = "data_status", IsNullable = false, DefaultValue = "'Normal'", ColumnDataType = "TEXT CHECK(data_status IN ('Normal', 'Debug', 'Invalid'))")]
        public string DataStatus { get; set; } = "Normal";
    }

    /// <summary>
    /// 测试数据详情表
    /// </summary>
    [SugarTable("test_data_detail")]
    [SugarIndex("idx_test_data_detail_test_data_id", nameof(TestDataDetail.TestDataId), OrderByType.Asc)]
    [SugarIndex("idx_test_data_detail_test_result", nameof(TestDataDetail.TestResult), OrderByType.Asc)]
    public class TestDataDetail
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Plain integer link to test_data.id with no declared constraint.
        /// </summary>
        [SugarColumn(ColumnName = "test_data_id")]
        public int TestDataId { get; set; }

        [SugarColumn(ColumnName = "test_number")]
        public int TestNumber { get; set; }

        [SugarColumn(ColumnName = "test_time")]
        public int TestTime { get; set; }

        [SugarColumn(ColumnName = "test_item", IsNullable = false)]
        public string TestItem { get; set; }

        /// <summary>
        /// '-' is the database default only when an insert leaves the column out. The C# property
        /// has no initializer and starts null. The same holds for the lower limit, upper limit,
        /// unit and description columns below.
        /// </summary>
        [SugarColumn(ColumnName = "standard_limit", IsNullable = false, DefaultValue = "'-'")]
        public string StandardLimit { get; set; }

        [SugarColumn(ColumnName = "lower_limit", IsNullable = false, DefaultValue = "'-'")]
        public string LowerLimit { get; set; }

        [SugarColumn(ColumnName = "upper_limit", IsNullable = false, DefaultValue = "'-'")]
        public string UpperLimit { get; set; }

        /// <summary>
        /// Text, so numeric and non-numeric readings share one column, and there is no default.
        /// </summary>
        [SugarColumn(ColumnName = "test_value", IsNullable = false)]
        public string TestValue { get; set; }

        [SugarColumn(ColumnName = "value_unit", IsNullable = false, DefaultValue = "'-'")]
        public string ValueUnit { get; set; }

        [SugarColumn(ColumnName = "value_description", IsNullable = false, DefaultValue = "'-'")]
        public string ValueDescription { get; set; }

        /// <summary>
        /// Same CHECK as TestData.TestResult, so a detail row accepts exactly the same three
        /// values.
        /// </summary>
        [SugarColumn(ColumnName = "test_result", IsNullable = false, ColumnDataType = "TEXT CHECK(test_result IN ('Pass', 'Fail', 'NotExecuted'))")]
        public string TestResult { get; set; }
    }

    /// <summary>
    /// 测试数据查询请求
    /// </summary>
    public class TestProductQuery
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
        /// 每页大小
        /// </summary>
        public int PageSize { get; set; } = 20;
        
        /// <summary>
        /// 当前页码
        /// </summary>
        public int PageIndex { get; set; } = 1;
    }

    /// <summary>
    /// 完整产品测试数据模型
    /// </summary>
    public class TestProductWithData
    {
        /// <summary>
        /// 产品主数据
        /// </summary>
        public TestProduct Product { get; set; }
        
        /// <summary>
        /// 测试数据列表
        /// </summary>
        public List<TestDataWithDetails> TestDatas { get; set; }
    }

    /// <summary>
    /// 带详情的测试数据模型
    /// </summary>
    public class TestDataWithDetails
    {
        /// <summary>
        /// 是否已经上传
        /// </summary>
        public bool IsUploaded { get; set; }

        /// <summary>
        /// 测试数据主数据
        /// </summary>
        public TestData MainData { get; set; }
        
        /// <summary>
        /// 测试数据详情列表
        /// </summary>
        public List<TestDataDetail> Details { get; set; } = new List<TestDataDetail>();
    }
}
