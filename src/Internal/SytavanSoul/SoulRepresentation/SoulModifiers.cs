/*
 * Reads and writes the tunable soul fields at the offsets in SoulFormatIndexConstants, using
 * big-endian ushorts. Soul creates one instance over its four attributes, then calls Read when
 * loading bytes, Write when producing RawSoul, and SetDefaults for a new soul. The two float
 * fields XpPerMinuteScalingFactor and LevelingExponent are stored as hundredths, while StartingXp
 * is stored as a rounded whole number. XpMultiplier never reaches the bytes.
 */
using System;
using RennoVex.Internal.SytavanSoul;
using RennoVex.Utils;

namespace RennoVex.Internal.SytavanSoul.SoulRepresentation
{
    /// <summary>
    /// The tunable part of the soul (bytes 128-399 of the layout, less the boost macro): costs, the experience
    /// curve and the skill tunings.
    /// </summary>
    internal class SoulModifiers
    {
        /// <summary>
        /// The modifiers version this SDK writes; stored modifiers older than this need updating.
        /// </summary>
        public const ushort CurrentVersion = 1;

        /// <summary>
        /// Scale for the two fixed-point fields: 1.5f is stored as 150, and 150 is read back as
        /// 1.5f.
        /// </summary>
        private const float FixedPointScale = 100f;

        /// <summary>
        /// The arrays are sized here and stay all zeros until Read or SetDefaults fills them.
        /// XpMultiplier starts at 1 because Read never sets it.
        /// </summary>
        public SoulModifiers(SoulAttribute speed, SoulAttribute boost, SoulAttribute brightness, SoulAttribute cores)
        {
            Speed = new SoulAttributeModifier(speed);
            Boost = new SoulAttributeModifier(boost);
            Brightness = new SoulAttributeModifier(brightness);
            Cores = new SoulAttributeModifier(cores);
            ConsumablesCost = new ushort[Soul.ConsumableCount];
            ConsumablesMacroId = new byte[Soul.ConsumableCount];
            CostsToUnlockLevel = new ushort[Soul.TuningCount];
            // Sized by Soul.MaxLevel, so AddExperienceMinutes can index it with any level below
            // the max.
            AttributesPerLevel = new ushort[Soul.MaxLevel];
            XpMultiplier = 1f;
        }

        /// <summary>
        /// Soul compares this with CurrentVersion to decide ModifiersNeedUpdating.
        /// </summary>
        public ushort Version { get; set; }

        public ushort[] ConsumablesCost { get; private set; }

        public byte[] ConsumablesMacroId { get; private set; }

        public ushort BoostRefillCost { get; set; }

        public ushort CoresRefillCost { get; set; }

        public ushort StartingXpPerMinute { get; set; }

        public float XpPerMinuteScalingFactor { get; set; }

        public float StartingXp { get; set; }

        public float LevelingExponent { get; set; }

        /// <summary>
        /// Not stored in the soul; 1 unless the game sets it.
        /// </summary>
        public float XpMultiplier { get; set; }

        public SoulAttributeModifier Speed { get; private set; }

        public SoulAttributeModifier Boost { get; private set; }

        public SoulAttributeModifier Brightness { get; private set; }

        public SoulAttributeModifier Cores { get; private set; }

        public ushort[] CostsToUnlockLevel { get; private set; }

        /// <summary>
        /// Attribute points gained on reaching each level; its length is the max level.
        /// </summary>
        public ushort[] AttributesPerLevel { get; private set; }

        /// <summary>
        /// Setting Version to CurrentVersion here makes ModifiersNeedUpdating false for a defaulted
        /// soul.
        /// </summary>
        public void SetDefaults()
        {
            Version = CurrentVersion;
            // Indexed by ConsumableType, so Shield costs 10 and Rage costs 30. Buying 3 Spin costs
            // 5 * 3 = 15 cores.
            ushort[] costs = { 10, 10, 15, 20, 20, 5, 25, 30 };
            for (int i = 0; i < Soul.ConsumableCount; i++)
            {
                ConsumablesCost[i] = costs[i];
                // Slots 0-7 get macro ids 240 to 247.
                ConsumablesMacroId[i] = (byte)(240 + i);
            }
            BoostRefillCost = 20;
            CoresRefillCost = 20;
            StartingXpPerMinute = 20;
            XpPerMinuteScalingFactor = 1.1f;
            StartingXp = 100f;
            LevelingExponent = 1.5f;
            XpMultiplier = 1f;
            // Each row lists the tunings for skill levels 0 to 3. A Boost skill of 2 therefore
            // gives a full meter of 100.
            SetTunings(Speed, 160, 192, 224, 255);
            SetTunings(Boost, 50, 75, 100, 125);
            SetTunings(Brightness, 128, 170, 212, 255);
            SetTunings(Cores, 1, 2, 3, 4);
            // Soul multiplies RegrowthRate by 10 ms, so 50 regrows one boost unit every 500 ms.
            Boost.RegrowthRate = 50;
            Cores.RegrowthRate = 100;
            // Level 0 costs nothing to unlock, and each higher tuning level costs 1.
            CostsToUnlockLevel[0] = 0;
            for (int i = 1; i < Soul.TuningCount; i++)
            {
                CostsToUnlockLevel[i] = 1;
            }
            // One attribute point is granted for every level reached.
            for (int i = 0; i < Soul.MaxLevel; i++)
            {
                AttributesPerLevel[i] = 1;
            }
        }

        /// <summary>
        /// Reads every stored field except the boost macro, which Soul copies itself, and it leaves
        /// XpMultiplier as it was.
        /// </summary>
        public void Read(byte[] raw)
        {
            Version = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.ModifiersVersion, false);
            for (int i = 0; i < Soul.ConsumableCount; i++)
            {
                ConsumablesCost[i] = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.ConsumablesCost + i * 2, false);
                ConsumablesMacroId[i] = raw[SoulFormatIndexConstants.ConsumablesMacroId + i];
            }
            BoostRefillCost = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.BoostRefillCost, false);
            CoresRefillCost = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.CoresRefillCost, false);
            StartingXpPerMinute = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.StartingXpPerMinute, false);
            // fixed point: stored as hundredths
            XpPerMinuteScalingFactor = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.XpPerMinuteScalingFactor, false) / FixedPointScale;
            // StartingXp is stored unscaled, so only whole numbers survive a write and read.
            StartingXp = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.StartingXp, false);
            // fixed point: stored as hundredths
            LevelingExponent = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.LevelingExponent, false) / FixedPointScale;
            ReadUInt16s(raw, SoulFormatIndexConstants.SpeedTuning, Speed.Tunings);
            ReadUInt16s(raw, SoulFormatIndexConstants.BoostTuning, Boost.Tunings);
            ReadUInt16s(raw, SoulFormatIndexConstants.BrightnessTuning, Brightness.Tunings);
            ReadUInt16s(raw, SoulFormatIndexConstants.CoresTuning, Cores.Tunings);
            ReadUInt16s(raw, SoulFormatIndexConstants.CostsToUnlockLevel, CostsToUnlockLevel);
            ReadUInt16s(raw, SoulFormatIndexConstants.AttributesPerLevel, AttributesPerLevel);
            Boost.RegrowthRate = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.BoostRegrowthRate, false);
            Cores.RegrowthRate = BitUtils.ToUInt16(raw, SoulFormatIndexConstants.CoresRegrowthRate, false);
        }

        /// <summary>
        /// Writes to the same offsets Read uses, so Read(Write) reproduces each field apart from
        /// the rounding of the floats.
        /// </summary>
        public void Write(byte[] raw)
        {
            BitUtils.WriteUInt16(Version, raw, SoulFormatIndexConstants.ModifiersVersion);
            for (int i = 0; i < Soul.ConsumableCount; i++)
            {
                BitUtils.WriteUInt16(ConsumablesCost[i], raw, SoulFormatIndexConstants.ConsumablesCost + i * 2);
                raw[SoulFormatIndexConstants.ConsumablesMacroId + i] = ConsumablesMacroId[i];
            }
            BitUtils.WriteUInt16(BoostRefillCost, raw, SoulFormatIndexConstants.BoostRefillCost);
            BitUtils.WriteUInt16(CoresRefillCost, raw, SoulFormatIndexConstants.CoresRefillCost);
            BitUtils.WriteUInt16(StartingXpPerMinute, raw, SoulFormatIndexConstants.StartingXpPerMinute);
            // 1.1f * 100 is slightly above 110, and rounding stores exactly 110.
            BitUtils.WriteUInt16((ushort)Math.Round(XpPerMinuteScalingFactor * FixedPointScale), raw, SoulFormatIndexConstants.XpPerMinuteScalingFactor);
            BitUtils.WriteUInt16((ushort)Math.Round(StartingXp), raw, SoulFormatIndexConstants.StartingXp);
            BitUtils.WriteUInt16((ushort)Math.Round(LevelingExponent * FixedPointScale), raw, SoulFormatIndexConstants.LevelingExponent);
            WriteUInt16s(Speed.Tunings, raw, SoulFormatIndexConstants.SpeedTuning);
            WriteUInt16s(Boost.Tunings, raw, SoulFormatIndexConstants.BoostTuning);
            WriteUInt16s(Brightness.Tunings, raw, SoulFormatIndexConstants.BrightnessTuning);
            WriteUInt16s(Cores.Tunings, raw, SoulFormatIndexConstants.CoresTuning);
            WriteUInt16s(CostsToUnlockLevel, raw, SoulFormatIndexConstants.CostsToUnlockLevel);
            WriteUInt16s(AttributesPerLevel, raw, SoulFormatIndexConstants.AttributesPerLevel);
            BitUtils.WriteUInt16(Boost.RegrowthRate, raw, SoulFormatIndexConstants.BoostRegrowthRate);
            BitUtils.WriteUInt16(Cores.RegrowthRate, raw, SoulFormatIndexConstants.CoresRegrowthRate);
        }

        /// <summary>
        /// Fills exactly four slots, matching Soul.TuningCount.
        /// </summary>
        private static void SetTunings(SoulAttributeModifier modifier, ushort level0, ushort level1, ushort level2, ushort level3)
        {
            modifier.Tunings[0] = level0;
            modifier.Tunings[1] = level1;
            modifier.Tunings[2] = level2;
            modifier.Tunings[3] = level3;
        }

        /// <summary>
        /// The array length decides how many consecutive two-byte values are read. Soul also uses
        /// this helper for the consumable counts.
        /// </summary>
        internal static void ReadUInt16s(byte[] raw, int offset, ushort[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BitUtils.ToUInt16(raw, offset + i * 2, false);
            }
        }

        /// <summary>
        /// Mirror of ReadUInt16s: writes values.Length big-endian ushorts starting at offset.
        /// </summary>
        internal static void WriteUInt16s(ushort[] values, byte[] raw, int offset)
        {
            for (int i = 0; i < values.Length; i++)
            {
                BitUtils.WriteUInt16(values[i], raw, offset + i * 2);
            }
        }
    }
}
