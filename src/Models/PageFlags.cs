/*
 * Tracks tri-state page flags. _mask records which flags have been given a value and _bits holds
 * that value, so a flag with no value falls back to the default the caller passes in.
 */
namespace DalvaNex.Client.Models
{
    using DalvaNex.Client.Enums;

    public class PageFlags
    {
        PageFlagType _mask;
        PageFlagType _bits;

        public bool HasFlag(PageFlagType type)
        {
            return (_mask & type) == type;
        }


        public void ClearFlag(PageFlagType type)
        {
            _mask &= ~(type);
            _bits &= ~(type);
        }

        /// <summary>
        /// For example, after SetBit(A, false), GetBit(A, true) returns false; after ClearFlag(A),
        /// it returns true. A combined type needs all of its bits present.
        /// </summary>
        public bool GetBit(PageFlagType type, bool defaultValue)
        {
            if ((this._mask & type) == type)
            {
                return (_bits & type) == type;
            }
            else
            {
                return defaultValue;
            }
        }
        public void SetBit(PageFlagType type, bool value)
        {
            _mask |= type;
            if (value)
            {
                _bits |= type;
            }
            else
            {
                _bits &= ~(type);
            }
        }
        public bool IsBitSet(PageFlagType type)
        {
            return (_bits & type) == type;
        }

    }
}
