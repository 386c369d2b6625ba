using System.Globalization;

namespace LanviVan
{
    /// <summary>
    /// Money/BeyondInt: the run's balance (in $K, as the game counts it) in 64 bits. Below the
    /// int ceiling the game's figure is the balance. Past it, the true balance is kept here and
    /// the game's int stays pinned at int.MaxValue; whatever the game then adds or spends moves
    /// the int away from the pin, and Tick carries that difference over to the long.
    /// </summary>
    internal static class Wealth
    {
        private const string Key = "currency";

        private static bool _over;
        /// <summary>The true balance while <see cref="_over"/>.</summary>
        private static long _balance;
        /// <summary>The game's figure as last seen or written; <see cref="_seen"/> is false until there is one.</summary>
        private static int _last;
        private static bool _seen;

        /// <summary>True while the balance is past what the game's int holds.</summary>
        public static bool Overflowing => _over;

        public static long Currency => _over ? _balance : TryRead(out int v) ? v : 0L;

        /// <summary>Digit-grouped: 2147483648 → "2,147,483,648".</summary>
        public static string Format(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

        public static void SetCurrency(long value) => Apply(value);

        /// <summary>A new or loaded run: the game's figure is the balance again.</summary>
        public static void Forget() { _over = false; _balance = 0; _seen = false; }

        public static void Tick()
        {
            if (!Plugin.BigMoney.Value) { Forget(); return; }
            // Only the host's figure is the run's; a guest's copy is just shown.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !TryRead(out int now)) return;
            if (!_seen) { _seen = true; _last = now; return; }
            // Unchecked: an int that wrapped past the ceiling still gives the right difference,
            // 2,147,483,647 + 100 wrapping to -2,147,483,549 reads as +100.
            int delta = unchecked(now - _last);
            if (delta == 0) return;
            Apply((_over ? _balance : _last) + delta);
        }

        private static void Apply(long balance)
        {
            if (balance < 0) balance = 0;
            _over = balance > int.MaxValue;
            _balance = balance;
            _last = _over ? int.MaxValue : (int)balance;
            var sm = StatsManager.instance;
            // Unwritten (no StatsManager yet), the next Tick takes the game's figure as its start.
            _seen = sm != null && sm.runStats != null;
            if (_seen) sm.runStats[Key] = _last;
        }

        private static bool TryRead(out int value)
        {
            value = 0;
            var sm = StatsManager.instance;
            return sm != null && sm.runStats != null && sm.runStats.TryGetValue(Key, out value);
        }
    }
}
