/*
 * SQLite row holding one permitted contract id, indexed by ContractId; the index is not unique.
 */
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
	public class ContractTypePermission : IRecord
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Indexed]
		public int ContractId { get; set; }

		public ContractTypePermission() { }

		public ContractTypePermission(ContractTypePermissionView view)
		{
			ContractId = view.ContractId;
		}
	}
}
