/*
 * Declares an attribute that carries two bool flags and has no behaviour of its own. It can be
 * applied to almost any member kind, and the Xamarin linker recognises attributes with this name
 * as marking code to keep.
 */
using DalvaNex.Client.Interfaces;
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using DalvaNex.Client.Models;
/* ReSharper disable once CheckNamespace */
namespace DalvaNex.Client.RefitInternalGenerated
{
    [ExcludeFromCodeCoverage]
    [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Struct)]
    internal sealed class PreserveAttribute: Attribute
    {
        /// <summary>
        /// Set through named arguments, for example [Preserve(AllMembers = true)], because the
        /// constructor takes no parameters.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;

        public PreserveAttribute() { }
    }
}
