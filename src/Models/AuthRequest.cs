/*
 * Email and password pair for a credential sign-in request.
 */
namespace DalvaNex.Client.Models
{
	public class AuthRequest
	{
		public string Email { get; set; }
		public string Password { get; set; }
	}
}
