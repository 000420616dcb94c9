/*
 * Groups the permission lists for asset classes, contract types and service types into one object.
 * The constructor leaves each list null.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
	public class PrisaRaUserPermissionView
	{
		public List<AssetClassPermissionView> AssetClassPermissions { get; set; }
		public List<ContractTypePermissionView> ContractTypePermissions { get; set; }
		public List<ServiceTypePermissionView> ServiceTypePermissions { get; set; }

		public PrisaRaUserPermissionView() { }
	}
}
