/*
 * Pairs raw document bytes with a DocumentType value that describes them.
 */
using System;
using DalvaNex.Client.Enums;

namespace DalvaNex.Client.Models
{
    public class DocumentData
    {
        public DocumentType Type { get; set; }
        public byte[] Data { get; set; }
    }
}
