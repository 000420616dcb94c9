/*
 * In-memory media view built either from a stored row or from a MediaView plus the owning
 * inspection data id. There is no parameterless constructor.
 */
using System;

using SQLite;

namespace DalvaNex.Client.Models
{
	public class ConditionInspectionHistoryMediaView
	{
		public ConditionInspectionHistoryMediaView(ConditionInspectionHistoryMedia r)
		{
			InspectionDataId = r.InspectionDataId;
			MediaId = r.MediaId;
			MediaHeader = r.MediaHeader;
			MediaDescription = r.MediaDescription;
			CreateDate = r.CreateDate;
			LinkedId = r.LinkedId;
			// Shares the same byte array reference as the row; the bytes are not copied.
			Data = r.Data;
		}

		public ConditionInspectionHistoryMediaView(MediaView v, int inspectionDataId)
		{
			InspectionDataId = inspectionDataId;
			MediaId = v.MediaId;
			MediaHeader = v.MediaHeader;
			MediaDescription = v.MediaDescription;
			CreateDate = v.CreateDate;
			LinkedId = v.LinkedId;
			// A null Base64String gives null Data. Text that is not valid base64 makes
			// Convert.FromBase64String throw a FormatException.
			Data = v.Base64String == null ? null : Convert.FromBase64String(v.Base64String);
		}
		public int InspectionDataId { get; set; }
		public int MediaId { get; set; }
		public string MediaHeader { get; set; }
		public string MediaDescription { get; set; }
		public DateTime? CreateDate { get; set; }
		public string LinkedId { get; set; }
		public byte[] Data { get; set; }
	}
}
