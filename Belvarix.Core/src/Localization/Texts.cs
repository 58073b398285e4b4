using Belvarix.Core.Model;

namespace Belvarix.Core.Localization;

/// <summary>All the words the app shows, in one of the supported languages.</summary>
/// <remarks>
///     One abstract property or method per phrase, so a missing translation is a compile
///     error, not an English leak. The "countable" phrases are methods that take the
///     number: unlike English, Russian chooses its ending from the number, and
///     concatenation ("напомнить, 1 минуты") cannot say that.
/// </remarks>
public abstract class Texts
{
    /// <summary>The language tag for system pickers: <c>"ru"</c> / <c>"en"</c>.</summary>
    public abstract string CultureName { get; }

    // --- Generic controls ---

    public abstract string SettingsTitle { get; }
    public abstract string Done { get; }
    public abstract string Undo { get; }
    public abstract string Delete { get; }
    public abstract string Choose { get; }
    public abstract string SectionTags { get; }
    public abstract string Untitled { get; }

    // --- Settings: window, clock, ink, page ---

    public abstract string SettingsWindowTitle { get; }
    public abstract string QuitApp { get; }
    public abstract string SystemDefault { get; }
    public abstract string WeekStartsOn { get; }
    public abstract string Monday { get; }
    public abstract string Sunday { get; }
    public abstract string DateFormatLabel { get; }
    public abstract string TimeFormatLabel { get; }
    public abstract string SectionTextColor { get; }
    public abstract string InkTinted { get; }
    public abstract string InkBlack { get; }
    public abstract string SectionFont { get; }
    public abstract string PageCapacity { get; }
    public abstract string PageCapacityHint { get; }
    public abstract string EdgeFlip { get; }
    public abstract string EdgeFlipHint { get; }

    // --- Settings: where the new sticker appears ---

    public abstract string PlaceAbove { get; }
    public abstract string PlaceBelow { get; }
    public abstract string PlacementHint { get; }

    // --- Settings: reminders ---

    public abstract string NewReminderDateLabel { get; }
    public abstract string NewReminderDateTomorrow { get; }
    public abstract string NewReminderDateToday { get; }
    public abstract string NewReminderDateByTime { get; }
    public abstract string NewReminderDateHint { get; }
    public abstract string FoldersEmpty { get; }
    public abstract string VisibleReminders { get; }
    public abstract string VisibleRemindersHint { get; }
    public abstract string SnoozeMinutes { get; }
    public abstract string SnoozeMinutesHint { get; }
    public abstract string ReminderSound { get; }
    public abstract string ReminderSoundHint { get; }
    public abstract string TestSound { get; }
    public abstract string QuietInGames { get; }
    public abstract string QuietInGamesHint { get; }

    // --- Settings: data ---

    public abstract string AutoExport { get; }
    public abstract string AutoExportHint { get; }
    public abstract string ExportAfterEdit { get; }
    public abstract string ExportDaily { get; }
    public abstract string ExportOnStart { get; }
    public abstract string CompressImages { get; }
    public abstract string CompressImagesHint { get; }
    public abstract string AttachmentSize { get; }
    public abstract string AttachmentSizeHint { get; }
    public abstract string ExportNow { get; }
    public abstract string Import { get; }

    // --- Settings: system ---

    public abstract string Autostart { get; }
    public abstract string AutostartHint { get; }
    public abstract string ShowTips { get; }
    public abstract string ShowTipsHint { get; }
    /// <summary>
    /// Version is passed in as text, so the pattern only sets the wording around it.
    /// </summary>
    public abstract string VersionLine(string version);
    public abstract string VersionAuto { get; }
    public abstract string VersionReady(string version);
    public abstract string UpdateReady(string version);
    public abstract string UpdateRestart { get; }
    public abstract string UpdateLater { get; }
    public abstract string ReportRow { get; }
    public abstract string ReportRowHint { get; }
    public abstract string ReportWindowTitle { get; }
    public abstract string ReportWhat { get; }
    public abstract string ReportWhatHint { get; }
    public abstract string ReportContact { get; }
    public abstract string ReportContactHint { get; }
    public abstract string ReportOptional { get; }
    public abstract string ReportAttached { get; }
    public abstract string ReportShow { get; }
    public abstract string ReportHide { get; }
    public abstract string ReportSend { get; }
    public abstract string ReportSending { get; }
    public abstract string ReportSent { get; }
    public abstract string ReportOffline { get; }
    public abstract string ReportTooMany { get; }
    public abstract string ReportRejected { get; }
    public abstract string ReportVersion { get; }
    public abstract string ReportSystem { get; }
    public abstract string ReportLanguage { get; }
    public abstract string ReportLog { get; }
    public abstract string ReportLogEmpty { get; }

    // --- Settings: block titles and group suffixes ---

    public abstract string BlockLanguage { get; }
    public abstract string BlockLook { get; }
    public abstract string BlockStack { get; }
    public abstract string BlockReminders { get; }
    public abstract string BlockData { get; }
    public abstract string BlockSystem { get; }

    // --- Sync conflicts (the stickers it set aside) ---

    public abstract string ConflictTag { get; }
    /// <summary>
    /// The copy's title carries both the original title and the name of the device it came from, so
    /// the two copies in a conflict can be told apart.
    /// </summary>
    public abstract string ConflictCopy(string title, string device);

    // --- Settings: support ---

    public abstract string BlockSupport { get; }
    public abstract string SupportIntro { get; }
    public abstract string SupportBoostyHint { get; }
    public abstract string SupportPatreonHint { get; }

    // --- Summaries beside the controls ---

    public abstract string SummaryExportOn { get; }
    public abstract string SummaryExportOff { get; }
    public abstract string SummaryHours(int hours);
    public abstract string SummaryPerPage(int count);
    public abstract string SummarySnooze(int minutes);

    // --- Settings: messages ---

    public abstract string PickExportFolder { get; }
    public abstract string NeverExported { get; }
    public abstract string ExportFolderMissing { get; }
    public abstract string ExportAccessDenied { get; }
    public abstract string ExportWriteFailed { get; }
    public abstract string AttachmentLimit(int megabytes);

    /// <summary>
    /// Methods that take a count choose the noun's form from the number in each language, so
    /// callers pass the raw number and never attach a word to it.
    /// </summary>
    public abstract string Exported(int stickers);
    public abstract string LastExport(string when);
    /// <summary>
    /// Four independent counts, each of which can be zero; every one needs its own word form, so
    /// the whole sentence is built in a single call.
    /// </summary>
    public abstract string Imported(int added, int updated, int unchanged, int skipped);
    public abstract string FontNote(string font);

    // --- Stickers: page, filter ---

    public abstract string NothingMatchesFilter { get; }

    // --- Stickers: menu, tray ---

    public abstract string NewSticker { get; }
    public abstract string StickerDeleted { get; }
    public abstract string FilterTip { get; }
    public abstract string NoTagsYet { get; }
    public abstract string SectionColor { get; }
    public abstract string ResetFilter { get; }
    public abstract string MoveToNewPage { get; }
    public abstract string NoOtherPagesInFilter { get; }
    public abstract string NoOtherPages { get; }
    public abstract string NewPage { get; }
    public abstract string MoveToPage(int page);
    public abstract string Page(int page);
    public abstract string AttachmentCount(int count);
    public abstract string TraySummon { get; }
    public abstract string TrayQuit { get; }

    /// <summary>The reminder notification's title: "Напоминание" / "Reminder".</summary>
    public abstract string Reminder { get; }

    // --- Dates ---

    public abstract string Overdue { get; }
    /// <summary>
    /// Takes a time string that is already formatted, so the clock setting (12- or 24-hour) is
    /// applied before this is called.
    /// </summary>
    public abstract string Today(string time);
    public abstract string Tomorrow(string time);
    public abstract string Yesterday(string time);

    /// <summary>
    /// The number of missed occurrences; the word "time" has to agree with the number.
    /// </summary>
    public abstract string Missed(int times);

    /// <summary>"Позже (10 мин)" - the caption of the snooze-minutes menu entry.</summary>
    public abstract string SnoozeFor(int minutes);
    /// <summary>
    /// Date-format patterns for the language; each has to be a valid .NET custom date pattern,
    /// since the calls that use them will throw on a bad one.
    /// </summary>
    public abstract string WeekdayDayMonthPattern { get; }
    public abstract string DayMonthYearPattern { get; }
    public abstract string ShortWeekdayDayMonthPattern { get; }
    public abstract string DayMonthPattern { get; }

    // --- Tips and prompts ---

    public abstract string HideToStack { get; }
    public abstract string ColorTip { get; }
    public abstract string TagsTip { get; }
    public abstract string NewTag { get; }
    public abstract string Add { get; }
    public abstract string SectionRemind { get; }
    public abstract string Remove { get; }
    public abstract string Important { get; }
    public abstract string ImportantHint { get; }
    public abstract string InHour { get; }
    public abstract string ThisEvening { get; }
    public abstract string TomorrowMorning { get; }
    public abstract string NextWeek { get; }
    public abstract string SectionRepeat { get; }
    public abstract string PickWeekdays { get; }
    public abstract string EveryMonth { get; }
    public abstract string EveryYear { get; }
    public abstract string NoRepeat { get; }
    public abstract string AttachTip { get; }
    public abstract string DeleteStickerTip { get; }
    public abstract string Open { get; }
    public abstract string SaveAs { get; }
    public abstract string UndoDeleteTip { get; }
    public abstract string BackTip { get; }
    public abstract string NextTip { get; }
    public abstract string TitlePlaceholder { get; }
    public abstract string TextPlaceholder { get; }
    public abstract string EditModeTip { get; }
    public abstract string ViewModeTip { get; }
    public abstract string FormatBoldTip { get; }
    public abstract string FormatItalicTip { get; }
    public abstract string FormatStrikeTip { get; }
    public abstract string FormatListTip { get; }
    public abstract string FormatChecklistTip { get; }
    public abstract string CopyTextTip { get; }
    public abstract string ShareTip { get; }
    public abstract string ShareTitle { get; }
    public abstract string ShareModeHint { get; }
    public abstract string ShareAsFile { get; }
    public abstract string ShareAsText { get; }

    public abstract string TimePassed { get; }
    public abstract string EveryDay { get; }
    public abstract string Weekdays { get; }
    public abstract string LastDayOfMonth { get; }

    /// <summary>
    ///     The note that keeps the last-day rule from being read as "on the 31st":
    ///     "in months that have no 31st that day happens on the last day of the month".
    /// </summary>
    public abstract string MonthlyLastDayNote { get; }

    /// <summary>The seven weekday abbreviations the calendar grid and reminder chips show - one week, Monday first.</summary>
    public abstract IReadOnlyList<string> WeekdayShort { get; }

    /// <summary>The twelve month abbreviations the same chips show, January first.</summary>
    public abstract IReadOnlyList<string> MonthShort { get; }

    /// <summary>Russian по дням - the number and the word.</summary>
    /// <remarks>
    ///     The ending depends on the number (5 дней, 21 день, 22 дня); concatenation
    ///     cannot say that, which is why this is a method and not a property.
    /// </remarks>
    public abstract string DaysCount(int days);
    /// <summary>
    /// The ordinal suffix is different in every language (1st, 2nd, 3rd in English), so the day is
    /// passed as a number and not as text.
    /// </summary>
    public abstract string DayOfMonth(int day);
    /// <summary>
    /// The date and the time arrive as separate texts so that each language can order them its own
    /// way.
    /// </summary>
    public abstract string CustomDateHint(string date, string time);

    /// <summary>
    ///     The unit letters shown after a countdown's number (5д, 3М, 2г) - days, months, years, hours, minutes.
    /// </summary>
    public abstract string DayLetters { get; }
    public abstract string MonthLetters { get; }
    public abstract string YearLetters { get; }
    public abstract string HourLetters { get; }
    public abstract string MinuteLetters { get; }

    // --- Files ---

    public abstract string CantOpenType { get; }
    public abstract string FileBadge { get; }
    public abstract string AttachDialogTitle { get; }
    public abstract string SaveAttachmentTitle { get; }
    public abstract string Screenshot { get; }
    public abstract string IsFolder { get; }
    public abstract string CantRead { get; }
    public abstract string CantAttachThis { get; }
    public abstract string CantOpen(string name);
    /// <summary>
    /// Byte counts arrive as long so that files past two gigabytes are not cut down; the kilobyte
    /// and megabyte forms take a double so the caller can show a fraction.
    /// </summary>
    public abstract string Bytes(long bytes);
    public abstract string Kilobytes(double kilobytes);
    public abstract string Megabytes(double megabytes);
    /// <summary>
    /// The limit comes in as a long number of megabytes, unlike the int overload further down, so
    /// callers pick the overload by the type of the value they hold.
    /// </summary>
    public abstract string TooBig(long megabytes);
    /// <summary>
    /// The reason is passed in already translated, usually one of the Cant... or TooBig texts.
    /// </summary>
    public abstract string RejectedFile(string name, string reason);
    /// <summary>
    /// The number of files that were not attached; reasons for each file come from RejectedFile.
    /// </summary>
    public abstract string NotAttached(int count);

    // --- First launch ---

    public abstract string HelloTitle { get; }
    public abstract string HelloText { get; }
    public abstract string SkillsTitle { get; }
    public abstract string SkillsText { get; }
    public abstract string PrivacyTitle { get; }
    /// <summary>
    /// The export link is passed in so that the sentence can put it wherever the language's word
    /// order needs it.
    /// </summary>
    public abstract string PrivacyText(string exportLink);

    // --- Sync ---

    public abstract string BlockSync { get; }
    public abstract string SyncOff { get; }
    /// <summary>
    /// Takes the device count for the word form and the time of the last sync as preformatted text.
    /// </summary>
    public abstract string SyncSummary(int devices, string when);
    public abstract string SyncIntro { get; }
    public abstract string Cancel { get; }
    public abstract string SyncCreateBridge { get; }
    public abstract string SyncJoinBridge { get; }

    /// <summary>The warnings shown before sync is turned on: the server, the key, the backup, the export, and the confirmation.</summary>
    public abstract string SyncWarningServer { get; }
    public abstract string SyncWarningKey { get; }
    public abstract string SyncWarningBackup { get; }
    public abstract string SyncWarningExport { get; }
    public abstract string SyncWarningConfirm { get; }

    public abstract string SyncCodeHint { get; }
    public abstract string SyncCopy { get; }
    public abstract string SyncWaitingJoiner { get; }
    public abstract string SyncEnterCode { get; }
    public abstract string SyncCodePlaceholder { get; }
    public abstract string SyncJoin { get; }
    public abstract string SyncCheckEmoji { get; }
    public abstract string SyncEmojiMatch { get; }
    public abstract string SyncEmojiDiffer { get; }
    public abstract string SyncWaitingConfirm { get; }
    public abstract string SyncNow { get; }
    public abstract string SyncLast(string when);
    public abstract string SyncNever { get; }
    public abstract string SyncRunning { get; }
    public abstract string SyncNothingNew { get; }
    /// <summary>
    /// Received and sent are counted separately and either one can be zero; the wording has to
    /// handle one side being empty without producing "0 received".
    /// </summary>
    public abstract string SyncChanged(int received, int sent);
    public abstract string SyncWhen { get; }
    public abstract string SyncModeManual { get; }
    public abstract string SyncModeEvents { get; }
    public abstract string SyncModeLive { get; }
    public abstract string SyncProOnly { get; }
    public abstract string SyncDevices { get; }
    public abstract string SyncThisDevice { get; }
    public abstract string SyncLastSeen(string when);
    public abstract string SyncAddDevice { get; }
    public abstract string SyncBridgeId { get; }
    public abstract string SyncPlan { get; }
    public abstract string SyncPlanFree { get; }
    public abstract string SyncPlanPro { get; }
    public abstract string SyncPlanProUntil(string date);
    public abstract string SyncPromo { get; }
    public abstract string SyncPromoApply { get; }
    public abstract string SyncPromoAccepted(int days);
    public abstract string SyncPromoUnknown { get; }
    public abstract string SyncPromoUsed { get; }
    public abstract string SyncLeave { get; }

    /// <summary>The hint beside the leave button.</summary>
    public abstract string SyncLeaveHint { get; }

    public abstract string SyncRevokeDevice { get; }
    public abstract string SyncRevoking { get; }

    /// <summary>"N device(s) need to join again".</summary>
    public abstract string SyncRejoinNeeded(string devices);

    /// <summary>The confirmation of removing DEVICES other than this one: they stop; they can join again with a new code.</summary>
    public abstract string SyncRejoinWarning(string devices);

    public abstract string SyncErrorOffline { get; }
    public abstract string SyncErrorRevoked { get; }
    public abstract string SyncErrorTooOften { get; }
    /// <summary>
    /// The minutes until the next allowed sync; its noun ending follows the number the same way the
    /// other counting methods do.
    /// </summary>
    public abstract string SyncErrorTooOftenIn(int minutes);
    public abstract string SyncErrorFull { get; }
    public abstract string SyncErrorProtocol { get; }
    public abstract string SyncErrorKeyChanged { get; }
    public abstract string SyncErrorOther { get; }
    public abstract string SyncErrorCodeNotFound { get; }

    // --- Board, folders, menu ---

    public abstract string BoardEmpty { get; }
    public abstract string QuickNotePlaceholder { get; }
    public abstract string FolderAll { get; }
    public abstract string FolderUntagged { get; }
    public abstract string FoldersTitle { get; }
    public abstract string MenuSearch { get; }
    public abstract string MenuFilter { get; }
    public abstract string MenuGraph { get; }

    /// <summary>Russian: 5 стикеров и напоминаний - the word follows the number; one method, not concatenation.</summary>
    public abstract string GraphToday(int count);
    public abstract string StickerCount(int count);
    public abstract string FolderClosed(string name);
    public abstract string QuickNotePlaceholderIn(string folder);
    /// <summary>
    /// Every StickerColor value needs a name in each language; a color added to the enum has to be
    /// handled in both subclasses.
    /// </summary>
    public abstract string ColorName(StickerColor color);

    // --- Filter panel ---

    public abstract string FilterColorsHint { get; }
    public abstract string FilterTagsHint { get; }
    public abstract string FilterSectionReminder { get; }
    public abstract string FilterWithReminder { get; }
    public abstract string FilterReset { get; }
    /// <summary>
    /// The count is how many stickers the filter will show; zero still needs a phrase here, and
    /// FilterNothing names the folder instead.
    /// </summary>
    public abstract string FilterShow(int count);
    public abstract string FilterNothing(string folder);

    // --- Search ---

    public abstract string SearchPlaceholder { get; }
    public abstract string SearchFound(int count);

    // --- Drag and undo ---

    public abstract string DragHint { get; }
    public abstract string UndoReturn { get; }

    // --- Attachments ---

    public abstract string AttachAddTitle { get; }
    public abstract string AttachCamera { get; }
    public abstract string AttachGallery { get; }
    public abstract string AttachFile { get; }

    /// <summary>"3 / 5" - one of how many in the viewer's heading.</summary>
    public abstract string ViewerPosition(int index, int count);
    public abstract string PhotoName { get; }

    // --- Repeat choices ---

    public abstract string RepeatEveryDay { get; }
    public abstract string RepeatWeekdays { get; }
    public abstract string RepeatByDays { get; }

    // --- Notifications ---

    public abstract string NotifyChannelReminders { get; }

    /// <summary>"Snooze 10 min" - the notification's snooze button.</summary>
    public abstract string NotifySnooze(int minutes);
    public abstract string NotifyDone { get; }
    public abstract string NotifyUntitled { get; }
    public abstract string FiredTitle { get; }
    /// <summary>
    /// The count of reminders that went off together; it picks the word form just as the other
    /// counting methods do.
    /// </summary>
    public abstract string FiredCount(int count);
    public abstract string FiredAt(string time);
    public abstract string FiredOn(string when);
    public abstract string FiredDue(string when);

    /// <summary>"Ещё 2" - the count of the reminders hidden behind the note in hand.</summary>
    public abstract string FiredMore(int count);
    public abstract string FiredSnoozeFor { get; }

    /// <summary>Russian: N минут - the word follows the number; one method, not concatenation.</summary>
    public abstract string MinutesShort(int minutes);
    public abstract string OneHour { get; }
    public abstract string SnoozeTomorrow { get; }
    public abstract string SkipOccurrence { get; }
    public abstract string OtherTime { get; }
    public abstract string FiredMoreChoices { get; }

    // --- Permissions ---

    public abstract string PermNotifyTitle { get; }
    public abstract string PermNotifyText { get; }
    public abstract string PermNotifyOffText { get; }
    public abstract string PermExactTitle { get; }
    public abstract string PermExactText { get; }
    public abstract string PermImportantTitle { get; }
    public abstract string PermImportantText { get; }
    public abstract string PermBatteryTitle { get; }
    public abstract string PermBatteryText { get; }
    public abstract string PermContinue { get; }
    public abstract string PermOpenSettings { get; }
    public abstract string PermNotNow { get; }
    public abstract string PermStripNotifications { get; }
    public abstract string PermStripLate { get; }
    public abstract string PermStripImportant { get; }
    public abstract string PermFix { get; }

    // --- Schedule and graph ---

    public abstract string GraphDay { get; }
    public abstract string GraphWeek { get; }

    /// <summary>The pattern of a day's heading: the date and the weekday, both in the language setting.</summary>
    public abstract string GraphDayPattern { get; }

    public abstract string GraphDayLine(string date, int count);
    /// <summary>
    /// The week range gets the dates themselves and a format provider, not preformatted text, so
    /// each language can decide how to merge the month and year when both ends share them.
    /// </summary>
    public abstract string GraphWeekRange(DateOnly from, DateOnly to, IFormatProvider formats);
    public abstract string GraphEmpty { get; }
    public abstract string GraphStackAnd(string title);
    /// <summary>
    /// The number of stickers beyond those listed in the stack.
    /// </summary>
    public abstract string GraphStackMore(int count);

    // --- Reminder: phone ---

    public abstract string PhoneSoundHint { get; }
    public abstract string NotificationSound { get; }
    public abstract string NotificationSoundHint { get; }
    public abstract string PhoneSnoozeHint { get; }

    // --- Reminder: lock screen ---

    public abstract string LockScreenText { get; }
    public abstract string LockScreenTextHint { get; }

    // --- Summaries and resolutions ---

    public abstract string SummarySound { get; }
    public abstract string SummaryNoSound { get; }
    public abstract string PermSummaryNotifications { get; }
    public abstract string PermSummaryLate { get; }
    public abstract string PermSummaryImportant { get; }
    public abstract string ReportAttachedPhone { get; }

    // --- Preview window ---

    public abstract string InkSampleTitle { get; }
    public abstract string InkSampleText { get; }
    public abstract string FontSample { get; }

    // --- Settings: language picker, export copy ---

    public abstract string LanguageLabel { get; }
    public abstract string CopyToFolder { get; }
    public abstract string ExportFolderLabel { get; }
    public abstract string ChangeFolder { get; }
    public abstract string SummaryCopyAfterEdit { get; }
    public abstract string SummaryCopyDaily { get; }
    public abstract string SummaryCopyOnStart { get; }
    public abstract string SummaryNoCopy { get; }

    // --- Sizes ---

    public abstract string Megabytes(int megabytes);

    // --- Phone pages ---

    public abstract string PhoneHelloTitle { get; }
    public abstract string PhoneHelloText { get; }
    public abstract string PhoneSkillsText { get; }
    /// <summary>
    /// The same for the phone's privacy page, which has its own wording.
    /// </summary>
    public abstract string PhonePrivacyText(string exportLink);
    public abstract string PhoneShowTipsHint { get; }

    // --- Update ---

    public abstract string UpdateAvailable(string version);
    public abstract string UpdateDownload { get; }
    public abstract string UpdateLine(string version);

    // --- Phone settings ---

    public abstract string PhoneBlockSync { get; }

    /// <summary>"New device login code" / "Код для входа на новое устройство" - the signature caption of the sync QR.</summary>
    public abstract string SyncQrCaption { get; }

    public abstract string SyncEmojiWarning { get; }

    /// <summary>The hint above the letter-typing boxes.</summary>
    public abstract string SyncCodeTypingHint { get; }
    public abstract string PhoneSyncLeaveHint { get; }

    /// <summary>"Point the camera at the code shown on this device".</summary>
    public abstract string SyncScanHint { get; }

    /// <summary>"Enter the code manually" - the jump from the scanner to the letter boxes.</summary>
    public abstract string SyncEnterManually { get; }

    /// <summary>"Scan code" - the scanner's heading, reached from the manual-entry page.</summary>
    public abstract string SyncScanCode { get; }

    /// <summary>"This is not a Belvarix sync code".</summary>
    public abstract string SyncNotOurCode { get; }

    // --- Phone overflow menu ---

    /// <summary>The overflow-menu caption that pulls the latest changes.</summary>
    public abstract string SyncPullRelease { get; }

    /// <summary>"Другие действия" - the overflow menu entry leading to sync, feedback, settings, and about.</summary>
    public abstract string SyncStripMore { get; }

    /// <summary>"Обновить" - the additional entry in the overflow menu when the update strip hides behind it.</summary>
    public abstract string SyncStripUpdate { get; }

    /// <summary>"Копий конфликта: N" - the number of stickers the sync set aside.</summary>
    public abstract string SyncConflictCopies(int count);

    /// <summary>"Ctrl+" on Windows and Linux, "⌘" on macOS, followed by the key.</summary>
    protected static string Shortcut(string key) =>
        OperatingSystem.IsMacOS() ? $"⌘{key}" : $"Ctrl+{key}";

    /// <summary>Only the language subclasses create texts.</summary>
    protected Texts() { }

    /// <summary>The Russian texts.</summary>
    public static Texts Russian { get; } = new RussianTexts();

    /// <summary>The English texts.</summary>
    public static Texts English { get; } = new EnglishTexts();
}
