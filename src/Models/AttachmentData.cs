/*
 * Pairs a file name with the file's raw bytes held in memory.
 */
namespace DalvaNex.Client.Models
{
	public class AttachmentData
	{
        public string FileName { get; set; }

        public byte[] FileData { get; set; }
	}
}
