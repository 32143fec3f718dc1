/*
 * Holds the soul persistence events and declares the operations a concrete manager must provide.
 * Each event is backed by a private delegate field through explicit add and remove accessors. Only
 * subclasses can fire an event, through the matching protected Notify method, which does nothing
 * when no handler is attached. Every operation returns void, so callers can learn outcomes only
 * through these events. Dispose forwards each call to DisposeInternal(true) and, unlike
 * AbstractFullyDisposable, keeps no disposed flag, so repeated calls each reach the subclass.
 */
using System;

namespace RennoVex.Internal.SytavanSoul.Persistence
{
    /// <summary>
    /// Base of the soul persistence managers: the events SoulControl listens to and the operations it asks for.
    /// Subclasses keep the soul (in the firmware, or in software) and raise the events through the Notify methods.
    /// </summary>
    internal abstract class AbstractSoulPersistenceManager : ISoulPersistenceManager, IDisposable
    {
        #region events

        /// <summary>
        /// Initialized carries no data, and a subclass raises it only by calling NotifyInitialized.
        /// </summary>
        public event SoulPersistenceManagerInitializedHandler Initialized
        {
            add { _initializedInvoker += value; }
            remove { _initializedInvoker -= value; }
        }

        private SoulPersistenceManagerInitializedHandler _initializedInvoker;

        /// <summary>
        /// The raw soul bytes given to NotifySoulReadFromPersistence reach handlers as the same
        /// array reference, with no length or content check here.
        /// </summary>
        public event SoulReadFromPersistenceHandler SoulReadFromPersistence
        {
            add { _soulReadFromPersistenceInvoker += value; }
            remove { _soulReadFromPersistenceInvoker -= value; }
        }

        private SoulReadFromPersistenceHandler _soulReadFromPersistenceInvoker;

        /// <summary>
        /// The written, modifiers and reset events report only a bool for success, with no detail
        /// on why a write failed.
        /// </summary>
        public event SoulWrittenToPersistenceHandler SoulWrittenToPersistence
        {
            add { _soulWrittenToPersistenceInvoker += value; }
            remove { _soulWrittenToPersistenceInvoker -= value; }
        }

        private SoulWrittenToPersistenceHandler _soulWrittenToPersistenceInvoker;

        public event SoulModifiersUpdatedHandler SoulModifiersUpdated
        {
            add { _soulModifiersUpdatedInvoker += value; }
            remove { _soulModifiersUpdatedInvoker -= value; }
        }

        private SoulModifiersUpdatedHandler _soulModifiersUpdatedInvoker;

        public event SoulResetHandler SoulReset
        {
            add { _soulResetInvoker += value; }
            remove { _soulResetInvoker -= value; }
        }

        private SoulResetHandler _soulResetInvoker;

        /// <summary>
        /// Both consumable events report the type and the count now available. A purchase also
        /// reports the cores remaining, as the same uint type used by the cores operations.
        /// </summary>
        public event SoulConsumableBoughtHandler SoulConsumableBought
        {
            add { _soulConsumableBoughtInvoker += value; }
            remove { _soulConsumableBoughtInvoker -= value; }
        }

        private SoulConsumableBoughtHandler _soulConsumableBoughtInvoker;

        public event SoulConsumableUsedHandler SoulConsumableUsed
        {
            add { _soulConsumableUsedInvoker += value; }
            remove { _soulConsumableUsedInvoker -= value; }
        }

        private SoulConsumableUsedHandler _soulConsumableUsedInvoker;

        /// <summary>
        /// SoulCoresUpdated reports the remaining cores only, not the amount added or spent.
        /// </summary>
        public event SoulCoresUpdatedHandler SoulCoresUpdated
        {
            add { _soulCoresUpdatedInvoker += value; }
            remove { _soulCoresUpdatedInvoker -= value; }
        }

        private SoulCoresUpdatedHandler _soulCoresUpdatedInvoker;

        /// <summary>
        /// Boost started and stopped carry no data. SoulBoostUpdated carries the remaining boost as
        /// a float, with no range fixed here.
        /// </summary>
        public event SoulBoostStartedHandler SoulBoostStarted
        {
            add { _soulBoostStartedInvoker += value; }
            remove { _soulBoostStartedInvoker -= value; }
        }

        private SoulBoostStartedHandler _soulBoostStartedInvoker;

        public event SoulBoostStoppedHandler SoulBoostStopped
        {
            add { _soulBoostStoppedInvoker += value; }
            remove { _soulBoostStoppedInvoker -= value; }
        }

        private SoulBoostStoppedHandler _soulBoostStoppedInvoker;

        public event SoulBoostUpdatedHandler SoulBoostUpdated
        {
            add { _soulBoostUpdatedInvoker += value; }
            remove { _soulBoostUpdatedInvoker -= value; }
        }

        private SoulBoostUpdatedHandler _soulBoostUpdatedInvoker;

        public event SoulExperienceUpdatedHandler SoulExperienceUpdated
        {
            add { _soulExperienceUpdatedInvoker += value; }
            remove { _soulExperienceUpdatedInvoker -= value; }
        }

        private SoulExperienceUpdatedHandler _soulExperienceUpdatedInvoker;

        public event SoulLevelUpdatedHandler SoulLevelUpdated
        {
            add { _soulLevelUpdatedInvoker += value; }
            remove { _soulLevelUpdatedInvoker -= value; }
        }

        private SoulLevelUpdatedHandler _soulLevelUpdatedInvoker;

        /// <summary>
        /// The attribute event passes the attribute as a raw byte rather than SoulAttributeType, so
        /// handlers that want the enum must cast it themselves.
        /// </summary>
        public event SoulAttributeUpdatedHandler SoulAttributeUpdated
        {
            add { _soulAttributeUpdatedInvoker += value; }
            remove { _soulAttributeUpdatedInvoker -= value; }
        }

        private SoulAttributeUpdatedHandler _soulAttributeUpdatedInvoker;

        #endregion events

        #region disposal

        /// <summary>
        /// Every call reaches the subclass with disposing true, because this class keeps no flag of
        /// its own to skip a second call.
        /// </summary>
        public void Dispose()
        {
            DisposeInternal(true);
        }

        protected abstract void DisposeInternal(bool disposing);

        #endregion disposal

        #region operations

        /// <summary>
        /// None of these operations return a result, so a caller that needs an outcome must
        /// subscribe to the events before calling.
        /// </summary>
        public abstract void Initialize();
        public abstract void ReadSoulFromPersistence();
        public abstract void WriteSoulToPersistence(byte[] rawSoul);
        public abstract void WriteModifiers(byte[] modifiers);
        public abstract void WriteSoulReset();
        public abstract void WriteAddCores(uint cores);
        public abstract void WriteSpendCores(uint cores);
        public abstract void WriteUseConsumable(SoulConsumable.ConsumableType consumableId);
        /// <summary>
        /// Each bank is a 64-bit ulong, and the whole array is handed to the subclass.
        /// </summary>
        public abstract void WriteSuperSecretFlagsBanks(ulong[] flagBanks);
        /// <summary>
        /// The amount is a byte, so at most 255 consumables can be bought in one call.
        /// </summary>
        public abstract void WriteBuyConsumable(SoulConsumable.ConsumableType consumableId, byte amount);
        public abstract void WriteStartBoost();
        public abstract void WriteStopBoost();
        public abstract void WriteRefillBoost();
        public abstract void WriteFreeRefillBoost();
        /// <summary>
        /// Experience is added in whole minutes as a uint, while SoulExperienceUpdated reports
        /// progress as a float percentage.
        /// </summary>
        public abstract void WriteAddExperienceMinutes(uint minutes);
        public abstract void WriteUpgradeAttribute(SoulAttribute.SoulAttributeType type);

        #endregion operations

        #region notifications

        protected void NotifyInitialized()
        {
            // Each Notify method tests its invoker for null before calling it, so firing with no
            // subscribers does nothing. Handlers run synchronously on the thread that calls
            // Notify.
            if (_initializedInvoker != null) _initializedInvoker();
        }

        protected void NotifySoulReadFromPersistence(byte[] rawSoul)
        {
            if (_soulReadFromPersistenceInvoker != null) _soulReadFromPersistenceInvoker(rawSoul);
        }

        protected void NotifySoulWrittenToPersistence(bool success)
        {
            if (_soulWrittenToPersistenceInvoker != null) _soulWrittenToPersistenceInvoker(success);
        }

        protected void NotifySoulModifiersUpdated(bool success)
        {
            if (_soulModifiersUpdatedInvoker != null) _soulModifiersUpdatedInvoker(success);
        }

        protected void NotifySoulReset(bool success)
        {
            if (_soulResetInvoker != null) _soulResetInvoker(success);
        }

        protected void NotifySoulConsumableBought(SoulConsumable.ConsumableType type, ushort available, uint coresRemaining)
        {
            if (_soulConsumableBoughtInvoker != null) _soulConsumableBoughtInvoker(type, available, coresRemaining);
        }

        protected void NotifySoulConsumableUsed(SoulConsumable.ConsumableType type, ushort available)
        {
            if (_soulConsumableUsedInvoker != null) _soulConsumableUsedInvoker(type, available);
        }

        protected void NotifySoulCoresUpdated(uint remainingCores)
        {
            if (_soulCoresUpdatedInvoker != null) _soulCoresUpdatedInvoker(remainingCores);
        }

        protected void NotifySoulBoostStarted()
        {
            if (_soulBoostStartedInvoker != null) _soulBoostStartedInvoker();
        }

        protected void NotifySoulBoostStopped()
        {
            if (_soulBoostStoppedInvoker != null) _soulBoostStoppedInvoker();
        }

        protected void NotifySoulBoostUpdated(float boostRemaining)
        {
            if (_soulBoostUpdatedInvoker != null) _soulBoostUpdatedInvoker(boostRemaining);
        }

        protected void NotifySoulExperienceUpdated(float currentExpPercentage)
        {
            if (_soulExperienceUpdatedInvoker != null) _soulExperienceUpdatedInvoker(currentExpPercentage);
        }

        /// <summary>
        /// The level and attribute points are both ushort values, and they are reported together in
        /// one event.
        /// </summary>
        protected void NotifySoulLevelUpdated(ushort currentLevel, ushort currentAttributePoints)
        {
            if (_soulLevelUpdatedInvoker != null) _soulLevelUpdatedInvoker(currentLevel, currentAttributePoints);
        }

        /// <summary>
        /// The attribute id is passed on unchecked, with no test that it names a defined
        /// SoulAttributeType.
        /// </summary>
        protected void NotifySoulAttributeUpdated(byte attributeId, ushort attributeLevel, ushort remainingAttributePoints)
        {
            if (_soulAttributeUpdatedInvoker != null) _soulAttributeUpdatedInvoker(attributeId, attributeLevel, remainingAttributePoints);
        }

        #endregion notifications
    }
}
