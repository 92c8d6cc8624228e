using System.Collections.Generic;
using UnityEngine;

public interface IWeighted {
    int Weight { get; }
}

public static class WeightedRandomization {

    /// <summary>
    /// Picks one item with chance proportional to its Weight. With no positive weight at all every
    /// item is equally likely.
    /// </summary>
    public static T Choose<T>(IList<T> items) where T : IWeighted {
        int total = 0;
        foreach (T item in items) total += Mathf.Max(0, item.Weight);
        if (total <= 0) return items[Random.Range(0, items.Count)];

        int r = Random.Range(0, total);
        foreach (T item in items) {
            r -= Mathf.Max(0, item.Weight);
            if (r < 0) return item;
        }
        return items[items.Count - 1];
    }
}
