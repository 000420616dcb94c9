using Xamarin.Forms;

namespace DalvaNex.Client.Effects
{
    public abstract class EffectBase : RoutingEffect
    {
        //Effect Group Name that comes your classname ono the head!..ex: [DalvaNex.EffectName]
        public const string GroupName = "DalvaNex";

        /// <summary>
        /// The effect id is handed to RoutingEffect, which resolves it as group and effect name.
        /// </summary>
        public EffectBase(string effectId) : base(effectId)
        {
        }
    }
}
