/*
 * One column name paired with its value, both held as strings.
 */
namespace DalvaNex.Client.Models
{
    public class SqliteQueryResult
    {
        public string ColumnName { get; set; }
        public string Value { get; set; }
    }
}
