/*
 * Holds the user's app preferences as one immutable record, each property starting at its built-in
 * default. Because every property is init-only, a changed setting means a new instance, usually
 * made with a `with` expression. The static ranges give the bounds for page capacity, snooze
 * minutes and visible reminders, but nothing in the record applies them.
 */
using System;

namespace Belvarix.Core.Model;

public sealed record AppSettings
{
    public SyncMode SyncMode { get; init; } = SyncMode.Manual;
    public TextColorMode TextColor { get; init; } = TextColorMode.Tinted;
    public string FontFamily { get; init; } = "Comfortaa";
    public bool FlipPageOnDragEdge { get; init; } = true;
    public int PageCapacity { get; init; } = 7;
    public bool ReminderSound { get; init; } = true;
    public int SnoozeMinutes { get; init; } = 8;
    public int VisibleReminders { get; init; } = 3;
    public bool LockScreenTitleOnly { get; init; } = true;
    /// <summary>
    /// With no initialiser, both permission sets start at the enum's zero value.
    /// </summary>
    public ReminderPermission PermissionsAsked { get; init; }
    public ReminderPermission PermissionsHidden { get; init; }
    public bool QuietInGames { get; init; } = true;
    public NewReminderDateMode NewReminderDateMode { get; init; } = NewReminderDateMode.SmartToday;
    public ReminderPlacement ReminderPlacement { get; init; } = ReminderPlacement.Above;
    public bool AutoExportEnabled { get; init; }
    public string? AutoExportFolder { get; init; }
    public AutoExportMode AutoExportMode { get; init; } = AutoExportMode.AfterEdit;
    public bool CompressImages { get; init; } = true;
    public ShareMode ShareMode { get; init; } = ShareMode.File;
    public int AttachmentLimitMegabytes { get; init; } = AttachmentLimits.DefaultMegabytes;
    public bool OnboardingDone { get; init; }
    public UiLanguage Language { get; init; } = UiLanguage.System;
    public WeekStart WeekStart { get; init; } = WeekStart.System;
    public DateFormat DateFormat { get; init; } = DateFormat.System;
    public TimeFormat TimeFormat { get; init; } = TimeFormat.H24;
    public BoardDensity BoardDensity { get; init; } = BoardDensity.Large;
    public string? UpdateHiddenVersion { get; init; }
    public DateTimeOffset? UpdateHiddenUntil { get; init; }

    /// <summary>
    /// The defaults 7, 8 and 3 above fall inside these bounds.
    /// </summary>
    public static (int low, int high) CapacityRange => (3, 12);
    public static (int low, int high) SnoozeRange => (1, 59);
    public static (int low, int high) VisibleRemindersRange => (1, 5);

    /// <summary>
    /// One shared instance works as the default because no property can change after construction.
    /// </summary>
    public static AppSettings Default { get; } = new();
}
