/*
 * Settings for one sign-in provider, chosen by AuthProvider. It holds identity values such as
 * instance, tenant, client id, policy, authority and scopes, with separate redirect URIs for
 * mobile and web.
 */
using System.Collections.Generic;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
	public class AuthenticationScheme
	{
		public AuthProvider AuthProvider { get; set; }

		public string Instance { get; set; }
		public string ClientId { get; set; }
		public string Domain { get; set; }
		public string SignUpSignInPolicyId { get; set; }
		public string TenantId { get; set; }
		public string NameClaimType { get; set; }
		public List<string> Scopes { get; set; }
		public string RedirectUriMobile { get; set; }
		public string RedirectUriWeb { get; set; }
		public string Authority { get; set; }
	}
}
