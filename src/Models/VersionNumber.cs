/*
 * SQLite row holding a current number per version number type, with AutoSync and IsPrisaRa flags
 * and a nullable last-updated time.
 */
using System;
using DalvaNex.Client.Interfaces;
using SQLite;

namespace DalvaNex.Client.Models
{
    public class VersionNumber : IRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int VersionNumberTypeId { get; set; }
        public int CurrentNumber { get; set; }
        public bool AutoSync { get; set; }
        public bool IsPrisaRa { get; set; }
        public DateTime? LastUpdated { get; set; }
    }
}
