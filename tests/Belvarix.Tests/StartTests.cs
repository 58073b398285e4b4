/*
 * Checks the single-instance guard. A second instance on the same data folder, even with a
 * trailing separator, is not first and can summon the first, whose Listen callback then runs; a
 * different folder gets its own first instance.
 */
using Belvarix.Desktop;

namespace Belvarix.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task SecondStartOnTheSameDataFolderSummonsTheFirst()
    {
        var data = Path.Combine(Path.GetTempPath(), $"belvarix-{Guid.NewGuid():N}");
        var summoned = new TaskCompletionSource();
        using var first = new SingleInstance(data);
        first.Listen(() => summoned.TrySetResult());

        using var second = new SingleInstance(data + Path.DirectorySeparatorChar);
        using var other = new SingleInstance(data + "-other");

        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);
        Assert.True(other.IsFirst);
        Assert.True(second.Notify());
        await summoned.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
    }
}
