/*
 * A List of results plus a TotalCount set separately from Count.
 */
namespace SyneZo.NetDB.Expand
{
    public class QueryDataList<T>: List<T>
    {
        public int TotalCount { get; set; }
    }
}
