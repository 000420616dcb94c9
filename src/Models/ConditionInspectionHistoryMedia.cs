/*
 * SQLite row holding one media item for an inspection record. The bytes are stored inline, and
 * both the inspection data id and the media id are indexed.
 */
using System;

using DalvaNex.Client.Interfaces;

using SQLite;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionHistoryMedia
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Indexed]
		public int InspectionDataId { get; set; }

		[Indexed]
		public int MediaId { get; set; }
		public string MediaHeader { get; set; }
		public string MediaDescription { get; set; }
		public DateTime? CreateDate { get; set; }
		public string LinkedId { get; set; }
		public byte[] Data { get; set; }
	}
}
