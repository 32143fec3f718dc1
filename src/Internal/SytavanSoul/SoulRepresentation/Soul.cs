using System;
using RennoVex.Internal.SytavanSoul;
using RennoVex.Utils;

namespace RennoVex.Internal.SytavanSoul.SoulRepresentation
{
    /// <summary>
    /// The robot's soul: the 400-byte layout of SoulFormatIndexConstants (big-endian) and the rules that change it.
    /// The software persistence manager and the simulated firmware both apply these rules.
    /// </summary>
    internal class Soul
    {
        public const int TuningCount = 4;
        public const int ConsumableCount = 8;
        public const int MaxLevel = (SoulFormatIndexConstants.BoostRegrowthRate - SoulFormatIndexConstants.AttributesPerLevel) / sizeof(ushort);

        private const int AttributeCount = 4;
        private const int BoostMacroLength = SoulFormatIndexConstants.BoostRefillCost - SoulFormatIndexConstants.BoostMacro;

        /// <summary>
        /// While boosting, the meter drains one unit per interval.
        /// </summary>
        public static readonly TimeSpan BoostDrainInterval = TimeSpan.FromMilliseconds(100);

        // keeps the slots this class does not model (mac address, shield bank, signatures, spare bytes)
        private readonly byte[] _rawSoul;
        private readonly SoulAttribute[] _attributes;
        private uint _robotXp;
        private ushort _numberOfCommits;

        public Soul(byte[] rawSoul)
        {
            _rawSoul = new byte[SoulFormatIndexConstants.SoulLength];
            Array.Copy(rawSoul, _rawSoul, Math.Min(rawSoul.Length, _rawSoul.Length));

            _numberOfCommits = BitUtils.ToUInt16(_rawSoul, SoulFormatIndexConstants.NumberOfCommits, false);
            _robotXp = BitUtils.ToUInt32(_rawSoul, SoulFormatIndexConstants.RobotXp, false);
            Cores = BitUtils.ToUInt32(_rawSoul, SoulFormatIndexConstants.Cores, false);
            RobotLevel = BitUtils.ToUInt16(_rawSoul, SoulFormatIndexConstants.RobotLevel, false);
            AttributePoints = BitUtils.ToUInt16(_rawSoul, SoulFormatIndexConstants.AttributePoints, false);
            BoostMeterLevel = BitUtils.ToUInt16(_rawSoul, SoulFormatIndexConstants.BoostMeterLevel, false);
            SuperSecretFlagsBank1 = BitUtils.ToUInt64(_rawSoul, SoulFormatIndexConstants.SuperSecretBitMask1, false);
            SuperSecretFlagsBank2 = BitUtils.ToUInt64(_rawSoul, SoulFormatIndexConstants.SuperSecretBitMask2, false);
            SuperSecretFlagsBank3 = BitUtils.ToUInt64(_rawSoul, SoulFormatIndexConstants.SuperSecretBitMask3, false);
            SuperSecretFlagsBank4 = BitUtils.ToUInt64(_rawSoul, SoulFormatIndexConstants.SuperSecretBitMask4, false);

            _attributes = new SoulAttribute[AttributeCount];
            for (int i = 0; i < AttributeCount; i++)
            {
                ushort skillLevel = BitUtils.ToUInt16(_rawSoul, SoulFormatIndexConstants.SpeedModifierSkillLevel + i * 2, false);
                _attributes[i] = new SoulAttribute((SoulAttribute.SoulAttributeType)i, skillLevel);
            }

            Modifiers = new SoulModifiers(
                GetAttribute(SoulAttribute.SoulAttributeType.Speed),
                GetAttribute(SoulAttribute.SoulAttributeType.Boost),
                GetAttribute(SoulAttribute.SoulAttributeType.Brightness),
                GetAttribute(SoulAttribute.SoulAttributeType.Cores));
            ReadModifiers();

            ushort[] availableCounts = new ushort[ConsumableCount];
            SoulModifiers.ReadUInt16s(_rawSoul, SoulFormatIndexConstants.AvailableConsumables, availableCounts);
            ConsumableManager = new SoulConsumableManager(availableCounts, Modifiers.ConsumablesMacroId);
        }

        /// <summary>
        /// A new soul: level 0, no xp, no cores, default modifiers and a full boost meter.
        /// </summary>
        public static Soul DefaultS2Soul
        {
            get
            {
                Soul soul = new Soul(new byte[SoulFormatIndexConstants.SoulLength]);
                soul.ResetModifierValues();
                soul.ResetConsumablesRetainAvailableCount();
                soul.BoostMeterLevel = soul.Modifiers.Boost.GetTuningAtCurrentSkillLevel();
                return soul;
            }
        }

        /// <summary>
        /// A default soul at the max level (the length of the AttributesPerLevel table).
        /// </summary>
        public static Soul MaxLevelSoul
        {
            get
            {
                Soul soul = DefaultS2Soul;
                soul.RobotLevel = MaxLevel;
                return soul;
            }
        }

        /// <summary>
        /// The 400 bytes of the soul.
        /// </summary>
        public byte[] RawSoul
        {
            get
            {
                byte[] raw = (byte[])_rawSoul.Clone();
                BitUtils.WriteUInt16(_numberOfCommits, raw, SoulFormatIndexConstants.NumberOfCommits);
                BitUtils.WriteUInt32(_robotXp, raw, SoulFormatIndexConstants.RobotXp);
                BitUtils.WriteUInt32(Cores, raw, SoulFormatIndexConstants.Cores);
                BitUtils.WriteUInt16(RobotLevel, raw, SoulFormatIndexConstants.RobotLevel);
                BitUtils.WriteUInt16(AttributePoints, raw, SoulFormatIndexConstants.AttributePoints);
                for (int i = 0; i < AttributeCount; i++)
                {
                    BitUtils.WriteUInt16(_attributes[i].SkillLevel, raw, SoulFormatIndexConstants.SpeedModifierSkillLevel + i * 2);
                }
                BitUtils.WriteUInt16(BoostMeterLevel, raw, SoulFormatIndexConstants.BoostMeterLevel);
                SoulModifiers.WriteUInt16s(ConsumableManager.GetAvailableCounts(), raw, SoulFormatIndexConstants.AvailableConsumables);
                BitUtils.WriteUInt64(SuperSecretFlagsBank1, raw, SoulFormatIndexConstants.SuperSecretBitMask1);
                BitUtils.WriteUInt64(SuperSecretFlagsBank2, raw, SoulFormatIndexConstants.SuperSecretBitMask2);
                BitUtils.WriteUInt64(SuperSecretFlagsBank3, raw, SoulFormatIndexConstants.SuperSecretBitMask3);
                BitUtils.WriteUInt64(SuperSecretFlagsBank4, raw, SoulFormatIndexConstants.SuperSecretBitMask4);
                Array.Clear(raw, SoulFormatIndexConstants.BoostMacro, BoostMacroLength);
                Array.Copy(BoostMacro, 0, raw, SoulFormatIndexConstants.BoostMacro, Math.Min(BoostMacro.Length, BoostMacroLength));
                Modifiers.Write(raw);
                return raw;
            }
        }

        public ushort RobotLevel { get; set; }

        public ushort AttributePoints { get; set; }

        public uint Cores { get; set; }

        public ushort BoostMeterLevel { get; set; }

        public ulong SuperSecretFlagsBank1 { get; set; }

        public ulong SuperSecretFlagsBank2 { get; set; }

        public ulong SuperSecretFlagsBank3 { get; set; }

        public ulong SuperSecretFlagsBank4 { get; set; }

        /// <summary>
        /// The macro run while boosting (at most 100 bytes are stored).
        /// </summary>
        public byte[] BoostMacro { get; set; }

        public SoulModifiers Modifiers { get; private set; }

        public SoulConsumableManager ConsumableManager { get; private set; }

        /// <summary>
        /// True when the stored modifiers are older than the ones this SDK writes.
        /// </summary>
        public bool ModifiersNeedUpdating
        {
            get { return Modifiers.Version < SoulModifiers.CurrentVersion; }
        }

        /// <summary>
        /// Progress to the next level, 0.0f - 1.0f.
        /// </summary>
        public float CurrentXpPercentage
        {
            get
            {
                double xpForNextLevel = XpForNextLevel;
                return xpForNextLevel > 0 ? (float)Math.Min(1.0, _robotXp / xpForNextLevel) : 0f;
            }
            set { _robotXp = (uint)Math.Round(value * XpForNextLevel); }
        }

        /// <summary>
        /// The boost meter as a fraction of a full meter, 0.0f - 1.0f.
        /// </summary>
        public float BoostRemaining
        {
            get
            {
                ushort full = Modifiers.Boost.GetTuningAtCurrentSkillLevel();
                return full > 0 ? (float)BoostMeterLevel / full : 0f;
            }
        }

        /// <summary>
        /// While not boosting, the meter regrows one unit per interval.
        /// </summary>
        public TimeSpan BoostRegrowthInterval
        {
            get { return TimeSpan.FromMilliseconds(Modifiers.Boost.RegrowthRate * 10); }
        }

        // experience: the xp needed for level L+1 is StartingXp * (L+1)^LevelingExponent
        private double XpForNextLevel
        {
            get { return Modifiers.StartingXp * Math.Pow(RobotLevel + 1, Modifiers.LevelingExponent); }
        }

        // experience: the xp per minute is StartingXpPerMinute * XpPerMinuteScalingFactor^L * XpMultiplier
        private double XpPerMinute
        {
            get { return Modifiers.StartingXpPerMinute * Math.Pow(Modifiers.XpPerMinuteScalingFactor, RobotLevel) * Modifiers.XpMultiplier; }
        }

        public SoulAttribute GetAttribute(SoulAttribute.SoulAttributeType type)
        {
            return _attributes[(int)type];
        }

        /// <summary>
        /// The modifiers part of the soul (bytes 128-399), as written with Set Soul Modifiers.
        /// </summary>
        public byte[] GetModifiersBytes()
        {
            byte[] modifiers = new byte[SoulFormatIndexConstants.SoulLength - SoulFormatIndexConstants.ModifiersStart];
            Array.Copy(RawSoul, SoulFormatIndexConstants.ModifiersStart, modifiers, 0, modifiers.Length);
            return modifiers;
        }

        /// <summary>
        /// Replaces the modifiers part of the soul with the bytes GetModifiersBytes gave.
        /// </summary>
        public void SetModifiersBytes(byte[] modifiers)
        {
            Array.Copy(modifiers, 0, _rawSoul, SoulFormatIndexConstants.ModifiersStart, Math.Min(modifiers.Length, _rawSoul.Length - SoulFormatIndexConstants.ModifiersStart));
            ReadModifiers();
            ResetConsumablesRetainAvailableCount();
        }

        public void ResetModifierValues()
        {
            Modifiers.SetDefaults();
        }

        /// <summary>
        /// Rebuilds the consumables from the modifiers (macro ids), keeping how many of each the player owns.
        /// </summary>
        public void ResetConsumablesRetainAvailableCount()
        {
            ConsumableManager = new SoulConsumableManager(ConsumableManager.GetAvailableCounts(), Modifiers.ConsumablesMacroId);
        }

        public void AddCommit()
        {
            _numberOfCommits++;
        }

        // cores: adding always works
        public void AddCores(uint cores)
        {
            Cores += cores;
        }

        // cores: only the cores that are there can be spent
        public bool TrySpendCores(uint cores)
        {
            if (Cores < cores)
            {
                return false;
            }
            Cores -= cores;
            return true;
        }

        // consumables: buying costs ConsumablesCost[id] * amount cores
        public bool TryBuyConsumable(SoulConsumable.ConsumableType type, byte amount)
        {
            if (!TrySpendCores((uint)Modifiers.ConsumablesCost[(int)type] * amount))
            {
                return false;
            }
            ConsumableManager.GetConsumable(type).AvailableCount += amount;
            return true;
        }

        // consumables: using one takes one, if there is one
        public bool TryUseConsumable(SoulConsumable.ConsumableType type)
        {
            SoulConsumable consumable = ConsumableManager.GetConsumable(type);
            if (consumable.AvailableCount == 0)
            {
                return false;
            }
            consumable.AvailableCount--;
            return true;
        }

        // skills: upgrading costs one attribute point and stops at the top tuning
        public bool TryUpgradeAttribute(SoulAttribute.SoulAttributeType type)
        {
            SoulAttribute attribute = GetAttribute(type);
            if (AttributePoints == 0 || attribute.SkillLevel >= TuningCount - 1)
            {
                return false;
            }
            attribute.SkillLevel++;
            AttributePoints--;
            return true;
        }

        /// <summary>
        /// Adds the xp of the given minutes and returns how many levels were gained.
        /// </summary>
        // experience: each level reached adds AttributesPerLevel[L] points; no xp is gained at the max level
        public int AddExperienceMinutes(uint minutes)
        {
            if (RobotLevel >= MaxLevel)
            {
                return 0;
            }

            double xp = _robotXp + minutes * XpPerMinute;
            int levelsGained = 0;
            while (RobotLevel < MaxLevel && xp >= XpForNextLevel)
            {
                xp -= XpForNextLevel;
                AttributePoints += Modifiers.AttributesPerLevel[RobotLevel];
                RobotLevel++;
                levelsGained++;
            }
            _robotXp = RobotLevel < MaxLevel ? (uint)xp : 0;
            return levelsGained;
        }

        // boost: while boosting, each step drains one unit until the meter is empty
        public bool TryDrainBoost()
        {
            if (BoostMeterLevel == 0)
            {
                return false;
            }
            BoostMeterLevel--;
            return true;
        }

        // boost: while not boosting, each step regrows one unit until the meter is full (the Boost tuning at the current skill level)
        public bool TryRegrowBoost()
        {
            if (BoostMeterLevel >= Modifiers.Boost.GetTuningAtCurrentSkillLevel())
            {
                return false;
            }
            BoostMeterLevel++;
            return true;
        }

        // boost: a refill fills the meter for BoostRefillCost cores
        public bool TryRefillBoost()
        {
            if (!TrySpendCores(Modifiers.BoostRefillCost))
            {
                return false;
            }
            FreeRefillBoost();
            return true;
        }

        // boost: a free refill fills the meter for nothing
        public void FreeRefillBoost()
        {
            BoostMeterLevel = Modifiers.Boost.GetTuningAtCurrentSkillLevel();
        }

        private void ReadModifiers()
        {
            Modifiers.Read(_rawSoul);
            BoostMacro = new byte[BoostMacroLength];
            Array.Copy(_rawSoul, SoulFormatIndexConstants.BoostMacro, BoostMacro, 0, BoostMacroLength);
        }
    }
}
