/*
 * Holds one SoulConsumable per type in an array indexed by the enum value. It is rebuilt whenever
 * the macro ids change, and GetAvailableCounts supplies the counts that are carried over and
 * written back to the soul bytes.
 */
using RennoVex.Internal.SytavanSoul;

namespace RennoVex.Internal.SytavanSoul.SoulRepresentation
{
    /// <summary>
    /// The soul's eight consumables.
    /// </summary>
    internal class SoulConsumableManager
    {
        private readonly SoulConsumable[] _consumables;

        /// <summary>
        /// Slot i pairs macroIds[i] with availableCounts[i]. Both arrays need at least eight
        /// entries.
        /// </summary>
        public SoulConsumableManager(ushort[] availableCounts, byte[] macroIds)
        {
            _consumables = new SoulConsumable[Soul.ConsumableCount];
            for (int i = 0; i < _consumables.Length; i++)
            {
                _consumables[i] = new SoulConsumable((SoulConsumable.ConsumableType)i, macroIds[i], availableCounts[i]);
            }
        }

        public SoulConsumable GetConsumable(SoulConsumable.ConsumableType type)
        {
            return _consumables[(int)type];
        }

        /// <summary>
        /// Returns a new array, so writing to it does not change the consumables.
        /// </summary>
        public ushort[] GetAvailableCounts()
        {
            ushort[] counts = new ushort[_consumables.Length];
            for (int i = 0; i < _consumables.Length; i++)
            {
                counts[i] = _consumables[i].AvailableCount;
            }
            return counts;
        }
    }
}
