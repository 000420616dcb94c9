/*
 * A media item tied to a works request comes in two forms. DefectInspectionHistoryMedia is the
 * SQLite row, indexed on WorksRequestNumber and MediaId. DefectInspectionHistoryMediaView is a
 * copy built either from that row or from a MediaView plus a works request number. Only the second
 * path changes the data's form, turning Base64 text into the byte array held in Data.
 */
using System;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class DefectInspectionHistoryMedia
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed] public string WorksRequestNumber { get; set; }
        [Indexed] public int MediaId { get; set; }
        public string MediaHeader { get; set; }
        public string MediaDescription { get; set; }
        public DateTime? CreateDate { get; set; }
        public string LinkedId { get; set; }
        public byte[] Data { get; set; }
    }

    public class DefectInspectionHistoryMediaView
    {
        /// <summary>
        /// Assigns the row's Data array itself, so the view and the row share the same bytes.
        /// </summary>
        public DefectInspectionHistoryMediaView(DefectInspectionHistoryMedia r)
        {
            WorksRequestNumber = r.WorksRequestNumber;
            MediaId = r.MediaId;
            MediaHeader = r.MediaHeader;
            MediaDescription = r.MediaDescription;
            CreateDate = r.CreateDate;
            LinkedId = r.LinkedId;
            Data = r.Data;
        }

        /// <summary>
        /// The works request number comes from the caller, not from v. A null Base64String leaves
        /// Data null, and text that is not valid Base64 makes Convert.FromBase64String throw
        /// FormatException.
        /// </summary>
        public DefectInspectionHistoryMediaView(MediaView v, string worksRequestNumber)
        {
            WorksRequestNumber = worksRequestNumber;
            MediaId = v.MediaId;
            MediaHeader = v.MediaHeader;
            MediaDescription = v.MediaDescription;
            CreateDate = v.CreateDate;
            LinkedId = v.LinkedId;
            Data = v.Base64String != null ? Convert.FromBase64String(v.Base64String) : null;
        }

        public string WorksRequestNumber { get; set; }
        public int MediaId { get; set; }
        public string MediaHeader { get; set; }
        public string MediaDescription { get; set; }
        public DateTime? CreateDate { get; set; }
        public string LinkedId { get; set; }
        public byte[] Data { get; set; }
    }

}
