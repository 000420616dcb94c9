/*
 * Declares the settable int Id carried by records that ISqliteService inserts and upserts.
 */
namespace DalvaNex.Client.Interfaces
{
    public interface IRecord
    {
        int Id { get; set; }
    }

}
