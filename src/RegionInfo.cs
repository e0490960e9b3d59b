/*
 * One row of the region table: a selection flag, the region code, the location, the latency text
 * and an integer network-quality score.
 */
namespace BF6_Region_Lock
{
    // 区域表格的一行
    public class RegionInfo
    {
        public bool IsSelected { get; set; }
        public string RegionCode { get; set; }
        public string Location { get; set; }
        // Comma-joined list of IP prefixes.
        public string Host { get; set; }
        public string Latency { get; set; }
        public int NetworkQuality { get; set; }
    }
}
