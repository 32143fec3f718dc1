/*
 * Sensor streaming bit masks, event delegates and two control contracts. ISoulControl exposes a
 * robot's soul progression (level, experience, attribute points, cores, consumables and boost),
 * with an event raised as each changes and setters for tuning values and flag banks.
 * IPersistentPageControl syncs persistent pages one at a time or in batches and reports ushort ids
 * through SyncPagesComplete.
 */
using System;

namespace RennoVex.Internal.Control
{
    [Flags]
    public enum DataStreaming : ulong
    {
        /// <summary>
        /// Each member is a contiguous run of bits: Location is bits 58–59, Velocity 55–56, Quat
        /// 60–63, Attitude 16–18, Accelerometer 13–15 and Gyrometer 10–12. None of the runs
        /// overlap, so members can be ORed together freely.
        /// </summary>
        Location = 0x03UL << 58,
        Velocity = 0x03UL << 55,
        /// <summary>
        /// Shifting an int literal is safe here because the result stays within bit 18. Location
        /// and Quat need the UL suffix, since an int shift masks its count to five bits, which
        /// would turn 58 into 26.
        /// </summary>
        Attitude = 0x07 << 16,
        Quat = 0x0FUL << 60,
        Accelerometer = 0x07 << 13,
        Gyrometer = 0x07 << 10
    }

    public delegate void ConsumableUpdatedHandler(
        IRobot robot,
        SytavanSoul.SoulConsumable soulConsumable
    );

    public delegate void LevelUpdatedHandler(IRobot robot, ushort currentLevel);

    public delegate void AttributeUpdatedHandler(
        IRobot robot,
        SytavanSoul.SoulAttribute attribute,
        bool success
    );

    public delegate void CoresUpdatedHandler(IRobot robot, uint cores);

    public delegate void SoulControlInitializedHandler(IRobot robot);

    public delegate void ExperienceUpdatedHander(IRobot robot, float experience);

    public delegate void BoostStartedHandler(IRobot robot);

    public delegate void BoostUpdatedHandler(IRobot robot, float boostRemaining);

    public delegate void BoostEndedHandler(IRobot robot);

    /// <summary>
    /// Unlike the other soul handlers, this one passes the ISoulControl rather than the robot,
    /// along with a success flag.
    /// </summary>
    public delegate void OverwritePersistentSoulWithWebSoulCompleteHandler(
        ISoulControl soulControl,
        bool success
    );

    public delegate void PersistentSoulResetHandler(IRobot robot);

    public interface ISoulControl
    {
        event SoulControlInitializedHandler Initialized;
        event OverwritePersistentSoulWithWebSoulCompleteHandler OverwritePersistentSoulWithWebSoulComplete;

        event PersistentSoulResetHandler PersistentSoulReset;
        event ExperienceUpdatedHander ExperienceUpdated;
        event LevelUpdatedHandler LevelUpdated;
        event AttributeUpdatedHandler AttributeUpdated;

        event ConsumableUpdatedHandler ConsumableUpdated;
        event CoresUpdatedHandler CoresUpdated;

        event BoostStartedHandler BoostStarted;
        event BoostUpdatedHandler BoostUpdated;
        event BoostEndedHandler BoostEnded;

        ushort CurrentLevel { get; }
        ushort AttributePoints { get; }
        float Experience { get; }

        uint Cores { get; set; }

        byte SupplyDropTokens { get; set; }
        byte LevelRewardsUnlocked { get; set; }

        bool Boosting { get; }
        float BoostRemaining { get; }

        ushort MaxSoulLevel { get; }

        /// <summary>
        /// Four 64-bit flag banks, giving 256 bits in all.
        /// </summary>
        ulong SuperSecretFlagsBank1 { get; set; }
        ulong SuperSecretFlagsBank2 { get; set; }
        ulong SuperSecretFlagsBank3 { get; set; }
        ulong SuperSecretFlagsBank4 { get; set; }

        byte[] BoostMacro { get; set; }

        float XpMultiplier { get; set; }
        float LevelingExponent { get; set; }
        float StartingXp { get; set; }
        float XpPerMinuteScalingFactor { get; set; }
        ushort StartingXPPerMinute { get; set; }
        ushort BoostRechargeTime { get; set; }

        void Initialize();
        void Reincarnate();
        void ResetSoul();
        bool CanSpendCores(uint cores);
        void AddExperienceMinutes(uint minutes);
        void UpgradeAttribute(SytavanSoul.SoulAttribute.SoulAttributeType attributeType);

        void BuyConsumable(SytavanSoul.SoulConsumable soulConsumable, byte amount);
        void UseConsumable(SytavanSoul.SoulConsumable soulConsumable);

        SytavanSoul.SoulAttribute GetAttribute(SytavanSoul.SoulAttribute.SoulAttributeType type);

        SytavanSoul.SoulConsumable GetConsumable(SytavanSoul.SoulConsumable.ConsumableType type);

        void StartBoost();

        void EndBoost();

        void RefillBoost();

        void FreeRefillBoost();
    }

    public interface IPersistentPageControl
    {
        event SyncPagesCompleteDelegate SyncPagesComplete;

        void SyncPage(Persistence.PersistentPage page);

        void SyncPages(Persistence.PersistentPage[] pages);
    }

    public delegate void SyncPagesCompleteDelegate(
        IRobot robot,
        ushort[] updatedIds
    );
}
