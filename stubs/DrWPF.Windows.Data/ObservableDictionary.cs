// Stands in for Dr. WPF's ObservableDictionary<TKey, TValue> (DrWPF.Windows.Data, not served by the NuGet
// registry). The project only sets entries through the indexer and enumerates them, and nothing binds to its change
// notifications, so a plain dictionary serves.
using System.Collections.Generic;

namespace DrWPF.Windows.Data
{
    public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
