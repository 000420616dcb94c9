/*
 * Device registration shape whose JSON keys are fixed to the property names whatever the
 * serializer's naming settings.
 */
using Newtonsoft.Json;

namespace DalvaNex.Client.Models
{
	public class CloudDeviceModel
	{
		[JsonProperty("DeviceId")]
		public string DeviceId { get; set; }

		[JsonProperty("Platform")]
		public string Platform { get; set; }

		[JsonProperty("PushChannel")]
		public string PushChannel { get; set; }
	}
}
