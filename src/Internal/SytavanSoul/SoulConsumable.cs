/*
 * Models one buyable consumable: its type, how many the player owns, the macro id it is saved
 * under, and a macro built from the type when the object is constructed. SoulConsumableManager
 * creates one per type, and Soul decrements or adds to AvailableCount when the player uses or buys
 * one.
 */
using RennoVex.Internal.Macros;

namespace RennoVex.Internal.SytavanSoul
{
    /// <summary>
    /// A consumable the player buys with cores. Using one saves its macro to the robot under its macro id.
    /// </summary>
    public class SoulConsumable
    {
        /// <summary>
        /// Each value doubles as an index into the eight-slot arrays of SoulConsumableManager and
        /// SoulModifiers (costs and macro ids), so the values must stay contiguous from 0 to 7.
        /// </summary>
        public enum ConsumableType : byte
        {
            Shield = 0,
            Heal = 1,
            SpeedBoost = 2,
            Freeze = 3,
            Invisibility = 4,
            Spin = 5,
            Lightning = 6,
            Rage = 7
        }

        /// <summary>
        /// The macro depends only on the type; macroId is stored but does not change the commands
        /// built.
        /// </summary>
        internal SoulConsumable(ConsumableType id, byte macroId, ushort availableCount)
        {
            Id = id;
            MacroId = macroId;
            AvailableCount = availableCount;
            Macro = CreateMacro(id);
        }

        public ConsumableType Id { get; private set; }

        /// <summary>
        /// The macro played when the consumable is used.
        /// </summary>
        public Macro Macro { get; private set; }

        /// <summary>
        /// The macro id the macro is saved under (from the soul's modifiers).
        /// </summary>
        public byte MacroId { get; private set; }

        /// <summary>
        /// How many the player owns.
        /// </summary>
        public ushort AvailableCount { get; set; }

        /// <summary>
        /// Each call builds a new Macro, so every consumable owns its own command list.
        /// </summary>
        private static Macro CreateMacro(ConsumableType id)
        {
            Macro macro;
            switch (id)
            {
                // Shield does a fade, holds for a 3000 delay, then fades back to all zeros.
                case ConsumableType.Shield:
                    macro = new Macro();
                    macro.AddCommand(new MacroFadeCommand(0f, 0f, 1f, 200));
                    macro.AddCommand(new MacroDelayCommand(3000));
                    macro.AddCommand(new MacroFadeCommand(0f, 0f, 0f, 200));
                    break;
                case ConsumableType.Heal:
                    macro = new Macro();
                    macro.AddCommand(new MacroFadeCommand(0f, 1f, 0f, 500));
                    macro.AddCommand(new MacroFadeCommand(0f, 0f, 0f, 500));
                    break;
                case ConsumableType.SpeedBoost:
                    // SpeedBoost, Freeze and Spin are the only macros built with MotorControl and
                    // StopOnDisconnect. SpeedBoost alone adds BypassSpeed.
                    macro = new Macro(MacroFlags.MotorControl | MacroFlags.StopOnDisconnect | MacroFlags.BypassSpeed);
                    macro.AddCommand(new MacroSetSpeedCommand(1f, 0));
                    macro.AddCommand(new MacroRGBLEDCommand(1f, 1f, 0f, 0));
                    macro.AddCommand(new MacroDelayCommand(3000));
                    macro.AddCommand(new MacroRGBLEDCommand(0f, 0f, 0f, 0));
                    break;
                case ConsumableType.Freeze:
                    // Freeze turns stabilization on, issues a roll with all-zero arguments, and
                    // holds for 2000 before setting the LED to zeros.
                    macro = new Macro(MacroFlags.MotorControl | MacroFlags.StopOnDisconnect);
                    macro.AddCommand(new MacroRGBLEDCommand(0f, 1f, 1f, 0));
                    macro.AddCommand(new MacroStabilizationCommand(true, 0));
                    macro.AddCommand(new MacroRollCommand(0f, 0, 0));
                    macro.AddCommand(new MacroDelayCommand(2000));
                    macro.AddCommand(new MacroRGBLEDCommand(0f, 0f, 0f, 0));
                    break;
                case ConsumableType.Invisibility:
                    macro = new Macro();
                    // Invisibility sets both the RGB and the back LED to zero, then holds for
                    // 5000.
                    macro.AddCommand(new MacroRGBLEDCommand(0f, 0f, 0f, 0));
                    macro.AddCommand(new MacroBackLEDCommand(0f, 0));
                    macro.AddCommand(new MacroDelayCommand(5000));
                    break;
                case ConsumableType.Spin:
                    macro = new Macro(MacroFlags.MotorControl | MacroFlags.StopOnDisconnect);
                    macro.AddCommand(new MacroRotateCommand(720, 1000));
                    break;
                case ConsumableType.Lightning:
                    macro = new Macro();
                    // The four commands up to MacroLoopEndCommand repeat 5 times, so the flashing
                    // totals ten delays of 100, which is 1000.
                    macro.AddCommand(new MacroLoopForCommand(5));
                    macro.AddCommand(new MacroRGBLEDCommand(1f, 1f, 1f, 0));
                    macro.AddCommand(new MacroDelayCommand(100));
                    macro.AddCommand(new MacroRGBLEDCommand(0f, 0f, 0f, 0));
                    macro.AddCommand(new MacroDelayCommand(100));
                    macro.AddCommand(new MacroLoopEndCommand());
                    break;
                // Besides Rage, this branch also catches any value cast from a byte outside 0-7,
                // which therefore gets the Rage macro.
                default: // Rage
                    macro = new Macro();
                    // Two fades of 250 repeated 3 times give 1500 of fading in total.
                    macro.AddCommand(new MacroLoopForCommand(3));
                    macro.AddCommand(new MacroFadeCommand(1f, 0f, 0f, 250));
                    macro.AddCommand(new MacroFadeCommand(0f, 0f, 0f, 250));
                    macro.AddCommand(new MacroLoopEndCommand());
                    break;
            }
            return macro;
        }
    }
}
