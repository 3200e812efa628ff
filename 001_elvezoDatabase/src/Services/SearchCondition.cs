/*
 * Holds one search condition as field, condition and value strings, each starting out empty.
 */
namespace elvezo.Database.Services
{
    public class SearchCondition
    {
        public string Field { get; set; } = string.Empty;
        public string Condition { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

}
