/*
 * IMessage carrying a single CanRun flag, false unless set.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
	public class ChangeSyncTimerRunStatusMessage : IMessage
	{
		public bool CanRun { get; set; }
	}
}
