using System;
using RennoVex.Commands;
using RennoVex.Internal.Macros;
using RennoVex.Internal.Persistence;
using RennoVex.Internal.SytavanSoul;
using RennoVex.Internal.SytavanSoul.Persistence;
using RennoVex.Internal.SytavanSoul.SoulRepresentation;
using RennoVex.Internal.Version;
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
    /// <summary>
    /// Contains all methods that allow communication with the soul persistency and the robot.
    /// </summary>
    internal class SoulControl : AbstractFullyDisposable, ISoulControl, ISoulProvider
    {
        private readonly IRobot _robot;
        private readonly SoulWebReader _soulWebReader;
        private readonly SoulWebWriter _soulWebWriter;
        private readonly MonoBehaviourTimer _saveSoulToWebTimer;

        private readonly ISoulPersistenceManager _soulPersistenceManager;

        /// <summary>
        /// True from Initialize until FinishInitialization. It decides what a completed modifiers
        /// write leads to.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// The macro slot on the robot that SaveBoostMacro always writes the boost macro to.
        /// </summary>
        private const byte MacroIdBoostDefaultRideMacro = 253;

        private readonly static byte[] EnableAsyncSsb = new byte[] { 0x01 };
        /// <summary>
        /// The macro version reset command is sent with a null payload.
        /// </summary>
        private readonly static byte[] ResetMacroVersionPersistence = null;
        private readonly static DeviceCommandId EnableAsyncSsbDci = new DeviceCommandId(DeviceId.Sytavan, 0x4F);
        private readonly static DeviceCommandId ResetMacroVersionPersistenceDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.InitMacroExecutive);
        /// <summary>
        /// Interval between periodic uploads of the raw soul to the web service.
        /// </summary>
        private readonly static TimeSpan SaveSoulToWebTime = TimeSpan.FromMinutes(5.0);

        #region callbacks

        public event SoulControlInitializedHandler Initialized
        {
            add { _initializedInvoker += value; }
            remove { _initializedInvoker -= value; }
        }

        private SoulControlInitializedHandler _initializedInvoker;

        public event OverwritePersistentSoulWithWebSoulCompleteHandler OverwritePersistentSoulWithWebSoulComplete
        {
            add { _overwritePersistentSoulWithWebSoulCompleteInvoker += value; }
            remove { _overwritePersistentSoulWithWebSoulCompleteInvoker -= value; }
        }

        private OverwritePersistentSoulWithWebSoulCompleteHandler _overwritePersistentSoulWithWebSoulCompleteInvoker;

        public event PersistentSoulResetHandler PersistentSoulReset
        {
            add { _persistentSoulResetInvoker += value; }
            remove { _persistentSoulResetInvoker -= value; }
        }

        private PersistentSoulResetHandler _persistentSoulResetInvoker;

        public event ConsumableUpdatedHandler ConsumableUpdated
        {
            add { _consumableUpdatedInvoker += value; }
            remove { _consumableUpdatedInvoker -= value; }
        }

        private ConsumableUpdatedHandler _consumableUpdatedInvoker;

        public event BoostStartedHandler BoostStarted
        {
            add { _boostStartedInvoker += value; }
            remove { _boostStartedInvoker -= value; }
        }

        private BoostStartedHandler _boostStartedInvoker;

        public event BoostUpdatedHandler BoostUpdated
        {
            add { _boostUpdatedInvoker += value; }
            remove { _boostUpdatedInvoker -= value; }
        }

        private BoostUpdatedHandler _boostUpdatedInvoker;

        public event BoostEndedHandler BoostEnded
        {
            add { _boostEndedInvoker += value; }
            remove { _boostEndedInvoker -= value; }
        }

        private BoostEndedHandler _boostEndedInvoker;

        public event ExperienceUpdatedHander ExperienceUpdated
        {
            add { _experienceUpdatedInvoker += value; }
            remove { _experienceUpdatedInvoker -= value; }
        }

        private ExperienceUpdatedHander _experienceUpdatedInvoker;

        public event LevelUpdatedHandler LevelUpdated
        {
            add { _levelUpdatedInvoker += value; }
            remove { _levelUpdatedInvoker -= value; }
        }

        private LevelUpdatedHandler _levelUpdatedInvoker;

        public event AttributeUpdatedHandler AttributeUpdated
        {
            add { _attributeUpdatedInvoker += value; }
            remove { _attributeUpdatedInvoker -= value; }
        }

        private AttributeUpdatedHandler _attributeUpdatedInvoker;

        public event CoresUpdatedHandler CoresUpdated
        {
            add { _coresUpdatedInvoker += value; }
            remove { _coresUpdatedInvoker -= value; }
        }

        private CoresUpdatedHandler _coresUpdatedInvoker;

        #endregion callbacks

        #region constructors

        public SoulControl(IRobot robot, ISoulPersistenceManager persistenceManager)
        {
            _robot = robot;
            _soulPersistenceManager = persistenceManager;

            // Set up subscriptions to events coming from persistence manager
            _soulPersistenceManager.SoulBoostStarted += SoulPersistenceManager_SoulBoostStarted;
            _soulPersistenceManager.SoulBoostStopped += SoulPersistenceManager_SoulBoostStopped;
            _soulPersistenceManager.SoulBoostUpdated += SoulPersistenceManager_SoulBoostUpdated;
            _soulPersistenceManager.SoulCoresUpdated += SoulPersistenceManager_SoulCoresUpdated;
            _soulPersistenceManager.SoulConsumableUsed += SoulPersistenceManager_SoulConsumableUsed;
            _soulPersistenceManager.SoulConsumableBought += SoulPersistenceManager_SoulConsumableBought;
            _soulPersistenceManager.SoulExperienceUpdated += SoulPersistenceManager_SoulExperienceUpdated;
            _soulPersistenceManager.SoulLevelUpdated += SoulPersistenceManager_SoulLevelUpdated;
            _soulPersistenceManager.SoulAttributeUpdated += SoulPersistenceManager_SoulAttributeUpdated;
            _soulPersistenceManager.SoulWrittenToPersistence += SoulPersistenceManager_SoulWrittenToPersistence_AddCommit;

            // web
            _soulWebReader = new SoulWebReader(robot);
            _soulWebWriter = new SoulWebWriter(robot);

            // Created here but started only after the soul has been read.
            _saveSoulToWebTimer = MonoBehaviourTimer.Create(SaveSoulToWebTime, true);
        }

        #endregion constructors

        #region AbstractFullyDisposable methods
        /// <summary>
        /// Unsubscribes from the persistence manager before clearing this object's invokers. This
        /// keeps late persistence callbacks from reaching outside subscribers. The persistence
        /// manager is owned and disposed here, so it must derive from
        /// AbstractSoulPersistenceManager, or the cast throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribe to events
            _soulPersistenceManager.SoulBoostStarted -= SoulPersistenceManager_SoulBoostStarted;
            _soulPersistenceManager.SoulBoostStopped -= SoulPersistenceManager_SoulBoostStopped;
            _soulPersistenceManager.SoulBoostUpdated -= SoulPersistenceManager_SoulBoostUpdated;
            _soulPersistenceManager.SoulCoresUpdated -= SoulPersistenceManager_SoulCoresUpdated;
            _soulPersistenceManager.SoulConsumableUsed -= SoulPersistenceManager_SoulConsumableUsed;
            _soulPersistenceManager.SoulConsumableBought -= SoulPersistenceManager_SoulConsumableBought;
            _soulPersistenceManager.SoulExperienceUpdated -= SoulPersistenceManager_SoulExperienceUpdated;
            _soulPersistenceManager.SoulLevelUpdated -= SoulPersistenceManager_SoulLevelUpdated;
            _soulPersistenceManager.SoulAttributeUpdated -= SoulPersistenceManager_SoulAttributeUpdated;
            _soulPersistenceManager.SoulWrittenToPersistence -= SoulPersistenceManager_SoulWrittenToPersistence_AddCommit;


            _soulWebReader.Dispose();
            _soulWebWriter.Dispose();

            // Removing a handler that was never added does nothing, so this is harmless when
            // Initialize never completed.
            LazySingletonBehaviour<SytavanBridgeBehaviour>.Instance.ApplicationBackgroundStateChanged -= SytavanBridgeBehaviour_ApplicationBackgroundStateChanged;

            // Allow the timer to be destroyed.
            if (_saveSoulToWebTimer != null) _saveSoulToWebTimer.Destroy();

            _initializedInvoker = null;
            _attributeUpdatedInvoker = null;
            _boostEndedInvoker = null;
            _boostStartedInvoker = null;
            _boostUpdatedInvoker = null;
            _consumableUpdatedInvoker = null;
            _coresUpdatedInvoker = null;
            _experienceUpdatedInvoker = null;
            _levelUpdatedInvoker = null;
            _overwritePersistentSoulWithWebSoulCompleteInvoker = null;
            _persistentSoulResetInvoker = null;

            ((AbstractSoulPersistenceManager)_soulPersistenceManager).Dispose();
        }
        #endregion


        #region public methods

        /// <summary>
        /// The soul of this robot. This contains a lot of information about upgrades, boost stats and experience info.
        /// </summary>
        public Soul Soul { get; private set; }

        /// <summary>
        /// The level of the robot. Damage and effects may be influenced by this.
        /// </summary>
        public ushort CurrentLevel { get { return Soul.RobotLevel; } }

        /// <summary>
        /// The remaining number of attribute points.
        /// </summary>
        public ushort AttributePoints { get { return Soul.AttributePoints; } }

        /// <summary>
        /// The level progression of the player. If this reaches 100% this will
        /// lead to a level up. Reaching level up will reset this back to 0%.
        /// </summary>
        public float Experience { get { return Soul.CurrentXpPercentage; } }

        /// <summary>
        /// The limit for the robot level. The robot can exceed this level, however, attribute points and consumables
        /// will not be rewarded.
        /// </summary>
        public ushort MaxSoulLevel { get { return Soul.MaxLevelSoul.RobotLevel; } }

        /// <summary>
        /// Is the boost on? The boost (Spin and Veer) can be toggled. This does not mean the boost is empty or full.
        /// This is set to true even if the boost is not fully used.
        /// </summary>
        public bool Boosting { get; private set; }

        /// <summary>
        /// The super secret flags, that hold the state of a lot of stuff (unknown at this time)
        /// </summary>
        public ulong SuperSecretFlagsBank1
        {
            get { return Soul.SuperSecretFlagsBank1; }
            // Every bank setter updates the in-memory soul and then writes all four banks
            // together.
            set
            {
                Soul.SuperSecretFlagsBank1 = value;
                SaveSuperSecretFlagsBanks();
            }
        }

        /// <summary>
        /// The super secret flags, that hold the state of a lot of stuff (unknown at this time)
        /// </summary>
        public ulong SuperSecretFlagsBank2
        {
            get { return Soul.SuperSecretFlagsBank2; }
            set
            {
                Soul.SuperSecretFlagsBank2 = value;
                SaveSuperSecretFlagsBanks();
            }
        }

        /// <summary>
        /// The super secret flags, that hold the state of a lot of stuff (unknown at this time)
        /// </summary>
        public ulong SuperSecretFlagsBank3
        {
            get { return Soul.SuperSecretFlagsBank3; }
            set
            {
                Soul.SuperSecretFlagsBank3 = value;
                SaveSuperSecretFlagsBanks();
            }
        }

        /// <summary>
        /// The super secret flags, that hold the state of a lot of stuff (unknown at this time)
        /// </summary>
        public ulong SuperSecretFlagsBank4
        {
            get { return Soul.SuperSecretFlagsBank4; }
            set
            {
                Soul.SuperSecretFlagsBank4 = value;
                SaveSuperSecretFlagsBanks();
            }
        }

        /// <summary>
        /// Cores act as the primary currency for consumables. Cores can be obtained in earlier versions
        /// by playing a full Color Mash round at the end of the game. In later versions, this can be
        /// obtained by spending MYSTERY CORES, which can be obtained via AR Games.
        /// </summary>
        public uint Cores
        {
            get { return Soul.Cores; }
            set
            {
                // Setting the same value writes nothing. The local Soul.Cores is not changed here.
                // Only the difference is sent, and the new total arrives later through
                // SoulCoresUpdated. Example: with 50 cores, setting 30 sends WriteSpendCores(20),
                // and setting 80 sends WriteAddCores(30). Because the larger value is always the
                // minuend, the uint subtraction never wraps.
                if (Soul.Cores == value)
                    return;

                if (Soul.Cores > value)
                    _soulPersistenceManager.WriteSpendCores(Soul.Cores - value);
                else
                    _soulPersistenceManager.WriteAddCores(value - Soul.Cores);
            }
        }

        /// <summary>
        /// How many supply drop tokens do we have?
        /// </summary>
        public byte SupplyDropTokens
        {
            // Reads one byte of SuperSecretFlagsBank4, at the index given by
            // Bank4ValueIndex.SupplyDropToken.
            get { return BitUtils.UnsignedValueToByteArray(SuperSecretFlagsBank4, 8, true)[(int)Bank4ValueIndex.SupplyDropToken]; }
            set
            {
                // Skipping equal values avoids writing all four flag banks to persistence for no
                // change.
                if (SupplyDropTokens == value)
                    return;

                // Goes through the SuperSecretFlagsBank4 setter, so the change is persisted
                // together with the other banks.
                SuperSecretFlagsBank4 = BitUtils.SetByteAtIndex(SuperSecretFlagsBank4, value, (int)Bank4ValueIndex.SupplyDropToken);
            }
        }

        /// <summary>
        /// How many level rewards are there unlocked?
        /// </summary>
        public byte LevelRewardsUnlocked
        {
            // Same layout as SupplyDropTokens, using the byte at
            // Bank4ValueIndex.LevelRewardUnlocked.
            get { return BitUtils.UnsignedValueToByteArray(SuperSecretFlagsBank4, 8, true)[(int)Bank4ValueIndex.LevelRewardUnlocked]; }
            set
            {
                if (LevelRewardsUnlocked == value)
                    return;

                SuperSecretFlagsBank4 = BitUtils.SetByteAtIndex(SuperSecretFlagsBank4, value, (int)Bank4ValueIndex.LevelRewardUnlocked);
            }
        }

        /// <summary>
        /// Remaining state of the boost meter. 0.0f - 1.0f. This is calculated from the current 
        /// boost.
        /// </summary>
        public float BoostRemaining { get { return (float)Soul.BoostMeterLevel / (float)Soul.Modifiers.Boost.GetTuningAtCurrentSkillLevel(); } }

        /// <summary>
        /// How quickly a boost refills when not in use. Measured in some unit of speed.
        /// [MIN: 0x14 MAX: 0xFFFF]
        /// </summary>
        public ushort BoostRechargeTime
        {
            get { return Soul.Modifiers.Boost.RegrowthRate; }
            set
            {
                Soul.Modifiers.Boost.RegrowthRate = value;
                WriteModifiersToPersistence();
            }
        }

        /// <summary>
        /// The boost macro that gets executed when the user starts a boost. The boost macro is a raw macro that
        /// controls the boost of the player. This can be used to make changes to the rate of drain or to
        /// provide special functions while boosting.
        /// </summary>
        public byte[] BoostMacro
        {
            get { return Soul.BoostMacro; }
            // Only the in-memory soul is updated; nothing is written to persistence or to the
            // robot.
            set
            {
                Soul.BoostMacro = value;
            }
        }

        /// <summary>
        /// The experience multiplier. This is used for custom experience runs. This
        /// will be set on core demand and not by the core itself.
        /// </summary>
        public float XpMultiplier
        {
            get { return Soul.Modifiers.XpMultiplier; }
            set
            {
                Soul.Modifiers.XpMultiplier = value;
                WriteModifiersToPersistence();
            }
        }

        /// <summary>
        /// The leveling exponent (aka. Leveling curve). The greater this value is, the harder the leveling
        /// will be to complete. When set to 1.0f the leveling will be linear (1:1).
        /// </summary>
        public float LevelingExponent
        {
            get { return Soul.Modifiers.LevelingExponent; }
            set
            {
                Soul.Modifiers.LevelingExponent = value;
                WriteModifiersToPersistence();
            }
        }

        /// <summary>
        /// At which level do we start?
        /// </summary>
        public float StartingXp
        {
            get { return Soul.Modifiers.StartingXp; }
            set
            {
                Soul.Modifiers.StartingXp = value;
                WriteModifiersToPersistence();
            }
        }

        /// <summary>
        /// How fast is the experience growing with time?
        /// </summary>
        public float XpPerMinuteScalingFactor
        {
            get { return Soul.Modifiers.XpPerMinuteScalingFactor; }
            set
            {
                Soul.Modifiers.XpPerMinuteScalingFactor = value;
                WriteModifiersToPersistence();
            }
        }

        /// <summary>
        /// The amount of time it takes to raise the XP by 20% in Minutes. If this value is 0 the robot levels
        /// by experience gained by using boost.
        /// </summary>
        public ushort StartingXPPerMinute
        {
            get { return Soul.Modifiers.StartingXpPerMinute; }
            set
            {
                Soul.Modifiers.StartingXpPerMinute = value;
                WriteModifiersToPersistence();
            }
        }

        /// <summary>
        /// All three must hold for initialization to reset and rewrite the modifiers. The soul must
        /// flag stale modifiers, the persistence must be the firmware one, and the firmware
        /// revision must be at least 3.44. Otherwise initialization finishes straight after the
        /// read.
        /// </summary>
        private bool ShouldUpdateSoulModifiers
        {
            get
            {
                return Soul.ModifiersNeedUpdating
                    && _soulPersistenceManager is FirmwareSoulPersistenceManager
                    && MajorMinorHelpers.IsGreaterThanOrEqual(_robot.ConfigurationControl.Version.FirmwareRevision, 3.44f);
            }
        }

        /// <summary>
        /// Saves the boost macro known by this object and applies it to the robot.
        /// Note: This does not save the boost macro to the persistence manager.
        /// </summary>
        public void SaveBoostMacro()
        {
            // The macro is rebuilt from the robot's color code. It is saved in the fixed boost
            // slot, and the same bytes are then kept in the soul.
            var boostMacro = new BoostMacro(_robot.ConfigurationControl.ColorCode).ToByteArray();
            _robot.MacroControl.SaveMacro(boostMacro, MacroIdBoostDefaultRideMacro, MacroFlags.MotorControl | MacroFlags.StopOnDisconnect | MacroFlags.BypassSpeed | MacroFlags.BypassShields);

            BoostMacro = boostMacro;
        }

        /// <summary>
        /// Runs the initialization process. 
        /// For instance the soul will read the soul from the persistence manager.
        /// This may take a while.
        /// </summary>
        public void Initialize()
        {
            _initializing = true;
            _soulPersistenceManager.SoulReadFromPersistence += SoulPersistenceManager_SoulReadFromPersistence_Initialize;
            _soulPersistenceManager.ReadSoulFromPersistence();
        }

        /// <summary>
        /// One-shot handler. It unsubscribes first, so later reads of the soul do not run
        /// initialization again. Until this runs Soul is null, and every property or method that
        /// reads it throws.
        /// </summary>
        private void SoulPersistenceManager_SoulReadFromPersistence_Initialize(byte[] rawSoul)
        {
            _soulPersistenceManager.SoulReadFromPersistence -= SoulPersistenceManager_SoulReadFromPersistence_Initialize;
            Soul = new Soul(rawSoul);
            // The web-save timer and its handler are attached only here, so WriteSoulToWeb never
            // runs on the timer before Soul exists.
            _saveSoulToWebTimer.StartTimer();
            _saveSoulToWebTimer.TimerElapsed += WriteSoulToWeb;

            LazySingletonBehaviour<SytavanBridgeBehaviour>.Instance.ApplicationBackgroundStateChanged += SytavanBridgeBehaviour_ApplicationBackgroundStateChanged;

            // When no modifier update is needed, initialization completes synchronously. Otherwise
            // it completes later from SoulPersistenceManager_SoulModifiersUpdated, because
            // _initializing is still true.
            if (!ShouldUpdateSoulModifiers)
            {
                FinishInitialization();
                return;
            }

            DLog.Info("SetupFirmwareSoulControlInitializationStep: Updating firmware soul modifiers");
            // Modifiers and consumables are reset in memory before their bytes are taken, so the
            // write below carries the reset values. Consumable available counts are kept.
            Soul.ResetModifierValues();
            Soul.ResetConsumablesRetainAvailableCount();
            WriteModifiersToPersistence();
        }

        private void WriteModifiersToPersistence()
        {
            var modifiersBytes = Soul.GetModifiersBytes();
            _soulPersistenceManager.SoulModifiersUpdated += SoulPersistenceManager_SoulModifiersUpdated;
            _soulPersistenceManager.WriteModifiers(modifiersBytes);
        }

        /// <summary>
        /// One-shot per write: it removes itself on the first completion. A failed write is only
        /// logged, and the flow continues either way, so initialization still completes.
        /// </summary>
        private void SoulPersistenceManager_SoulModifiersUpdated(bool success)
        {
            _soulPersistenceManager.SoulModifiersUpdated -= SoulPersistenceManager_SoulModifiersUpdated;
            if (success == false)
                DLog.Error("Could not update soul modifiers!");

            // During initialization this finishes it. After initialization, any modifier change,
            // such as BoostRechargeTime, leads to the boost macro being rebuilt and saved.
            if (_initializing)
                FinishInitialization();
            else
                SaveBoostMacro();
        }

        /// <summary>
        /// This may be called multiple times per initialization.
        /// </summary>
        private void FinishInitialization()
        {
            DLog.Info(" - - - - - - - - - - - - - - - - - Arethra Franklin is in the house - - - - - - - - - - - - - - - - - ");
            WriteSoulToWeb();

            // Sent without a response callback; nothing here waits for or checks the reply.
            _robot.SendCommand(new ByteCommand(EnableAsyncSsbDci, EnableAsyncSsb), null);
            // The macro version reset is sent only when MacroVersionPersistence reports it is
            // needed.
            if (MacroVersionPersistence.NeedsReinitializing(_robot))
                _robot.SendCommand(new ByteCommand(ResetMacroVersionPersistenceDci, ResetMacroVersionPersistence), null);
            _initializing = false;

            if (_initializedInvoker != null) _initializedInvoker(_robot);
        }

        /// <summary>
        /// Add experience to the robot. This is added immediately.
        /// </summary>
        public void AddExperienceMinutes(uint minutes)
        {
            _soulPersistenceManager.WriteAddExperienceMinutes(minutes);
        }

        /// <summary>
        /// Starts the boost. This will enable Spin and Veer until EndBoost is called or
        /// the boost meter is depleted.
        /// </summary>
        public void StartBoost()
        {
            // Boosting is set before the write is confirmed; it is cleared by EndBoost or by
            // SoulBoostStopped.
            if (Boosting) return;   //do not call multiple times. That would just be annoying.   

            Boosting = true;
            _soulPersistenceManager.WriteStartBoost();
        }

        /// <summary>
        /// Stops the boost.  This will disable boost/spin/veer.
        /// </summary>
        public void EndBoost()
        {
            if (!Boosting) return;

            Boosting = false;
            _soulPersistenceManager.WriteStopBoost();
        }

        /// <summary>
        /// This will refill the boost permanently by 1.0f (which equals to one full tank of gas).
        /// </summary>
        public void RefillBoost()
        {
            _soulPersistenceManager.WriteRefillBoost();
        }

        /// <summary>
        /// This will refill the boost only for your current session and count as a free refill for AR Games.
        /// </summary>
        public void FreeRefillBoost()
        {
            _soulPersistenceManager.WriteFreeRefillBoost();
        }

        /// <summary>
        /// Resets the SOUL of the robot completely and will also reset the color chip.
        /// This will cause the robot to reset its soul back to level 0.
        /// </summary>
        public void ResetSoul()
        {
            // One-shot subscription; the handler removes itself after the first reset result.
            _soulPersistenceManager.SoulReset += SoulPersistenceManager_SoulReset;
            _soulPersistenceManager.WriteSoulReset();
        }

        /// <summary>
        /// Get if we can use the amount of cores provided.
        /// </summary>
        public bool CanSpendCores(uint cores)
        {
            // Compares against the local count, which can lag behind a spend or add still in
            // flight.
            return Soul.Cores >= cores;
        }

        /// <summary>
        /// Re-Incarnate the robot by fetching a new SOUL from the SOUL Web Service.
        /// </summary>
        public void Reincarnate()
        {
            // One-shot subscription; the handler removes itself before doing anything else.
            _soulWebReader.SoulFetchedFromWeb += SoulWebReaderSoulFetchedFromWebForReincarnate;
            _soulWebReader.ReadSoul();
        }

        /// <summary>
        /// Upgrade an attribute of the robot.
        /// This will subtract one from the AttributePoints property.
        /// </summary>
        public void UpgradeAttribute(SoulAttribute.SoulAttributeType attributeType)
        {
            _soulPersistenceManager.WriteUpgradeAttribute(attributeType);
        }

        /// <summary>
        /// Some attributes may be upgradeable via consumables only. If the robot has the right consumables the 
        /// attribute changes.
        /// </summary>
        public void BuyConsumable(SoulConsumable soulConsumable, byte amount)
        {
            _soulPersistenceManager.WriteBuyConsumable(soulConsumable.Id, amount);
        }

        /// <summary>
        /// This writes the macro to the robot and will return immediately.
        /// </summary>
        public void UseConsumable(SoulConsumable soulConsumable)
        {
            // The consumable's macro is stored on the robot before its use is written to
            // persistence.
            _robot.MacroControl.SaveMacro(soulConsumable.Macro.GetBytes(), soulConsumable.MacroId, soulConsumable.Macro.Flags);
            _soulPersistenceManager.WriteUseConsumable(soulConsumable.Id);
        }

        /// <summary>
        /// Get a consumable by type.
        /// </summary>
        public SoulConsumable GetConsumable(SoulConsumable.ConsumableType type)
        {
            return Soul.ConsumableManager.GetConsumable(type);
        }

        /// <summary>
        /// Gets an attribute by type.
        /// </summary>
        /// <returns>The attribute.</returns>
        public SoulAttribute GetAttribute(SoulAttribute.SoulAttributeType type)
        {
            return Soul.GetAttribute(type);
        }

        public void WriteSoulToWeb()
        {
            // Uploads the raw soul bytes as they are in memory; this requires Soul to be set.
            _soulWebWriter.WriteSoul(Soul.RawSoul);
        }

        /// <summary>
        /// Notifies about new cores
        /// </summary>
        protected void NotifyCoresUpdated(uint cores)
        {
            if (_coresUpdatedInvoker != null) _coresUpdatedInvoker(_robot, cores);
        }

        /// <summary>
        /// Notifies about a new consumable value
        /// </summary>
        protected void NotifyConsumableUpdated(SoulConsumable.ConsumableType type, ushort available)
        {
            // Fetches the shared consumable object, so the new count is visible to anyone holding
            // it before the event is raised.
            var consumable = GetConsumable(type);
            consumable.AvailableCount = available;

            if (_consumableUpdatedInvoker != null) _consumableUpdatedInvoker(_robot, consumable);
        }

        #endregion public methods

        #region Persistence event callbacks
        private void SoulPersistenceManager_SoulConsumableBought(SoulConsumable.ConsumableType updatedType, ushort available, uint coresRemaining)
        {
            var consumable = GetConsumable(updatedType);
            consumable.AvailableCount = available;
            // Cores are updated silently here; only ConsumableUpdated is raised, not CoresUpdated.
            Soul.Cores = coresRemaining;
            NotifyConsumableUpdated(updatedType, available);
        }

        private void SoulPersistenceManager_SoulConsumableUsed(SoulConsumable.ConsumableType updatedType, ushort available)
        {
            var consumable = GetConsumable(updatedType);
            consumable.AvailableCount = available;
            NotifyConsumableUpdated(updatedType, available);
        }

        private void SoulPersistenceManager_SoulCoresUpdated(uint remainingCores)
        {
            Soul.Cores = remainingCores;
            NotifyCoresUpdated(remainingCores);
        }

        /// <summary>
        /// Inverse of BoostRemaining, truncated by the ushort cast. Example: a tuning of 1000 and
        /// 0.2505 remaining store 250.
        /// </summary>
        private void SoulPersistenceManager_SoulBoostUpdated(float boostRemaining)
        {
            Soul.BoostMeterLevel = (ushort)(Soul.Modifiers.Boost.GetTuningAtCurrentSkillLevel() * boostRemaining);
            // The threshold is 1/255, about 0.0039. Any value below it, including exactly 0, stops
            // driving.
            if (boostRemaining < 1f / 255f) //low but not 0
                _robot.DriveControl.Stop();

            if (_boostUpdatedInvoker != null) _boostUpdatedInvoker(_robot, boostRemaining);
        }

        private void SoulPersistenceManager_SoulBoostStarted()
        {
            if (_boostStartedInvoker != null) _boostStartedInvoker(_robot);
        }

        /// <summary>
        /// The persistence side can end a boost on its own, for instance when the meter runs dry.
        /// Clearing Boosting here lets StartBoost work again afterwards.
        /// </summary>
        private void SoulPersistenceManager_SoulBoostStopped()
        {
            Boosting = false;
            if (_boostEndedInvoker != null) _boostEndedInvoker(_robot);
        }

        private void SoulPersistenceManager_SoulAttributeUpdated(byte attributeId, ushort attributeLevel, ushort remainingAttributePoints)
        {
            // The raw id is cast straight to the enum, so ids coming from persistence must match
            // SoulAttributeType values.
            var attribute = GetAttribute((SoulAttribute.SoulAttributeType)attributeId);
            attribute.SkillLevel = attributeLevel;
            Soul.AttributePoints = remainingAttributePoints;

            if (_attributeUpdatedInvoker != null) _attributeUpdatedInvoker(_robot, attribute, true);
        }

        /// <summary>
        /// The level and the attribute points are updated together, because a level change comes
        /// with new points.
        /// </summary>
        private void SoulPersistenceManager_SoulLevelUpdated(ushort currentLevel, ushort currentAttributePoints)
        {
            Soul.RobotLevel = currentLevel;
            Soul.AttributePoints = currentAttributePoints;
            if (_levelUpdatedInvoker != null) _levelUpdatedInvoker(_robot, currentLevel);
        }

        private void SoulPersistenceManager_SoulExperienceUpdated(float currentExpPercentage)
        {
            Soul.CurrentXpPercentage = currentExpPercentage;
            if (_experienceUpdatedInvoker != null) _experienceUpdatedInvoker(_robot, currentExpPercentage);
        }

        #endregion
        #region Persistence event callbacks for reincarnate
        private void SoulPersistenceManagerSoulWrittenToPersistence_Reincarnate(bool success)
        {
            //This callback is for all writes to persistence, so this must be removed right away.
            _soulPersistenceManager.SoulWrittenToPersistence -= SoulPersistenceManagerSoulWrittenToPersistence_Reincarnate;
            //Just inform the outside whether we completed.
            NotifyReincarnateComplete(success);
        }
        #endregion

        #region Persistence event callbacks
        /// <summary>
        /// Runs after every persistence write, whatever the success flag, including the write made
        /// during reincarnation.
        /// </summary>
        private void SoulPersistenceManager_SoulWrittenToPersistence_AddCommit(bool success)
        {
            DLog.Verbose("Soul written to persistence");
            Soul.AddCommit();
        }
        #endregion

        #region Persistence callbacks for soul reset event
        private void SoulPersistenceManager_SoulReset(bool success)
        {
            // On failure the current in-memory soul is kept. PersistentSoulReset is raised in both
            // cases, and the handler receives no success flag.
            if (success)
                Soul = Soul.DefaultS2Soul;
            _soulPersistenceManager.SoulReset -= SoulPersistenceManager_SoulReset;    //let's unsubscribe, this is a one-time thing.

            if (_persistentSoulResetInvoker != null) _persistentSoulResetInvoker(_robot);
        }
        #endregion

        #region Webservices event callback
        private void NotifyReincarnateComplete(bool success)
        {
            if (_overwritePersistentSoulWithWebSoulCompleteInvoker != null)
                _overwritePersistentSoulWithWebSoulCompleteInvoker(this, success);
        }
        #endregion

        #region private methods

        private void SaveSuperSecretFlagsBanks()
        {
            _soulPersistenceManager.WriteSuperSecretFlagsBanks(new ulong[] { SuperSecretFlagsBank1, SuperSecretFlagsBank2, SuperSecretFlagsBank3, SuperSecretFlagsBank4 });
        }

        private void SoulWebReaderSoulFetchedFromWebForReincarnate(Soul soul)
        {
            _soulWebReader.SoulFetchedFromWeb -= SoulWebReaderSoulFetchedFromWebForReincarnate;
            // A null result ends reincarnation at once with a failure notification; persistence is
            // not touched.
            if (soul == null)
            {
                DLog.Error("Got no soul back, reincarnate failure.");
                NotifyReincarnateComplete(false);   //Notify others about failure.
                return;
            }

            // The in-memory soul is replaced before the persistence write reports back, and it
            // stays replaced even if that write fails.
            Soul = soul;
            _soulPersistenceManager.SoulWrittenToPersistence += SoulPersistenceManagerSoulWrittenToPersistence_Reincarnate;
            _soulPersistenceManager.WriteSoulToPersistence(Soul.RawSoul);
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Web uploads pause while the application is in the background and resume when it returns
        /// to the foreground.
        /// </summary>
        private void SytavanBridgeBehaviour_ApplicationBackgroundStateChanged(bool backgrounded)
        {
            if (!backgrounded)
            {
                _saveSoulToWebTimer.StartTimer();
                return;
            }

            _saveSoulToWebTimer.StopTimer();
        }

        #endregion

        /// <summary>
        /// Byte positions within SuperSecretFlagsBank4 used by SupplyDropTokens and
        /// LevelRewardsUnlocked.
        /// </summary>
        private enum Bank4ValueIndex
        {
            SupplyDropToken = 0,
            LevelRewardUnlocked = 1,
        }

    }
}
