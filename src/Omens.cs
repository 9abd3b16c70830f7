using BepInEx.Configuration;

namespace BelowTheKeel
{
    // An omen in the bow's rotation: a passing thing or a sign.
    internal abstract class Omen
    {
        internal abstract string Name { get; }

        // The config switch; off leaves the omen unplayed.
        protected abstract ConfigEntry<bool> Setting { get; }
        /// <summary>
        /// Read each time it is asked, so a settings change takes effect on the next roll.
        /// </summary>
        internal bool IsEnabled => Setting.Value;

        internal virtual bool CanPlay(Ship ship) => true;

        internal abstract void Play(Ship ship, uint seed);
    }

    internal static class Omens
    {
        internal static readonly Omen[] All =
        {
            new EyeOmen(),
            new PacerOmen(),
            new HalfBoatOmen(),
            new RansNetOmen(),
        };

        internal static Omen Find(string name)
        {
            foreach (Omen omen in All)
                if (string.Equals(omen.Name, name, System.StringComparison.OrdinalIgnoreCase)) return omen;
            return null;
        }
    }
}
