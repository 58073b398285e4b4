using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvarix.Core.Services;

/// <summary>Раскладка стикеров по времени: стикеры, чьи отрезки времени
/// пересекаются, разводятся по дорожкам.</summary>
public static class TimelineLayout
{
    /// <summary>Для каждого стикера (в порядке ввода) — номер дорожки и число дорожек
    /// в его группе. Каждый стикер занимает отрезок от своей минуты длиной
    /// <c>span</c>; группа — цепочка пересекающихся отрезков.</summary>
    public static IReadOnlyList<(int Lane, int StackSize)> Assign(
        IReadOnlyList<double> minutes, double span)
    {
        var result = new (int, int)[minutes.Count];

        // Stable by index when minutes are equal, so ties keep their input order.
        var order = Enumerable.Range(0, minutes.Count).OrderBy(i => minutes[i]).ThenBy(i => i).ToList();

        var group = new List<int>();
        var laneEnds = new List<double>();
        double groupEnd = double.NegativeInfinity;

        void CloseGroup()
        {
            foreach (int i in group) result[i] = (result[i].Item1, laneEnds.Count);
            group.Clear();
            laneEnds.Clear();
            groupEnd = double.NegativeInfinity;
        }

        foreach (int i in order)
        {
            double start = minutes[i];
            // A start exactly at the group end does not overlap, because the intervals are
            // half-open.
            if (start >= groupEnd) CloseGroup();

            // Reuses the first freed lane. The lane count of the group is known only when the
            // group closes, so StackSize is filled in at that point.
            int lane = laneEnds.FindIndex(end => end <= start);
            if (lane < 0)
            {
                lane = laneEnds.Count;
                laneEnds.Add(0);
            }

            laneEnds[lane] = start + span;
            groupEnd = Math.Max(groupEnd, start + span);
            result[i] = (lane, 0);
            group.Add(i);
        }

        CloseGroup();
        return result;
    }
}
