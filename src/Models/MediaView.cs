/*
 * Describes a media item: header, description, optional creation date, a linked id string and its
 * content as Base64 text.
 */
using System;

namespace DalvaNex.Client.Models
{
    public class MediaView
    {
        public int MediaId { get; set; }

        public string MediaHeader { get; set; }

        public string MediaDescription { get; set; }

        public DateTime? CreateDate { get; set; }

        public string LinkedId { get; set; }

        public string Base64String { get; set; }
    }
}
