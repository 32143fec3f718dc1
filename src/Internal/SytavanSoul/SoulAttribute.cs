namespace RennoVex.Internal.SytavanSoul
{
    /// <summary>
    /// One of the robot's skills. Its skill level picks one of the four tuning values of the skill's modifier.
    /// </summary>
    public class SoulAttribute
    {
        public enum SoulAttributeType : byte
        {
            Speed = 0,
            Boost = 1,
            Brightness = 2,
            Cores = 3
        }

        internal SoulAttribute(SoulAttributeType type, ushort skillLevel)
        {
            Type = type;
            SkillLevel = skillLevel;
        }

        /// <summary>
        /// Which skill this is.
        /// </summary>
        public SoulAttributeType Type { get; private set; }

        /// <summary>
        /// The skill level, 0 up to the top tuning (3).
        /// </summary>
        public ushort SkillLevel { get; set; }
    }
}
