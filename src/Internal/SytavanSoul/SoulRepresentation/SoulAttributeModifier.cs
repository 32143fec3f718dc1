using RennoVex.Internal.SytavanSoul;

namespace RennoVex.Internal.SytavanSoul.SoulRepresentation
{
    /// <summary>
    /// The four tuning values of one skill; the skill's level picks the one in use.
    /// </summary>
    internal class SoulAttributeModifier
    {
        private readonly SoulAttribute _attribute;

        public SoulAttributeModifier(SoulAttribute attribute)
        {
            _attribute = attribute;
            Tunings = new ushort[Soul.TuningCount];
        }

        public ushort[] Tunings { get; private set; }

        /// <summary>
        /// For the meters (Boost, Cores): hundredths of a second to regrow one unit.
        /// </summary>
        public ushort RegrowthRate { get; set; }

        public ushort GetTuningAtCurrentSkillLevel()
        {
            return Tunings[_attribute.SkillLevel];
        }
    }
}
