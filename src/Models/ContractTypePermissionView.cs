/*
 * Transfer form of a contract permission that holds only the contract id.
 */
namespace DalvaNex.Client.Models
{
	public class ContractTypePermissionView
	{
		public int ContractId { get; set; }

		public ContractTypePermissionView() { }

		public ContractTypePermissionView(ContractTypePermission record)
		{
			ContractId = record.ContractId;
		}
	}
}
