using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	/// <summary>
	/// IMessage exposing TargetField as a public field rather than a property.
	/// </summary>
	public class ValidateCurrentPageMessage : IMessage
	{
		public ITextField TargetField;
    }
}
