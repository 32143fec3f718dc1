/*
 * How a soul is stored and changed. A provider exposes the current soul, and a persistence manager
 * offers void operations that read or write the raw soul, the modifiers and each game action, with
 * results coming back through one event per kind of change. Because results arrive only by event,
 * a caller must already be subscribed when it calls a method in order to see the outcome.
 * SoulFormatIndexConstants gives byte offsets into the raw soul, running up to SoulLength, which
 * is 400.
 */
using System;

using UnityEngine;

using RennoVex.Internal.SytavanSoul.SoulRepresentation;

namespace RennoVex.Internal.SytavanSoul
{
    internal interface ISoulProvider
    {
        SoulRepresentation.Soul Soul { get; }
    }

}

namespace RennoVex.Internal.SytavanSoul.Persistence
{
    internal interface ISoulPersistenceManager
    {
        event SoulPersistenceManagerInitializedHandler Initialized;
        event SoulReadFromPersistenceHandler SoulReadFromPersistence;
        event SoulWrittenToPersistenceHandler SoulWrittenToPersistence;
        event SoulModifiersUpdatedHandler SoulModifiersUpdated;
        event SoulResetHandler SoulReset;
        event SoulConsumableBoughtHandler SoulConsumableBought;
        event SoulConsumableUsedHandler SoulConsumableUsed;
        event SoulCoresUpdatedHandler SoulCoresUpdated;
        event SoulBoostStartedHandler SoulBoostStarted;
        event SoulBoostStoppedHandler SoulBoostStopped;
        event SoulBoostUpdatedHandler SoulBoostUpdated;
        event SoulExperienceUpdatedHandler SoulExperienceUpdated;
        event SoulLevelUpdatedHandler SoulLevelUpdated;
        event SoulAttributeUpdatedHandler SoulAttributeUpdated;

        void Initialize();
        void ReadSoulFromPersistence();
        void WriteSoulToPersistence(byte[] rawSoul);
        void WriteModifiers(byte[] modifiers);
        void WriteSoulReset();
        void WriteAddCores(UInt32 cores);
        void WriteSpendCores(UInt32 cores);
        void WriteUseConsumable(SoulConsumable.ConsumableType consumableId);
        void WriteSuperSecretFlagsBanks(UInt64[] flagBanks);
        void WriteBuyConsumable(SoulConsumable.ConsumableType consumableId, byte amount);
        void WriteStartBoost();
        void WriteStopBoost();
        void WriteRefillBoost();
        void WriteFreeRefillBoost();
        void WriteAddExperienceMinutes(UInt32 minutes);
        void WriteUpgradeAttribute(SoulAttribute.SoulAttributeType type);
    }

    internal delegate void SoulPersistenceManagerInitializedHandler();
    internal delegate void SoulReadFromPersistenceHandler(byte[] rawSoul);
    internal delegate void SoulModifiersUpdatedHandler(bool success);
    internal delegate void SoulWrittenToPersistenceHandler(bool success);
    internal delegate void SoulCoresUpdatedHandler(UInt32 remainingCores);
    internal delegate void SoulResetHandler(bool success);
    internal delegate void SoulConsumableBoughtHandler(
        SoulConsumable.ConsumableType updatedType,
        UInt16 available,
        UInt32 coresRemaining);
    internal delegate void SoulConsumableUsedHandler(
        SoulConsumable.ConsumableType updatedType,
        UInt16 available);
    /// <summary>
    /// Experience arrives as a float named as a percentage, not as a raw point count.
    /// </summary>
    internal delegate void SoulExperienceUpdatedHandler(float currentExpPercentage);
    internal delegate void SoulLevelUpdatedHandler(UInt16 currentLevel, UInt16 currentAttributePoints);
    internal delegate void SoulAttributeUpdatedHandler(byte attributeId, UInt16 attributeLevel, UInt16 remainingAttributePoints);
    internal delegate void SoulBoostStartedHandler();
    internal delegate void SoulBoostStoppedHandler();
    internal delegate void SoulBoostUpdatedHandler(float boostRemaining);
}

namespace RennoVex.Internal.SytavanSoul.SoulRepresentation
{
    using System;

    internal static class SoulFormatIndexConstants
    {
        /// <summary>
        /// Offsets up to AvailableConsumables each chain from the previous field's start plus its
        /// size: Version 0, NumberOfCommits 2, RobotXp 4, Cores 8, MacAddress 12, RobotLevel 20 and
        /// AttributePoints 22. After these come two-byte skill levels from 24 to 34, then
        /// AvailableConsumables at 36.
        /// </summary>
        public const int Version = 0x00;
        public const int NumberOfCommits = Version + sizeof(UInt16);
        public const int RobotXp = NumberOfCommits + sizeof(UInt16);
        public const int Cores = RobotXp + sizeof(UInt32);
        public const int MacAddress = Cores + sizeof(UInt32);
        public const int RobotLevel = MacAddress + sizeof(UInt64);
        public const int AttributePoints = RobotLevel + sizeof(UInt16);
        public const int SpeedModifierSkillLevel = AttributePoints + sizeof(UInt16);
        public const int BoostModifierSkillLevel = SpeedModifierSkillLevel + sizeof(UInt16);
        public const int BrightnessModifierSkillLevel = BoostModifierSkillLevel + sizeof(UInt16);
        public const int CoresModifierSkillLevel = BrightnessModifierSkillLevel + sizeof(UInt16);
        public const int ShieldBankLevel = CoresModifierSkillLevel + sizeof(UInt16);
        public const int BoostMeterLevel = ShieldBankLevel + sizeof(UInt16);
        public const int AvailableConsumables = BoostMeterLevel + sizeof(UInt16);

        /// <summary>
        /// AvailableConsumables reserves eight UInt16 slots, or 16 bytes, so the four 8-byte masks
        /// sit at 52, 60, 68 and 76, ending at 84.
        /// </summary>
        public const int SuperSecretBitMask1 = AvailableConsumables + (sizeof(UInt16) * 8);
        public const int SuperSecretBitMask2 = SuperSecretBitMask1 + sizeof(UInt64);
        public const int SuperSecretBitMask3 = SuperSecretBitMask2 + sizeof(UInt64);
        public const int SuperSecretBitMask4 = SuperSecretBitMask3 + sizeof(UInt64);
        /// <summary>
        /// From here on, most offsets are literals rather than chained values, so moving an earlier
        /// field does not shift them. Offset 126 leaves two bytes before ModifiersStart at 128.
        /// </summary>
        public const int SsbSignatureCheck = 126;

        /// <summary>
        /// ModifiersStart and ModifiersVersion share offset 128.
        /// </summary>
        public const int ModifiersStart = 128;
        public const int ModifiersVersion = 128;
        public const int ConsumablesCost = 130;

        /// <summary>
        /// BoostMacro at 154 leaves 100 bytes before BoostRefillCost at 254.
        /// </summary>
        public const int ConsumablesMacroId = 146;
        public const int BoostMacro = 154;

        public const int BoostRefillCost = 254;
        public const int CoresRefillCost = 256;
        public const int StartingXpPerMinute = 258;
        /// <summary>
        /// This value is chained: 258 + 2 gives 260, which leaves two bytes before StartingXp at
        /// 262.
        /// </summary>
        public const int XpPerMinuteScalingFactor = StartingXpPerMinute + sizeof(UInt16);
        public const int StartingXp = 262;
        public const int LevelingExponent = 264;

        /// <summary>
        /// Tuning offsets are 8 bytes apart (266, 274, 282, 290), and CoresTuning leaves 16 bytes
        /// before CostsToUnlockLevel at 306.
        /// </summary>
        public const int BoostTuning = 266;
        public const int BrightnessTuning = 274;
        public const int SpeedTuning = 282;
        public const int CoresTuning = 290;

        public const int CostsToUnlockLevel = 306;

        public const int AttributesPerLevel = 314;

        public const int BoostRegrowthRate = 354;
        /// <summary>
        /// Chained to 356, two bytes after BoostRegrowthRate.
        /// </summary>
        public const int CoresRegrowthRate = BoostRegrowthRate + sizeof(UInt16);
        public const int SsbModifiersSignatureCheck = 398;

        /// <summary>
        /// SsbModifiersSignatureCheck at 398 leaves exactly two bytes before this total length of
        /// 400.
        /// </summary>
        public const int SoulLength = 400;
    }
}
