using System;

namespace Keza.Model
{
    public struct ToggleFormatFlag : IComparable
    {
        /// <summary>
        /// The counter is static and not thread-safe. It gives each flag a creation order used as
        /// the final tie-breaker.
        /// </summary>
        static int counter = 0;
        public static readonly ToggleFormatFlag Empty = new ToggleFormatFlag(ToggleFormatFlagType.Undefined, 0, false);

        public readonly ToggleFormatFlagType flag;
        public readonly int position;
        public readonly bool isTurningOn;
        public readonly string linkText; // For the url and image links, this is the text that is inside the [] bracket
        public readonly string resourceText; // This is the text inside the () bracket
        readonly int id;

        public ToggleFormatFlag(ToggleFormatFlagType flag, int position, bool isTurningOn, string linkText = null, string resourceText = null)
        {
            this.flag = flag;
            this.position = position;
            this.isTurningOn = isTurningOn;
            this.linkText = linkText;
            this.resourceText = resourceText;

            counter++;
            this.id = counter;
        }

        public int CompareTo(object obj)
        {
            // Flags are ordered by position, then by flag type value, then by creation order. The
            // subtractions assume the differences do not overflow int.
            var diff = position - ((ToggleFormatFlag)obj).position;
            if (diff != 0)
                return diff;

            diff = (int)flag - (int)((ToggleFormatFlag)obj).flag;
            if (diff != 0)
                return diff;

            // We include the id to ensure that can determine relative order
            // when inserting FlagSets. 
            return id - ((ToggleFormatFlag)obj).id;
        }
    }
}
