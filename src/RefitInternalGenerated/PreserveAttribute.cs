using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models.Authentication;
using DalvaNex.Client.Models.Common;
using DalvaNex.Client.Models.Info;
using DalvaNex.Client.Models.JobList;
using DalvaNex.Client.Models.NearbyAssets;
using DalvaNex.Client.Models.Notifications;
using DalvaNex.Client.Models.SystemInfo;
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using DalvaNex.Client.Models.Provisioning;
using DalvaNex.Client.Models;
using DalvaNex.Client.Models.CameraMetadata;
/* ReSharper disable once CheckNamespace */
namespace DalvaNex.Client.RefitInternalGenerated
{
    /// <summary>
    /// A marker for the linker: members carrying an attribute named Preserve are kept when unused
    /// code is stripped, so reflection-only types such as Refit models survive.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Struct)]
    internal sealed class PreserveAttribute: Attribute
    {
        /// <summary>
        /// When true, every member of the marked type is kept, not just the marked one.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;

        public PreserveAttribute() { }
    }
}
