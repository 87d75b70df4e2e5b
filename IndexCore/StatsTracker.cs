using System.Collections;

namespace PelneLin
{
    /// <summary>
    /// Keeps track of named caches and collections, without keeping them alive, and writes their
    /// sizes to the log each time one is added.
    /// </summary>
    public class StatsTracker
    {
        public static StatsTracker tracker = new StatsTracker();

        private readonly Dictionary<string, WeakReference<object>> stats = new Dictionary<string, WeakReference<object>>();

        public void AddStat(string name, object value)
        {
            List<string> lines = new List<string>();
            lock (stats)
            {
                stats[name] = new WeakReference<object>(value);
                foreach (KeyValuePair<string, WeakReference<object>> stat in stats.ToList())
                {
                    if (!stat.Value.TryGetTarget(out object? target))
                        stats.Remove(stat.Key);
                    else
                        lines.Add(stat.Key + ": " + (target is ICollection c ? c.Count + " entries" : target.ToString()));
                }
            }
            CoreUtils.getLogger(typeof(StatsTracker)).Info("Stats:\n  " + string.Join("\n  ", lines));
        }
    }
}
