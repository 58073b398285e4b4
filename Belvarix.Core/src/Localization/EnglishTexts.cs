/*
 * Supplies the English (en-US) text for the app by overriding members of the Texts base class.
 * Most members return fixed labels and hints. A smaller set of methods splice counts, names,
 * versions and preformatted dates into sentences, sending counts through Plural.English with both
 * word forms or picking a form inline. A few members check the running OS on every read. Number
 * formatting uses a fixed en-US culture, so decimals look the same on any machine, while date
 * ranges use whatever format provider the caller passes in.
 */
namespace Belvarix.Core.Localization;

/// <summary>
/// The English translation.
/// </summary>
internal sealed class EnglishTexts : Texts
{
    /// <summary>
    /// Used only by Kilobytes and Megabytes(double), so their decimal separator is always a period,
    /// whatever the user's system locale. Being a static property with an initializer, it is
    /// resolved once for the type rather than on each call.
    /// </summary>
    private static System.Globalization.CultureInfo Culture { get; } = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Matches the name passed to GetCultureInfo for Culture, so the reported culture name and the
    /// number formatting agree.
    /// </summary>
    public override string CultureName => "en-US";

    public override string SettingsTitle => "Settings";
    public override string Done => "Done";
    public override string Undo => "Undo";
    public override string Delete => "Delete";
    public override string Choose => "Choose…";

    public override string SectionTags => "TAGS";

    public override string Untitled => "Untitled";

    public override string SettingsWindowTitle => "Belvarix — settings";
    public override string QuitApp => "Quit Belvarix";

    public override string SystemDefault => "System default";
    public override string WeekStartsOn => "Week starts on";
    public override string Monday => "Monday";
    public override string Sunday => "Sunday";

    /// <summary>
    /// Index 0 is Sunday, the same order as System.DayOfWeek, where Sunday is 0, so a DayOfWeek
    /// cast to int picks the right abbreviation. The initializer builds the list once per instance,
    /// not on each get.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<string> WeekdayShort { get; } =
        ["Su", "Mo", "Tu", "We", "Th", "Fr", "Sa"];

    /// <summary>
    /// Index 0 is January, so a month number from DateTime.Month (1 to 12) must have one subtracted
    /// before indexing. For example, month 12 maps to index 11, "Dec".
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<string> MonthShort { get; } =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    public override string DateFormatLabel => "Date format";
    public override string TimeFormatLabel => "Time format";

    public override string SectionTextColor => "TEXT COLOR";
    public override string InkTinted => "Sticker tint";
    public override string InkBlack => "Black";

    public override string SectionFont => "FONT";

    public override string PageCapacity => "Stickers per page";
    public override string PageCapacityHint => "Sets the height of the panel at the edge";
    public override string EdgeFlip => "Flip pages at the edge";
    public override string EdgeFlipHint => "When you hold a card at the top or bottom of the stack";
    public override string PlaceAbove => "Above the stack";
    public override string PlaceBelow => "Below the stack";
    public override string NewReminderDateLabel => "Date of a new reminder";
    public override string NewReminderDateTomorrow => "Tomorrow";
    public override string NewReminderDateToday => "Today";
    public override string NewReminderDateByTime => "By time of day";
    public override string NewReminderDateHint =>
        "The date a new reminder starts from. By time of day: before 6 PM it's today, later it's tomorrow. You can change the date in the reminder itself";
    public override string FoldersEmpty => "No folders yet. They appear once your stickers have tags.";
    public override string PlacementHint => "Where reminders from other pages appear. No room — they use the other side";
    public override string VisibleReminders => "Show at once";
    public override string VisibleRemindersHint => "The next one waits until you deal with one of these";
    public override string SnoozeMinutes => "Snooze for, minutes";
    public override string SnoozeMinutesHint => "With the clock on the card; set an exact time in the sticker";
    public override string ReminderSound => "Reminder sound";
    public override string ReminderSoundHint => "A short chime when a reminder slides out";
    public override string TestSound => "Test";
    public override string QuietInGames => "Game mode";
    public override string QuietInGamesHint => "Holds notifications while you play";

    public override string AutoExport => "Auto-export to a folder";
    public override string AutoExportHint => "A copy of your stickers as .md files — readable without the app";
    public override string ExportAfterEdit => "Right after edits";
    public override string ExportDaily => "Once a day";
    public override string ExportOnStart => "On launch";
    public override string CompressImages => "Compress images";
    public override string CompressImagesHint => "Shrink photos larger than 1920 px";
    public override string AttachmentSize => "Attachment size";
    public override string AttachmentSizeHint => "Large files weigh down the database and the folder copy";
    public override string ExportNow => "Export…";
    public override string Import => "Import…";

    /// <summary>
    /// Expression-bodied, so the OS check runs on every read, not once. macOS gets the login
    /// wording, and every other OS, Linux included, gets the Windows wording.
    /// </summary>
    public override string Autostart =>
        System.OperatingSystem.IsMacOS() ? "Start at login" : "Start with Windows";

    public override string AutostartHint => "The app shows up at the screen edge right after you sign in";
    public override string ShowTips => "Show tips";
    public override string ShowTipsHint => "The intro stickers come back to the top of the first page";

    /// <summary>
    /// The version is inserted exactly as given. Because string concatenation treats null as empty,
    /// a null version produces "Version " with nothing after it.
    /// </summary>
    public override string VersionLine(string version) => "Version " + version;
    public override string VersionAuto => "Updates arrive on their own";
    public override string VersionReady(string version) => version + " is downloaded and installs when you quit";

    public override string UpdateReady(string version) => "Belvarix " + version + " is ready";
    public override string UpdateRestart => "Restart";
    public override string UpdateLater => "Later";

    public override string ReportRow => "Report a bug";
    public override string ReportRowHint => "Your description and the error log go to the developer. Sticker text doesn't";
    public override string ReportWindowTitle => "Belvarix — report a bug";
    public override string ReportWhat => "What happened";
    public override string ReportWhatHint => "What you were doing and what went wrong";
    public override string ReportContact => "How to reach you";
    public override string ReportContactHint => "Telegram or email — if you'd like a reply";
    public override string ReportOptional => "optional";
    /// <summary>
    /// Like Autostart, this re-checks the OS on each read; any OS other than macOS is described as
    /// Windows.
    /// </summary>
    public override string ReportAttached => System.OperatingSystem.IsMacOS()
        ? "Along with it go the app version, macOS version and the error log"
        : "Along with it go the app version, Windows version and the error log";
    public override string ReportShow => "Show";
    public override string ReportHide => "Hide";
    public override string ReportSend => "Send";
    public override string ReportSending => "Sending…";
    public override string ReportSent => "Thanks, the report is sent";
    public override string ReportOffline => "Couldn't send — check your internet connection";
    public override string ReportTooMany => "Too many reports in a row — try again in an hour";
    public override string ReportRejected => "The server didn't accept the report";
    public override string ReportVersion => "Version";
    public override string ReportSystem => "System";
    public override string ReportLanguage => "Language";
    public override string ReportLog => "Log";
    public override string ReportLogEmpty => "empty";

    public override string BlockLanguage => "Language and region";
    public override string BlockLook => "Appearance";
    public override string BlockStack => "Edge stack";
    public override string BlockReminders => "Reminders";
    public override string BlockData => "Data";
    public override string BlockSystem => "System";

    public override string ConflictTag => "conflict";

    /// <summary>
    /// Whitespace-only or null device names fall back to the plain suffix. Otherwise the name is
    /// trimmed before quoting: title "Plan" with device " Laptop " gives "Plan (copy from
    /// “Laptop”)", and an empty device gives "Plan (copy)". The title itself is not trimmed.
    /// </summary>
    public override string ConflictCopy(string title, string device) =>
        string.IsNullOrWhiteSpace(device) ? title + " (copy)" : title + " (copy from “" + device.Trim() + "”)";
    public override string BlockSupport => "Support Belvarix";
    public override string SupportIntro =>
        "Belvarix is made in spare time, with no ads. The iPhone version will ship once there's enough for an Apple developer account and a Mac to build on";
    public override string SupportBoostyHint => "Russian bank cards · subscription or one-time tip";
    public override string SupportPatreonHint => "International cards · subscription";
    public override string SummaryExportOn => "Folder copy: on";
    public override string SummaryExportOff => "Folder copy: off";
    /// <summary>
    /// No plural handling here or in the next two lines, because the abbreviations do not change
    /// with the count: 1 gives "1h" and 5 gives "5h".
    /// </summary>
    public override string SummaryHours(int hours) => hours + "h";
    public override string SummaryPerPage(int count) => count + " per page";
    public override string SummarySnooze(int minutes) => minutes + " min";

    public override string PickExportFolder => "Folder for stickers";
    public override string NeverExported => "Not exported yet";
    public override string ExportFolderMissing => "Failed: folder unavailable";
    public override string ExportAccessDenied => "Failed: no access to the folder";
    public override string ExportWriteFailed => "Couldn't write the files";
    /// <summary>
    /// The limit is a whole number of megabytes, so 25 becomes "up to 25 MB".
    /// </summary>
    public override string AttachmentLimit(int megabytes) => "up to " + megabytes + " MB";

    /// <summary>
    /// The count is used twice: once as digits and once as input to Plural.English, which receives
    /// both word forms to choose from.
    /// </summary>
    public override string Exported(int stickers) =>
        "Exported: " + stickers + " " + Plural.English(stickers, "sticker", "stickers");

    public override string LastExport(string when) => "Last: " + when;

    /// <summary>
    /// Builds a summary of an import, listing added, updated and unchanged counts every time, even
    /// when they are zero.
    /// </summary>
    public override string Imported(int added, int updated, int unchanged, int skipped)
    {
        string line = "Added " + added + ", updated " + updated + ", unchanged " + unchanged;
        // The skipped part is appended only for a positive count. For example, (3, 1, 0, 2) gives
        // "Added 3, updated 1, unchanged 0, skipped 2", while a skipped value of 0 or below leaves
        // it off.
        return skipped <= 0 ? line : line + ", skipped " + skipped;
    }

    /// <summary>
    /// Matches the font name exactly and case-sensitively against five known names. Any other name,
    /// including a different casing, returns an empty string.
    /// </summary>
    public override string FontNote(string font) => font switch
    {
        "Nunito" => "Rounded ends, soft and calm",
        "Rubik" => "Slightly rounded corners, dense",
        "Onest" => "Neutral and very readable",
        "Comfortaa" => "The roundest — default",
        "Ruda" => "Round and compact",
        _ => string.Empty,
    };

    public override string NothingMatchesFilter => "Nothing matches the filter";
    public override string NewSticker => "New sticker";
    public override string StickerDeleted => "Sticker deleted";

    public override string FilterTip => "Filter";
    public override string NoTagsYet => "No tags yet";
    public override string SectionColor => "COLOR";
    public override string ResetFilter => "Reset filter";
    public override string MoveToNewPage => "To a new page";
    public override string NoOtherPagesInFilter => "No other pages in this filter. Reset the filter to move the sticker.";
    public override string NoOtherPages => "No other pages.";
    public override string NewPage => "New page";
    /// <summary>
    /// The page number is printed as given; this method and Page below add no offset, so the caller
    /// decides where numbering starts.
    /// </summary>
    public override string MoveToPage(int page) => "To page " + page;
    public override string Page(int page) => "Page " + page;
    /// <summary>
    /// Same pattern as Exported: the digits, then the word form Plural.English picks for that
    /// count.
    /// </summary>
    public override string AttachmentCount(int count) => count + " " + Plural.English(count, "attachment", "attachments");

    public override string TraySummon => "Show stickers";
    public override string TrayQuit => "Quit";

    public override string Reminder => "Reminder";
    public override string Overdue => "Overdue";
    /// <summary>
    /// The time arrives already formatted by the caller. The lowercase day word lets this line sit
    /// inside a longer sentence; Tomorrow and Yesterday below follow the same shape.
    /// </summary>
    public override string Today(string time) => "today " + time;
    public override string Tomorrow(string time) => "tomorrow " + time;
    public override string Yesterday(string time) => "yesterday " + time;
    /// <summary>
    /// Starts with " · " so it can be appended straight after another reminder line with no extra
    /// separator.
    /// </summary>
    public override string Missed(int times) => " · missed " + times + " " + Plural.English(times, "time", "times");
    public override string SnoozeFor(int minutes) => "Snooze for " + minutes + " min";
    /// <summary>
    /// These are .NET custom date patterns: ddd is the abbreviated weekday, MMMM the full month
    /// name, MMM the abbreviated month, and d the day without a leading zero. With an English
    /// provider, "ddd, MMMM d" renders a Tuesday, March 5 as "Tue, March 5".
    /// </summary>
    public override string WeekdayDayMonthPattern => "ddd, MMMM d";
    public override string DayMonthYearPattern => "MMMM d, yyyy";
    public override string ShortWeekdayDayMonthPattern => "ddd, MMM d";
    public override string DayMonthPattern => "MMMM d";

    public override string HideToStack => "Put back in the stack";
    public override string ColorTip => "Sticker color";
    public override string TagsTip => "Tags";
    public override string NewTag => "New tag";
    public override string Add => "Add";
    public override string SectionRemind => "REMIND ME";
    public override string Remove => "Remove";
    public override string Important => "Important";
    public override string ImportantHint => "Comes through no matter what";
    public override string InHour => "In an hour";
    public override string ThisEvening => "This evening";
    public override string TomorrowMorning => "Tomorrow morning";
    public override string NextWeek => "In a week";
    public override string SectionRepeat => "REPEAT";
    public override string PickWeekdays => "Days of the week";
    public override string EveryMonth => "Every month";
    public override string EveryYear => "Every year";
    public override string NoRepeat => "Don't repeat";
    public override string AttachTip => "Attach a file";
    public override string DeleteStickerTip => "Delete sticker";
    public override string Open => "Open";
    public override string SaveAs => "Save as…";
    public override string UndoDeleteTip => "Undo delete";
    public override string BackTip => "Back";
    public override string NextTip => "Next";
    public override string TitlePlaceholder => "Title";
    public override string TextPlaceholder => "Text";
    /// <summary>
    /// Edit and view share the same key because it toggles between the two modes. The key label
    /// comes from Texts.Shortcut, just as in the bold, italic and copy tips.
    /// </summary>
    public override string EditModeTip => "Edit · " + Texts.Shortcut("E");
    public override string ViewModeTip => "View · " + Texts.Shortcut("E");
    public override string FormatBoldTip => "Bold · " + Texts.Shortcut("B");
    public override string FormatItalicTip => "Italic · " + Texts.Shortcut("I");
    public override string FormatStrikeTip => "Strikethrough";
    public override string FormatListTip => "List";
    public override string FormatChecklistTip => "Checklist";
    public override string CopyTextTip => "Copy all text · " + Texts.Shortcut("A");
    public override string ShareTip => "Share: copy to clipboard";
    public override string ShareTitle => "Share a sticker";
    /// <summary>
    /// Unlike the tips above, this hint writes Ctrl+V literally instead of calling Texts.Shortcut,
    /// so it reads the same on every OS.
    /// </summary>
    public override string ShareModeHint => "The button copies the sticker, then paste with Ctrl+V in a messenger";
    public override string ShareAsFile => "As a file";
    public override string ShareAsText => "As text";
    public override string TimePassed => "That time has already passed";
    public override string EveryDay => "every day";
    public override string Weekdays => "weekdays";
    public override string LastDayOfMonth => "last day";
    public override string MonthlyLastDayNote => "The 31st means the last day of the month: the 28th in February";
    public override string DaysCount(int days) => days + " " + Plural.English(days, "day", "days");
    /// <summary>
    /// Picks the English ordinal suffix. Numbers ending in 11, 12 or 13 switch on the last two
    /// digits, which fall through to "th"; all others switch on the last digit. Worked examples: 21
    /// gives 21 % 10 = 1, so "21st"; 12 gives 12 % 100 = 12, inside 11–13, so "12th"; 112 likewise
    /// gives "112th"; 23 gives "23rd".
    /// </summary>
    public override string DayOfMonth(int day) => (day % 100 is >= 11 and <= 13 ? day % 100 : day % 10) switch
    {
        1 => day + "st",
        2 => day + "nd",
        3 => day + "rd",
        _ => day + "th",
    };
    /// <summary>
    /// Both parts are preformatted by the caller and inserted as given.
    /// </summary>
    public override string CustomDateHint(string date, string time) => "Date: " + date + ", time: " + time;
    /// <summary>
    /// Placeholder letters for date and time input fields. MonthLetters and MinuteLetters are both
    /// "mm", so only the field they sit in tells them apart.
    /// </summary>
    public override string DayLetters => "dd";
    public override string MonthLetters => "mm";
    public override string YearLetters => "yyyy";
    public override string HourLetters => "hh";
    public override string MinuteLetters => "mm";
    public override string CantOpenType => "This kind of file can't be opened from a sticker — save it instead";
    public override string FileBadge => "FILE";
    public override string AttachDialogTitle => "Attach to sticker";
    public override string SaveAttachmentTitle => "Save attachment";
    public override string Screenshot => "Screenshot";
    public override string IsFolder => "is a folder";
    public override string CantRead => "couldn't be read";
    public override string CantAttachThis => "This file can't be attached";
    public override string CantOpen(string name) => "Couldn't open “" + name + "”";
    /// <summary>
    /// Raw byte count with no grouping or scaling: 1048576 gives "1048576 B".
    /// </summary>
    public override string Bytes(long bytes) => bytes + " B";
    /// <summary>
    /// The "0" format rounds to a whole number in en-US: 12.6 gives "13 KB". Megabytes(double)
    /// below keeps one decimal: 1.26 gives "1.3 MB".
    /// </summary>
    public override string Kilobytes(double kilobytes) => kilobytes.ToString("0", Culture) + " KB";
    public override string Megabytes(double megabytes) => megabytes.ToString("0.0", Culture) + " MB";
    /// <summary>
    /// A lowercase fragment meant to follow a file name, like IsFolder and CantRead. For example,
    /// 50 gives "is larger than 50 MB".
    /// </summary>
    public override string TooBig(long megabytes) => "is larger than " + megabytes + " MB";
    /// <summary>
    /// Quotes the file name in curly quotes and adds the reason after a space. With reason IsFolder
    /// and name "docs", the result is "“docs” is a folder".
    /// </summary>
    public override string RejectedFile(string name, string reason) => "“" + name + "” " + reason;
    public override string NotAttached(int count) => "Files not attached: " + count;

    public override string HelloTitle => "Hi! I live past the edge";
    /// <summary>
    /// Each line ends with \r\n, and a doubled \r\n leaves an empty line between paragraphs.
    /// </summary>
    public override string HelloText =>
        "Move the cursor to the right edge of the screen and hold it there for a moment — a stack of stickers slides out.\r\n" +
        "I have no main window: everything is here, past the edge.\r\n\r\n" +
        "Tick this card at the edge to put it away into the stack.";

    public override string SkillsTitle => "What a sticker can do";
    /// <summary>
    /// Written as Markdown: each line is a list item, backticks mark key names as code, and "- [ ]"
    /// is an unchecked task item.
    /// </summary>
    public override string SkillsText =>
        "- `Ctrl+E` — formatted view or editing\r\n" +
        "- [ ] checkboxes in a list are clickable — try it\r\n" +
        "- drag a file onto a sticker or press `Ctrl+V` — it gets attached\r\n" +
        "- the bell at the bottom — a reminder\r\n" +
        "- `#` at the bottom — tags";

    public override string PrivacyTitle => "Your notes stay with you";
    /// <summary>
    /// The exportLink value becomes the target of a Markdown link whose visible text is "Set up
    /// auto-export"; it is inserted as given.
    /// </summary>
    public override string PrivacyText(string exportLink) =>
        "No account and no cloud: everything lives on this computer.\r\n" +
        "Which means there's no backup either.\r\n\r\n" +
        "[Set up auto-export](" + exportLink + ") — a folder with copies of your stickers as `.md`.";

    public override string BlockSync => "SYNC";

    public override string SyncOff => "Off";

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 gives "0 devices". The when part is preformatted
    /// text, joined after a " · " separator.
    /// </summary>
    public override string SyncSummary(int devices, string when) =>
        devices + " " + (devices == 1 ? "device" : "devices") + " · " + when;

    public override string SyncIntro =>
        "Your stickers live only on your devices. The bridge connects them through a server that passes along encrypted data and cannot read it.";

    public override string Cancel => "Cancel";

    public override string SyncCreateBridge => "Create a bridge";

    public override string SyncJoinBridge => "Join a bridge";

    public override string SyncWarningServer => "The server keeps notes encrypted and never sees the key.";

    public override string SyncWarningKey => "The key is only on your devices. Lose them all and the notes are gone.";

    public override string SyncWarningBackup => "This is not a backup.";

    public override string SyncWarningExport => "Set up auto-export";

    public override string SyncWarningConfirm => "Got it, create the bridge";

    /// <summary>
    /// The three-minute lifetime is stated only in this text; nothing in this class enforces it.
    /// </summary>
    public override string SyncCodeHint =>
        "Type this code on the second device or point a phone camera at the QR. The code lives for 3 minutes and then renews itself.";

    public override string SyncCopy => "Copy";

    public override string SyncWaitingJoiner => "Waiting for the second device…";

    public override string SyncEnterCode => "Type the code from the first device";

    /// <summary>
    /// A sample in the shape the input expects: three characters, a dash, three characters.
    /// SyncCodeTypingHint says the dash may be left out.
    /// </summary>
    public override string SyncCodePlaceholder => "7K3-9QF";

    public override string SyncJoin => "Join";

    public override string SyncCheckEmoji => "Check that the symbols match on both screens";

    public override string SyncEmojiMatch => "They match";

    public override string SyncEmojiDiffer => "They differ";

    public override string SyncWaitingConfirm => "Waiting for confirmation on the first device…";

    public override string SyncNow => "Sync now";

    public override string SyncLast(string when) => "Last sync: " + when;

    public override string SyncNever => "Not yet";

    public override string SyncRunning => "Syncing…";

    public override string SyncNothingNew => "Everything already matches";

    /// <summary>
    /// Reports how many changes a sync moved in each direction.
    /// </summary>
    public override string SyncChanged(int received, int sent)
    {
        // When nothing was sent, only the received count is shown, even if that is zero too, so
        // (0, 0) gives "Received: 0".
        if (sent == 0)
        {
            return "Received: " + received;
        }

        // (0, 3) gives "Sent: 3"; (2, 3) gives "Received: 2, sent: 3".
        return received == 0 ? "Sent: " + sent : "Received: " + received + ", sent: " + sent;
    }

    public override string SyncWhen => "When to sync";

    public override string SyncModeManual => "On button";

    public override string SyncModeEvents => "On events";

    public override string SyncModeLive => "Right away";

    public override string SyncProOnly => "Available in Pro";

    public override string SyncDevices => "Devices";

    public override string SyncThisDevice => "this device";

    public override string SyncLastSeen(string when) => "seen " + when;

    public override string SyncAddDevice => "Add another device";

    public override string SyncBridgeId => "Bridge";

    public override string SyncPlan => "Plan";

    public override string SyncPlanFree => "Free";

    public override string SyncPlanPro => "Pro";

    public override string SyncPlanProUntil(string date) => "Pro until " + date;

    public override string SyncPromo => "Promo code";

    public override string SyncPromoApply => "Apply";

    /// <summary>
    /// Singular only for exactly 1: (1) gives "Promo code accepted: +1 day", (30) gives "+30 days".
    /// </summary>
    public override string SyncPromoAccepted(int days) =>
        "Promo code accepted: +" + days + " " + (days == 1 ? "day" : "days");

    public override string SyncPromoUnknown => "No such promo code";

    public override string SyncPromoUsed => "This promo code is already used";

    public override string SyncLeave => "Leave the bridge";

    public override string SyncLeaveHint => "Your notes stay on this computer";

    public override string SyncRevokeDevice => "Disconnect";

    public override string SyncRevoking => "Disconnecting the device and changing the bridge key…";

    /// <summary>
    /// The devices text is inserted as prepared by the caller. This sentence and the one below take
    /// a single string, not a count.
    /// </summary>
    public override string SyncRejoinNeeded(string devices) =>
        "The new key did not reach " + devices + " — those devices need to join the bridge again";

    /// <summary>
    /// The verb "runs" is singular, so the sentence reads naturally when the devices text names one
    /// device.
    /// </summary>
    public override string SyncRejoinWarning(string devices) =>
        devices + " runs an older app: after the key changes it will have to join the bridge again. Press again to disconnect";

    public override string SyncErrorOffline => "The server is not responding";

    public override string SyncErrorRevoked => "This device was disconnected from the bridge";

    public override string SyncErrorTooOften => "Too often — try again later";

    /// <summary>
    /// Same inline singular rule as SyncPromoAccepted: 1 gives "1 minute", 0 and 5 give "minutes".
    /// </summary>
    public override string SyncErrorTooOftenIn(int minutes) =>
        "Too often — try again in " + minutes + " " + (minutes == 1 ? "minute" : "minutes");

    public override string SyncErrorFull => "The bridge is out of space";

    public override string SyncErrorProtocol => "Update the app";

    public override string SyncErrorKeyChanged => "The bridge key changed while this device was offline. Leave the bridge and join again";

    public override string SyncErrorOther => "That did not work. Try again";

    public override string SyncErrorCodeNotFound => "No such code: it expired, was already used or was mistyped. Take a fresh one on the first device";

    // --- The phone board (Belvarix.CrossPlatform.Mobile).

    public override string BoardEmpty => "No stickers yet. Write the first one in the field below.";

    public override string QuickNotePlaceholder => "Jot something down…";

    public override string FolderAll => "All";
    public override string FolderUntagged => "No tag";
    public override string FoldersTitle => "Folders";

    public override string MenuSearch => "Search";
    public override string MenuFilter => "Filter";

    public override string MenuGraph => "Schedule";

    /// <summary>
    /// No plural form is needed: 1 gives "1 today", 4 gives "4 today".
    /// </summary>
    public override string GraphToday(int count) => count + " today";

    public override string StickerCount(int count) => count + " " + Plural.English(count, "sticker", "stickers");

    /// <summary>
    /// The folder name is quoted in curly quotes and inserted unchanged.
    /// </summary>
    public override string FolderClosed(string name) =>
        "Folder “" + name + "” closed: no stickers left in it";

    public override string QuickNotePlaceholderIn(string folder) => "New sticker in “" + folder + "”…";

    /// <summary>
    /// Maps each sticker color to its display name; the label can differ from the enum member's
    /// name, as Rose shows "Pink". Any value not listed, including a number cast to the enum that
    /// names no member, falls to the discard arm and shows as "Graphite".
    /// </summary>
    public override string ColorName(Belvarix.Core.Model.StickerColor color) => color switch
    {
        Belvarix.Core.Model.StickerColor.Yellow => "Yellow",
        Belvarix.Core.Model.StickerColor.Amber => "Amber",
        Belvarix.Core.Model.StickerColor.Rose => "Pink",
        Belvarix.Core.Model.StickerColor.Lilac => "Lilac",
        Belvarix.Core.Model.StickerColor.Blue => "Blue",
        Belvarix.Core.Model.StickerColor.Teal => "Teal",
        Belvarix.Core.Model.StickerColor.Green => "Green",
        _ => "Graphite",
    };

    public override string FilterColorsHint => "any of the selected";
    public override string FilterTagsHint => "all of the selected";
    public override string FilterSectionReminder => "REMINDER";
    public override string FilterWithReminder => "with a reminder";
    public override string FilterReset => "Reset";
    /// <summary>
    /// The count is shown as given, with no wording change at zero.
    /// </summary>
    public override string FilterShow(int count) => "Show " + count;

    /// <summary>
    /// A null folder means the filter has no folder scope and gets the general sentence. Any
    /// non-null name, even an empty one, gets the quoted form.
    /// </summary>
    public override string FilterNothing(string? folder) => folder is null
        ? "No stickers match this filter"
        : "No stickers in “" + folder + "” match this filter";

    public override string SearchPlaceholder => "Find a sticker";

    /// <summary>
    /// Zero gets its own sentence. Any other count, including a negative one, goes through
    /// Plural.English and names all folders.
    /// </summary>
    public override string SearchFound(int count) => count == 0
        ? "Nothing found"
        : count + " " + Plural.English(count, "sticker", "stickers") + " in all folders";

    public override string DragHint => "Drag to rearrange";
    public override string UndoReturn => "Restore";

    public override string AttachAddTitle => "Add an attachment";
    public override string AttachCamera => "Camera";
    public override string AttachGallery => "Gallery";
    public override string AttachFile => "File";
    /// <summary>
    /// Both numbers are printed as given, so the caller must pass a 1-based index: (1, 3) gives "1
    /// of 3", and 0 would show "0 of 3".
    /// </summary>
    public override string ViewerPosition(int index, int count) => index + " of " + count;
    public override string PhotoName => "Photo";

    public override string RepeatEveryDay => "Every day";
    public override string RepeatWeekdays => "Weekdays";
    public override string RepeatByDays => "On days";

    public override string NotifyChannelReminders => "Reminders";
    /// <summary>
    /// The minutes are printed as given with the short unit; MinutesShort below differs only in
    /// having no "Snooze" prefix.
    /// </summary>
    public override string NotifySnooze(int minutes) => "Snooze " + minutes + " min";
    public override string NotifyDone => "Done";
    public override string NotifyUntitled => "Reminder";

    public override string FiredTitle => "Time to decide";

    /// <summary>
    /// The count comes first, then the word Plural.English picks, then "went off".
    /// </summary>
    public override string FiredCount(int count) =>
        count + " " + Plural.English(count, "reminder", "reminders") + " went off";

    /// <summary>
    /// FiredAt expects a clock time and FiredOn a fuller when-phrase; both are inserted unchanged
    /// after "went off".
    /// </summary>
    public override string FiredAt(string time) => "went off at " + time;
    public override string FiredOn(string when) => "went off " + when;
    /// <summary>
    /// The when text comes first here and " · due" follows, unlike the surrounding Fired lines.
    /// </summary>
    public override string FiredDue(string when) => when + " · due";
    public override string FiredMore(int count) => count + " more";
    public override string FiredSnoozeFor => "Snooze for";
    public override string MinutesShort(int minutes) => minutes + " min";
    public override string OneHour => "1 hour";
    public override string SnoozeTomorrow => "Tomorrow";
    public override string SkipOccurrence => "Skip";
    public override string OtherTime => "Another time…";
    public override string FiredMoreChoices => "more options ›";

    public override string PermNotifyTitle => "So reminders get through";

    /// <summary>
    /// This text and PermNotifyOffText below share the first sentence and differ only in the
    /// closing instruction: one says the system will ask now, the other says to turn notifications
    /// on in settings.
    /// </summary>
    public override string PermNotifyText =>
        "Belvarix will show them in the notification shade and on the lock screen, even when the app is closed. Android will ask for permission now.";

    public override string PermNotifyOffText =>
        "Belvarix will show them in the notification shade and on the lock screen, even when the app is closed. Notifications are off right now — turn them on in settings.";

    public override string PermExactTitle => "Exact time";

    public override string PermExactText =>
        "Without it, a reminder may come a few minutes late. It's turned on manually: “Alarms & reminders” → Belvarix.";

    public override string PermImportantTitle => "“Important” through Do Not Disturb";

    public override string PermImportantText =>
        "Important reminders will sound even when the phone is silenced. Android only allows this manually: “Override Do Not Disturb” in the “Important” channel settings, or on Xiaomi/Redmi, Do Not Disturb access for Belvarix.";

    public override string PermBatteryTitle => "Don't let the system put Belvarix to sleep";

    public override string PermBatteryText =>
        "Some phones (Xiaomi, Samsung, Huawei) put apps to sleep to save battery, and reminders come late. Lift the restriction for Belvarix.";

    public override string PermContinue => "Continue";
    public override string PermOpenSettings => "Open settings";
    public override string PermNotNow => "Not now";
    public override string PermStripNotifications => "Notifications are off — reminders won't arrive";
    public override string PermStripLate => "Reminders may come late";
    public override string PermStripImportant => "“Important” won't sound in Do Not Disturb";
    public override string PermFix => "Fix";

    public override string GraphDay => "Day";
    public override string GraphWeek => "Week";
    /// <summary>
    /// Like WeekdayDayMonthPattern but with dddd, the full weekday name, so a Tuesday, March 5
    /// becomes "Tuesday, March 5" with an English provider.
    /// </summary>
    public override string GraphDayPattern => "dddd, MMMM d";

    /// <summary>
    /// With a count of zero the text names no reminders instead of using a number. For example,
    /// ("Tuesday, March 5", 2) gives "Tuesday, March 5 · 2 reminders".
    /// </summary>
    public override string GraphDayLine(string date, int count) => count == 0
        ? date + " · no reminders"
        : date + " · " + count + " " + Plural.English(count, "reminder", "reminders");

    /// <summary>
    /// Formats a week span with the caller's provider. When both ends fall in the same month, only
    /// the day of the end is repeated, so March 3 to 9 gives "March 3 – 9". Across months both
    /// dates are written in full, as in "March 30 – April 5". Only the months are compared, not the
    /// years.
    /// </summary>
    public override string GraphWeekRange(System.DateOnly from, System.DateOnly to, System.IFormatProvider formats) =>
        from.Month == to.Month
            ? from.ToString("MMMM d", formats) + " – " + to.Day
            : from.ToString("MMMM d", formats) + " – " + to.ToString("MMMM d", formats);

    public override string GraphEmpty => "No reminders yet";

    /// <summary>
    /// The title is quoted in curly quotes. GraphStackMore instead counts the remaining items with
    /// no plural handling: 2 gives "and 2 more".
    /// </summary>
    public override string GraphStackAnd(string title) => "and “" + title + "”";
    public override string GraphStackMore(int count) => "and " + count + " more";

    public override string PhoneSoundHint => "A short chime when a reminder fires while the app is open";

    public override string NotificationSound => "Notification sound…";

    public override string NotificationSoundHint => "Tone and vibration are set in Android settings";

    public override string PhoneSnoozeHint => "With the button on the sticker and by swiping the notification away; set an exact time in the sticker";

    public override string LockScreenText => "Text on the lock screen";

    public override string LockScreenTextHint => "When off, the lock screen shows only the sticker title";

    public override string SummarySound => "sound";
    public override string SummaryNoSound => "no sound";
    public override string PermSummaryNotifications => "Notifications are off";
    public override string PermSummaryLate => "May come late";
    public override string PermSummaryImportant => "“Important” is silent in Do Not Disturb";

    public override string ReportAttachedPhone => "Along with it go the app version, Android version and the error log";

    public override string InkSampleTitle => "Buy";
    public override string InkSampleText => "bread, batteries";
    public override string FontSample => "Buy bread";

    // --- What the desktop Settings window grew: language, the folder copy, table headings.

    public override string LanguageLabel => "Language";
    public override string CopyToFolder => "Copy to a folder";
    public override string ExportFolderLabel => "Folder";
    public override string ChangeFolder => "Change";
    public override string SummaryCopyAfterEdit => "Copied after edits";
    public override string SummaryCopyDaily => "Copied daily";
    public override string SummaryCopyOnStart => "Copied on start";
    public override string SummaryNoCopy => "No copy";
    /// <summary>
    /// An int overload next to Megabytes(double). A call with an int argument picks this one, an
    /// exact match, and prints whole megabytes without the en-US culture: 25 gives "25 MB".
    /// </summary>
    public override string Megabytes(int megabytes) => megabytes + " MB";

    // --- The phone's welcome cards (they are written to the disk once).

    public override string PhoneHelloTitle => "Hi! Tap me";
    public override string PhoneHelloText => "Belvarix is stickers for everything you can't forget. Tap to open.";

    /// <summary>
    /// Uses Markdown: the first line shows bold and italic markers, and the rest are "- [ ]"
    /// unchecked task items separated by \r\n.
    /// </summary>
    public override string PhoneSkillsText =>
        "**bold**, *italic*, lists\r\n- [ ] open a sticker\r\n- [ ] set a bell\r\n- [ ] attach a photo\r\n- [ ] hold and drag";

    /// <summary>
    /// Shorter than PrivacyText: the link target is inserted as given, and the link is the whole
    /// second paragraph.
    /// </summary>
    public override string PhonePrivacyText(string exportLink) =>
        "No account and no cloud — so no cloud copy either.\r\n\r\n" +
        "[Set up auto-export](" + exportLink + ")";

    public override string PhoneShowTipsHint => "Brings the intro stickers back to the board";

    /// <summary>
    /// The version is inserted unchanged. UpdateLine below adds a call to download in the same
    /// line.
    /// </summary>
    public override string UpdateAvailable(string version) => version + " is out";

    public override string UpdateDownload => "Download";

    public override string UpdateLine(string version) => version + " is out — download";

    public override string PhoneBlockSync => "Sync";

    public override string SyncQrCaption => "The same code for a phone camera";

    public override string SyncEmojiWarning =>
        "If the icons differ, someone else is trying to connect. Tap “They differ” and the bridge won't connect.";

    /// <summary>
    /// Describes what the code field accepts; the sample in SyncCodePlaceholder shows the dashed
    /// form.
    /// </summary>
    public override string SyncCodeTypingHint => "Letters and digits, the dash is optional";

    public override string PhoneSyncLeaveHint => "Your stickers stay on this device";

    // --- The phone's join flow: scan the computer's code instead of typing it.

    public override string SyncScanHint => "Point at the code in Belvarix settings on your computer";

    public override string SyncEnterManually => "Enter the code manually";

    public override string SyncScanCode => "Scan the code";

    /// <summary>
    /// Shown when a scanned code is not a bridge code. This class only supplies the words; it does
    /// not check the code.
    /// </summary>
    public override string SyncNotOurCode => "That's not a Belvarix bridge code";

    public override string SyncPullRelease => "Release to sync";

    // --- The sync idle row's expanded details and the conflict-copy tag.

    public override string SyncStripMore => "Details";

    public override string SyncStripUpdate => "Update";

    /// <summary>
    /// The count follows a colon with no plural handling, so 1 gives "conflict copies: 1".
    /// </summary>
    public override string SyncConflictCopies(int count) => "conflict copies: " + count;
}
