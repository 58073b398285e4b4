using Belvarix.Core.Model;
using Belvarix.Core.Sync;

namespace Belvarix.Core.Services;

/// <summary>Which device the guide is for.</summary>
public enum OnboardingSet
{
    /// <summary>The Windows application.</summary>
    Desktop,
    /// <summary>The phone, with a widget and a lock screen.</summary>
    Phone
}
