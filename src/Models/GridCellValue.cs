/*
 * A named grid cell that holds both a text value and a byte array value.
 */
namespace DalvaNex.Client.Models
{
    public class GridCellValue
    {
        public string CellName { get; set; }
        public string CellValue { get; set; }
        public byte[] CellBytes { get; set; }
    }
}
