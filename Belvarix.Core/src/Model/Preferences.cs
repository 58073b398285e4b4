namespace Belvarix.Core.Model;

/// <summary>Which reminder permissions the application has.</summary>
[Flags]
public enum ReminderPermission
{
    /// <summary>Notifications are not allowed.</summary>
    None = 0,
    /// <summary>Notifications are allowed.</summary>
    Notifications = 1,
    /// <summary>Exact alarms are allowed.</summary>
    ExactAlarms = 2,
    /// <summary>Important alarms are allowed.</summary>
    Important = 4,
    /// <summary>Battery usage is allowed.</summary>
    Battery = 8,
}

/// <summary>Where the sticker sits relative to other windows.</summary>
public enum ReminderPlacement
{
    /// <summary>The sticker is above all windows.</summary>
    Above,
    /// <summary>A sticker is behind all windows.</summary>
    Below,
}

/// <summary>What gets handed to another app when sharing a note.</summary>
public enum ShareMode
{
    /// <summary>The file</summary>
    File,
    /// <summary>Text of the sticker.</summary>
    Text,
}

/// <summary>Colour of a sticker.</summary>
public enum StickerColor
{
    /// <summary>
    /// Members take the values 0 to 7 by position, and Yellow, as 0, is what an unset StickerColor
    /// holds. Inserting or reordering members changes the number behind every later colour, so
    /// anything that keeps colours as numbers would read them differently.
    /// </summary>
    Yellow,
    Amber,
    Rose,
    Lilac,
    Blue,
    Teal,
    Green,
    /// <summary>
    /// Graphite is last, at 7. New colours added after it leave the earlier values unchanged.
    /// </summary>
    Graphite,
}

/// <summary>Whether notifications are welcome right now.</summary>
public enum NotificationState
{
    /// <summary>
    /// Unknown is 0, the default of the enum, so a NotificationState that was never assigned reads
    /// as Unknown rather than as a real state. Keep it first.
    /// </summary>
    Unknown,
    /// <summary>Accept notifications.</summary>
    Accepting,
    /// <summary>Busy</summary>
    Busy,
    /// <summary>In the game.</summary>
    FullScreen,
    /// <summary>A presentation.</summary>
    Presenting,
    /// <summary>Don't disturb.</summary>
    QuietTime,
    /// <summary>There is no one at the device.</summary>
    Away
}

/// <summary>Dimensions of the board on Windows.</summary>
public enum BoardDensity
{
    /// <summary>Laptop display, main application size.</summary>
    Large,
    /// <summary>External screen, stickers are smaller, more on the screen.</summary>
    Compact
}

/// <summary>Date format.</summary>
public enum DateFormat
{
    /// <summary>As in the system.</summary>
    System,
    /// <summary>25.10.2026</summary>
    DayMonthYear,
    /// <summary>10/25/2026</summary>
    MonthDayYear,
    /// <summary>2026-10-25</summary>
    Iso,

}

/// <summary>Time format.</summary>
public enum TimeFormat
{
    /// <summary>As in the system.</summary>
    System,
    /// <summary>24 hours.</summary>
    H24,
    /// <summary>12 hours.</summary>
    A12
}

/// <summary>Start of the week for the calendar.</summary>
public enum WeekStart
{
    /// <summary>As defined in the system.</summary>
    System,
    /// <summary>
    /// System takes 0 and stays the default. Monday is 1 and Sunday is 2 by position, and a start
    /// day added after Sunday keeps these numbers.
    /// </summary>
    Monday,
    Sunday
}

/// <summary>Mode of text color.</summary>
public enum TextColorMode
{
    /// <summary>Sticker tint tones.</summary>
    Tinted,
    /// <summary>Pure black.</summary>
    Black
}

/// <summary>Date offered by default in a new task.</summary>
public enum NewReminderDateMode
{
    /// <summary>Tomorrow.</summary>
    SmartTomorrow,
    /// <summary>Today.</summary>
    SmartToday,
    /// <summary>By time.</summary>
    ByHour
}

/// <summary>The frequency of repetition of the task.</summary>
public enum RecurrenceFrequency
{
    /// <summary>Each n day.</summary>
    Daily,
    /// <summary>Each n week.</summary>
    Weekly,
    /// <summary>Each n month.</summary>
    Monthly,
    /// <summary>Each n year.</summary>
    Yearly
}

/// <summary>The result of the event recorded in the journal.</summary>
public enum ReminderOutcome
{
    /// <summary>The task is done.</summary>
    Done = 1,
    /// <summary>The repeat of the task was skipped.</summary>
    Skipped = 2
}

/// <summary>Language of the interface.</summary>
public enum UiLanguage
{
    /// <summary>According to the system language.</summary>
    System,
    /// <summary>Russian.</summary>
    Russian,
    /// <summary>English.</summary>
    English
}

/// <summary>Method of synchronization</summary>
public enum SyncMode
{
    /// <summary>Button and scheduler.</summary>
    Manual,
    /// <summary>Additionally, after the start and after changes.</summary>
    OnEvents,
    /// <summary>Continuous polling.</summary>
    Live,
}

/// <summary>Mode of automatic export.</summary>
public enum AutoExportMode
{
    /// <summary>After edits.</summary>
    AfterEdit,
    /// <summary>Daily at a specified time.</summary>
    Daily,
    /// <summary>Every launch.</summary>
    OnStart
}
