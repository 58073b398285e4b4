namespace Belvarix.Core.Services;

/// <summary>
/// Расположение записок веером из стопки: в плотной сетке без дыр, по возрастанию расстояния до стопки.
/// Чистая функция над геометрией — без окон и мониторов.
/// </summary>
public static class ExpandLayout
{
    /// <param name="stackX">Левый край стопки.</param>
    /// <param name="stackY">Верхний край стопки.</param>
    /// <param name="stackWidth">Ширина стопки.</param>
    /// <param name="stackHeight">Высота стопки.</param>
    /// <param name="areaWidth">Ширина рабочей области.</param>
    /// <param name="areaHeight">Высота рабочей области.</param>
    /// <param name="count">Сколько позиций нужно.</param>
    /// <param name="cardWidth">Ширина записки.</param>
    /// <param name="cardHeight">Высота записки.</param>
    /// <param name="gap">Зазор между записками, в том числе до края области.</param>
    public static IReadOnlyList<(double X, double Y)> Cells(
        double stackX, double stackY, double stackWidth, double stackHeight,
        double areaWidth, double areaHeight,
        int count, double cardWidth, double cardHeight, double gap)
    {
        // A step is one card plus one gap, so neighbouring cells are always exactly gap apart.
        double stepX = cardWidth + gap;
        double stepY = cardHeight + gap;
        double stackCenterX = stackX + stackWidth / 2;
        double stackCenterY = stackY + stackHeight / 2;

        var candidates = new List<(double X, double Y, double Dist2)>();

        // Решётка задана от угла стопки, поэтому веер ложится сеткой и стоит плотно.
        int kxMin = (int)Math.Floor((gap - stackX) / stepX);
        // Floor and Ceiling widen the range by one cell at each end; the exact fit is checked
        // inside the loop. Example: gap 10, stackX 100, step 210 gives kxMin = Floor(-90/210) =
        // -1.
        int kxMax = (int)Math.Ceiling((areaWidth - gap - cardWidth - stackX) / stepX);
        int kyMin = (int)Math.Floor((gap - stackY) / stepY);
        int kyMax = (int)Math.Ceiling((areaHeight - gap - cardHeight - stackY) / stepY);

        for (int kx = kxMin; kx <= kxMax; kx++)
            for (int ky = kyMin; ky <= kyMax; ky++)
            {
                // Whole steps from the stack's corner keep every cell aligned with the stack.
                double x = stackX + kx * stepX;
                double y = stackY + ky * stepY;

                // Записка должна целиком помещаться в рабочую область с зазором до края.
                if (x < gap || y < gap || x + cardWidth > areaWidth - gap || y + cardHeight > areaHeight - gap)
                    continue;

                // Ячейки, задевающие стопку с полем в ползазора, не годятся.
                if (x < stackX + stackWidth + gap / 2 && x + cardWidth > stackX - gap / 2
                    && y < stackY + stackHeight + gap / 2 && y + cardHeight > stackY - gap / 2)
                    continue;

                // Квадрат расстояния между центрами ячейки и стопки.
                double dx = x + cardWidth / 2 - stackCenterX;
                // Squared distance is enough for ordering and avoids a square root.
                double dy = y + cardHeight / 2 - stackCenterY;
                candidates.Add((x, y, dx * dx + dy * dy));
            }

        // Y и X разводят ячейки с равным расстоянием, чтобы порядок был устойчивым.
        var ordered = candidates.OrderBy(c => c.Dist2).ThenBy(c => c.Y).ThenBy(c => c.X).ToList();

        // Ячеек меньше, чем записок: лишние встают на последнюю; нет ни одной — на место стопки.
        var result = new List<(double X, double Y)>(count);
        for (int i = 0; i < count; i++)
        {
            // When nothing fits, every position is the stack's corner, and the result always has
            // exactly count elements.
            if (ordered.Count == 0)
                result.Add((stackX, stackY));
            else if (i < ordered.Count)
                result.Add((ordered[i].X, ordered[i].Y));
            else
                result.Add((ordered[^1].X, ordered[^1].Y));
        }

        // For count of zero or less the list is empty.
        return result;
    }
}
