/*
 * Supplies the Russian wording for every text the base Texts type asks for, as fixed literals,
 * small phrase-building methods and date format patterns. Most members return a constant string.
 * The methods join caller-supplied numbers, names and already-formatted times into sentences, and
 * pass count-dependent nouns to Plural.Russian as three forms in the order one, few, many. The
 * static Culture is used only for decimal file sizes; GraphWeekRange formats with whatever
 * provider the caller passes. Apart from Culture and the two abbreviation lists, no member keeps
 * state, so calls can come in any order and repeat freely.
 */
using System;
using System.Globalization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Localization;

/// <summary>Полностью русский интерфейс.</summary>
internal sealed class RussianTexts : Texts
{
    /// <summary>
    /// Fixed to Russian rather than taken from the current thread, so file sizes get a comma
    /// decimal separator whatever the machine is set to. GetCultureInfo returns a cached read-only
    /// culture, so one static instance serves every object of this class.
    /// </summary>
    private static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Kept equal to the name passed to GetCultureInfo above, so the culture this class reports and
    /// the one it formats numbers with stay the same.
    /// </summary>
    public override string CultureName => "ru-RU";

    public override string SettingsTitle => "Настройки";
    public override string Done => "Готово";
    public override string Undo => "Отменить";
    public override string Delete => "Удалить";
    /// <summary>
    /// The ellipsis here, and in the other "…" texts below, is the single character "…", not three
    /// full stops; keep it that way when editing so the texts stay consistent.
    /// </summary>
    public override string Choose => "Выбрать…";
    /// <summary>
    /// Section headers such as this one, SectionTextColor, SectionFont, SectionRemind,
    /// SectionRepeat, SectionColor, FilterSectionReminder and BlockSync are capitalised inside the
    /// literal itself. Nothing in this class upper-cases them, so an edit must keep the capitals.
    /// </summary>
    public override string SectionTags => "ТЕГИ";
    public override string Untitled => "Без заголовка";

    /// <summary>
    /// Uses a spaced em dash between the app name and the window purpose, the same form as
    /// ReportWindowTitle, so both window titles read alike.
    /// </summary>
    public override string SettingsWindowTitle => "Belvarix — настройки";
    public override string QuitApp => "Выйти из Belvarix";

    public override string SystemDefault => "Как в системе";
    public override string WeekStartsOn => "Неделя начинается с";
    public override string Monday => "Понедельник";
    public override string Sunday => "Воскресенье";
    public override string DateFormatLabel => "Формат даты";
    public override string TimeFormatLabel => "Формат времени";
    public override string SectionTextColor => "ЦВЕТ ТЕКСТА";
    public override string InkTinted => "Оттенок стикера";
    public override string InkBlack => "Чёрный";
    public override string SectionFont => "ШРИФТ";
    public override string PageCapacity => "Стикеров на странице";
    public override string PageCapacityHint => "От этого зависит высота окна у края";

    public override string EdgeFlip => "Перелистывать страницу у края";
    public override string EdgeFlipHint => "Если держать карточку у верхней или нижней границы стопки";
    public override string PlaceAbove => "Над стопкой";
    public override string PlaceBelow => "Под стопкой";
    public override string NewReminderDateLabel => "Дата нового напоминания";
    public override string NewReminderDateTomorrow => "Завтра";
    public override string NewReminderDateToday => "Сегодня";
    public override string NewReminderDateByTime => "По времени суток";
    /// <summary>
    /// The 18:00 boundary exists here only as words in the sentence; nothing in this class computes
    /// it. If the cutoff changes, this hint has to be edited by hand.
    /// </summary>
    public override string NewReminderDateHint =>
        "С какой даты начинается новое напоминание. По времени суток: до 18:00 — сегодня, позже — завтра. Дату можно поменять в самом напоминании";
    public override string FoldersEmpty => "Папок пока нет. Они появятся, когда у стикеров будут теги.";
    /// <summary>
    /// Describes where fired stickers from another page are placed; PlaceAbove and PlaceBelow are
    /// the two choices it refers to.
    /// </summary>
    public override string PlacementHint => "Где встают сработавшие с другой страницы. Нет места — встанут с другой стороны";
    public override string VisibleReminders => "Показывать сразу";
    public override string VisibleRemindersHint => "Следующее ждёт решения по одному из них";
    public override string SnoozeMinutes => "Откладывать на, минут";
    public override string SnoozeMinutesHint => "Часами на карточке; точный срок — в самом стикере";
    public override string ReminderSound => "Звук напоминания";
    public override string ReminderSoundHint => "Короткий сигнал, когда напоминание выезжает";
    public override string TestSound => "Проверить";
    public override string QuietInGames => "Игровой режим";
    public override string QuietInGamesHint => "Отключает уведомления во время игры";

    public override string AutoExport => "Автоэкспорт в папку";
    public override string AutoExportHint => "Копия стикеров файлами .md — читается без приложения";
    public override string ExportAfterEdit => "Сразу после правки";
    public override string ExportDaily => "Раз в сутки";
    public override string ExportOnStart => "При запуске";
    public override string CompressImages => "Сжимать картинки";
    /// <summary>
    /// The 1920 px limit is text only. No member of this class holds that number, so the hint must
    /// be kept in step by hand.
    /// </summary>
    public override string CompressImagesHint => "Уменьшать фото больше 1920 px";
    public override string AttachmentSize => "Размер вложения";
    public override string AttachmentSizeHint => "Большие файлы утяжеляют базу и копию в папке";
    public override string ExportNow => "Экспортировать…";
    public override string Import => "Импортировать…";
    /// <summary>
    /// Being expression-bodied, this property calls OperatingSystem.IsMacOS on every read. macOS
    /// gets the log-in wording, and every other system, whatever it is, gets the "with Windows"
    /// wording.
    /// </summary>
    public override string Autostart =>
        OperatingSystem.IsMacOS() ? "Запускать при входе в систему" : "Запускать вместе с Windows";
    public override string AutostartHint => "Приложение появится у края экрана сразу после входа в систему";
    public override string ShowTips => "Показать подсказки";
    public override string ShowTipsHint => "Стикеры знакомства вернутся наверх первой страницы";

    /// <summary>
    /// The version is appended exactly as given, with no prefix or trimming. A null version
    /// concatenates as empty and yields just "Версия ".
    /// </summary>
    public override string VersionLine(string version) => "Версия " + version;
    public override string VersionAuto => "Обновления приходят сами";
    /// <summary>
    /// The caller's version string comes first and is followed by the feminine "скачана", so the
    /// sentence reads naturally when the version is a bare number.
    /// </summary>
    public override string VersionReady(string version) => version + " скачана и установится при выходе";
    public override string UpdateReady(string version) => "Belvarix " + version + " готова";
    public override string UpdateRestart => "Перезапустить";
    public override string UpdateLater => "Позже";

    public override string ReportRow => "Сообщить об ошибке";
    public override string ReportRowHint => "Описание и журнал ошибок уйдут автору. Текст стикеров — нет";
    public override string ReportWindowTitle => "Belvarix — сообщить об ошибке";
    public override string ReportWhat => "Что случилось";
    public override string ReportWhatHint => "Что делал и что пошло не так";
    public override string ReportContact => "Как с тобой связаться";
    public override string ReportContactHint => "Telegram или почта — если нужен ответ";
    public override string ReportOptional => "необязательно";
    /// <summary>
    /// Chosen on every read, like Autostart: macOS names macOS and every other system names
    /// Windows. The Android wording is a separate property, ReportAttachedPhone, and is not picked
    /// here.
    /// </summary>
    public override string ReportAttached => OperatingSystem.IsMacOS()
        ? "Вместе с описанием уйдут версия, macOS и журнал ошибок"
        : "Вместе с описанием уйдут версия, Windows и журнал ошибок";
    public override string ReportShow => "Показать";
    public override string ReportHide => "Скрыть";
    public override string ReportSend => "Отправить";
    public override string ReportSending => "Отправляется…";
    public override string ReportSent => "Спасибо, отчёт отправлен";
    /// <summary>
    /// Like most texts here, this one addresses the user informally ("проверь", "попробуй").
    /// NoOtherPagesInFilter and CantOpenType use the formal form, so check the register when adding
    /// new texts.
    /// </summary>
    public override string ReportOffline => "Не удалось отправить — проверь интернет";
    public override string ReportTooMany => "Слишком много отчётов подряд — попробуй через час";
    public override string ReportRejected => "Сервер не принял отчёт";
    public override string ReportVersion => "Версия";
    public override string ReportSystem => "Система";
    public override string ReportLanguage => "Язык";
    public override string ReportLog => "Журнал";
    public override string ReportLogEmpty => "пусто";

    public override string BlockLanguage => "Язык и регион";
    public override string BlockLook => "Вид";
    public override string BlockStack => "Стопка у края";
    public override string BlockReminders => "Напоминания";
    public override string BlockData => "Данные";
    public override string BlockSystem => "Система";

    public override string ConflictTag => "конфликт";
    /// <summary>
    /// A blank, whitespace-only or null device gives only the title plus "(копия)". Otherwise the
    /// device name is trimmed and wrapped in guillemets. Example: title "Список", device " Ноутбук
    /// " gives "Список (копия с «Ноутбук»)".
    /// </summary>
    public override string ConflictCopy(string title, string device) =>
        string.IsNullOrWhiteSpace(device) ? title + " (копия)" : title + " (копия с «" + device.Trim() + "»)";

    public override string BlockSupport => "Поддержать Belvarix";
    public override string SupportIntro => "Belvarix делается в свободное время и без рекламы. Версия для iPhone выйдет, когда наберётся на аккаунт разработчика Apple и Mac для сборки";
    public override string SupportBoostyHint => "Карты российских банков · подписка или разовый донат";
    public override string SupportPatreonHint => "Зарубежные карты · подписка";

    public override string SummaryExportOn => "Копия в папку: вкл";
    public override string SummaryExportOff => "Копия в папку: выкл";
    public override string SummaryCopyAfterEdit => "Копия после правки";
    public override string SummaryCopyDaily => "Копия раз в сутки";
    public override string SummaryCopyOnStart => "Копия при запуске";
    public override string SummaryNoCopy => "Без копии";
    /// <summary>
    /// The hours, count and minutes summaries here use unchanging abbreviations or a fixed phrase,
    /// so they skip Plural.Russian and simply print the number: SummaryHours(5) gives "5 ч".
    /// </summary>
    public override string SummaryHours(int hours) => hours + " ч";
    public override string SummaryPerPage(int count) => count + " на странице";
    public override string SummarySnooze(int minutes) => minutes + " мин";

    public override string PickExportFolder => "Папка для стикеров";
    public override string NeverExported => "Ещё не выгружалось";
    public override string ExportFolderMissing => "Не удалось: папка недоступна";
    public override string ExportAccessDenied => "Не удалось: нет доступа к папке";
    public override string ExportWriteFailed => "Не удалось записать файлы";
    /// <summary>
    /// Whole megabytes with no decimals; compare the double Megabytes overload below, which always
    /// shows one decimal place.
    /// </summary>
    public override string AttachmentLimit(int megabytes) => "до " + megabytes + " МБ";
    /// <summary>
    /// An int argument binds to this overload rather than the double one: Megabytes(5) gives "5
    /// МБ", while Megabytes(5.0) gives "5,0 МБ".
    /// </summary>
    public override string Megabytes(int megabytes) => megabytes + " МБ";

    /// <summary>
    /// The noun follows the count; the three forms are given in the order one, few, many, matching
    /// the other Plural.Russian calls in this class.
    /// </summary>
    public override string Exported(int stickers) => "Выгружено: " + stickers + " " + Plural.Russian(stickers, "стикер", "стикера", "стикеров");
    public override string LastExport(string when) => "Последний: " + when;
    public override string Imported(int added, int updated, int unchanged, int skipped)
    {
        // Added, updated and unchanged are always printed, zeros included. Example: (2, 1, 0, 0)
        // gives "Добавлено 2, обновлено 1, без изменений 0".
        string text = "Добавлено " + added + ", обновлено " + updated + ", без изменений " + unchanged;
        // The skipped part is appended only for a positive count, so (2, 1, 0, 3) adds ",
        // пропущено 3", while zero or a negative count leaves the sentence as built.
        return skipped > 0 ? text + ", пропущено " + skipped : text;
    }

    /// <summary>
    /// Matches the font name exactly and case-sensitively. Any other name, a different casing or
    /// null falls through to the discard arm and gets an empty note. The "by default" remark is
    /// only text and sets no default.
    /// </summary>
    public override string FontNote(string font) => font switch
    {
        "Nunito" => "Скруглённые окончания, мягкая и спокойная",
        "Rubik" => "Слегка скруглённые углы, плотная",
        "Onest" => "Нейтральная и очень читабельная",
        "Comfortaa" => "Самая круглая — по умолчанию",
        "Ruda" => "Круглая и компактная",
        _ => "",
    };

    public override string FontSample => "Купить хлеб";

    public override string NothingMatchesFilter => "Под фильтр ничего не подошло";
    public override string NewSticker => "Новый стикер";
    public override string StickerDeleted => "Стикер удалён";

    public override string FilterTip => "Фильтр";
    public override string NoTagsYet => "Тегов пока нет";
    public override string SectionColor => "ЦВЕТ";
    public override string ResetFilter => "Сбросить фильтр";
    public override string MoveToNewPage => "На новую страницу";
    /// <summary>
    /// Uses the formal "Сбросьте", unlike the informal tone of most texts here.
    /// </summary>
    public override string NoOtherPagesInFilter => "В текущем фильтре других страниц нет. Сбросьте фильтр, чтобы перенести стикер.";
    public override string NoOtherPages => "Других страниц нет.";
    public override string NewPage => "Новая страница";
    /// <summary>
    /// The page number is printed exactly as passed, so the caller decides whether pages count from
    /// one.
    /// </summary>
    public override string MoveToPage(int page) => "На страницу " + page;
    public override string Page(int page) => "Страница " + page;
    public override string AttachmentCount(int count) => count + " " + Plural.Russian(count, "вложение", "вложения", "вложений");

    public override string TraySummon => "Выдвинуть стикеры";
    public override string TrayQuit => "Выйти";
    public override string Reminder => "Напоминание";
    public override string Overdue => "Просрочено";
    /// <summary>
    /// The time arrives already formatted, and the word is lowercase, so Today, Tomorrow and
    /// Yesterday can follow another word or separator in a longer line.
    /// </summary>
    public override string Today(string time) => "сегодня " + time;
    public override string Tomorrow(string time) => "завтра " + time;
    public override string Yesterday(string time) => "вчера " + time;
    /// <summary>
    /// Starts with " · " so the result can be appended directly after another text. The one and
    /// many forms are both "раз": times = 1 gives " · пропущено 1 раз".
    /// </summary>
    public override string Missed(int times) => " · пропущено " + times + " " + Plural.Russian(times, "раз", "раза", "раз");
    /// <summary>
    /// Minutes use the abbreviation "мин", which does not change with the number, so no plural
    /// choice is needed; the same holds for NotifySnooze and MinutesShort.
    /// </summary>
    public override string SnoozeFor(int minutes) => "Отложить на " + minutes + " мин";

    /// <summary>
    /// These are .NET custom date format strings: "ddd" is the abbreviated weekday, "MMMM" the full
    /// month name and "MMM" the abbreviated one. The names come from the format provider they are
    /// used with, not from WeekdayShort or MonthShort below.
    /// </summary>
    public override string WeekdayDayMonthPattern => "ddd, d MMMM";
    public override string DayMonthYearPattern => "d MMMM yyyy";
    public override string ShortWeekdayDayMonthPattern => "ddd, d MMM";
    public override string DayMonthPattern => "d MMMM";

    /// <summary>
    /// Index 0 is Sunday, the same order as DayOfWeek, so (int)DayOfWeek.Monday, which is 1, picks
    /// "пн". The array is created once per instance and exposed read-only through the interface.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<string> WeekdayShort { get; } = new[] { "вс", "пн", "вт", "ср", "чт", "пт", "сб" };
    /// <summary>
    /// Zero-based, so month number minus one is the index: month 5 gives index 4, "май", which is
    /// short enough to stay a full word.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<string> MonthShort { get; } = new[] { "янв", "фев", "мар", "апр", "май", "июн", "июл", "авг", "сен", "окт", "ноя", "дек" };

    public override string HideToStack => "Спрятать в стопку";
    public override string ColorTip => "Цвет стикера";
    public override string TagsTip => "Теги";
    public override string NewTag => "Новый тег";
    public override string Add => "Добавить";
    public override string SectionRemind => "НАПОМНИТЬ";
    public override string Remove => "Убрать";
    /// <summary>
    /// The label «Важное» is quoted again in PermImportantTitle, PermImportantText,
    /// PermStripImportant and PermSummaryImportant; renaming it here means updating those literals
    /// too.
    /// </summary>
    public override string Important => "Важное";
    public override string ImportantHint => "Придёт в любом случае";
    public override string InHour => "Через час";
    public override string ThisEvening => "Сегодня вечером";
    public override string TomorrowMorning => "Завтра утром";
    public override string NextWeek => "Через неделю";
    public override string SectionRepeat => "ПОВТОРЯТЬ";
    public override string PickWeekdays => "Выбрать день недели";
    public override string EveryMonth => "Каждый месяц";
    public override string EveryYear => "Каждый год";
    public override string NoRepeat => "Не повторять";
    public override string AttachTip => "Прикрепить файл";
    public override string DeleteStickerTip => "Удалить стикер";
    public override string Open => "Открыть";
    public override string SaveAs => "Сохранить как…";
    public override string UndoDeleteTip => "Отменить удаление";
    public override string BackTip => "Назад";
    public override string NextTip => "Дальше";
    public override string TitlePlaceholder => "Заголовок";
    public override string TextPlaceholder => "Текст";
    /// <summary>
    /// Edit and view tips show the same key letter, so both describe one shortcut. The key text
    /// itself comes from the base Shortcut method.
    /// </summary>
    public override string EditModeTip => "Править · " + Shortcut("E");
    public override string ViewModeTip => "Вид · " + Shortcut("E");
    public override string FormatBoldTip => "Жирный · " + Shortcut("B");
    public override string FormatItalicTip => "Курсив · " + Shortcut("I");
    /// <summary>
    /// Strike-through, list and checklist get no shortcut suffix, unlike bold and italic above.
    /// </summary>
    public override string FormatStrikeTip => "Зачёркнутый";
    public override string FormatListTip => "Список";
    public override string FormatChecklistTip => "Чеклист";
    public override string CopyTextTip => "Скопировать весь текст · " + Shortcut("A");
    public override string ShareTip => "Поделиться: копировать в буфер";
    public override string ShareTitle => "Поделиться стикером";
    /// <summary>
    /// The paste hint names Ctrl+V literally; it is not built through Shortcut like the tips above.
    /// </summary>
    public override string ShareModeHint => "Кнопка копирует стикер в буфер, дальше Ctrl+V в мессенджере";
    public override string ShareAsFile => "Файлом";
    public override string ShareAsText => "Текстом";
    public override string TimePassed => "Это время уже прошло";

    public override string EveryDay => "каждый день";
    public override string Weekdays => "будни";
    public override string LastDayOfMonth => "последний день";
    /// <summary>
    /// The February example is fixed text; this class does not compute month lengths.
    /// </summary>
    public override string MonthlyLastDayNote => "31-е — это последний день месяца: в феврале 28-е";
    public override string DaysCount(int days) => days + " " + Plural.Russian(days, "день", "дня", "дней");
    /// <summary>
    /// The suffix "-е" is added to any number unchanged: 31 gives "31-е", 2 gives "2-е".
    /// </summary>
    public override string DayOfMonth(int day) => day + "-е";

    public override string CustomDateHint(string date, string time) => "Дата — " + date + ", время — " + time;
    /// <summary>
    /// MonthLetters and MinuteLetters are the same "мм", so the two field placeholders cannot be
    /// told apart by their text alone.
    /// </summary>
    public override string DayLetters => "дд";
    public override string MonthLetters => "мм";
    public override string YearLetters => "гггг";
    public override string HourLetters => "чч";
    public override string MinuteLetters => "мм";

    public override string CantOpenType => "Такой файл не открывается из стикера — сохраните его";
    public override string FileBadge => "ФАЙЛ";
    public override string AttachDialogTitle => "Прикрепить к стикеру";
    public override string SaveAttachmentTitle => "Сохранить вложение";
    public override string Screenshot => "Скриншот";
    public override string IsFolder => "это папка";
    public override string CantRead => "не удалось прочитать";
    public override string CantAttachThis => "Этот файл не прикрепить";
    /// <summary>
    /// The name is wrapped in guillemets and inserted as given, without trimming.
    /// </summary>
    public override string CantOpen(string name) => "Не удалось открыть «" + name + "»";

    /// <summary>
    /// Bytes are printed as a plain integer with no culture formatting, unlike the kilobyte and
    /// megabyte forms that use Culture.
    /// </summary>
    public override string Bytes(long bytes) => bytes + " Б";
    /// <summary>
    /// The "0" format rounds to a whole number: 12.6 gives "13 КБ".
    /// </summary>
    public override string Kilobytes(double kilobytes) => kilobytes.ToString("0", Culture) + " КБ";
    /// <summary>
    /// Always one decimal place with the Russian comma: 2.34 gives "2,3 МБ".
    /// </summary>
    public override string Megabytes(double megabytes) => megabytes.ToString("0.0", Culture) + " МБ";
    public override string TooBig(long megabytes) => "больше " + megabytes + " МБ";
    /// <summary>
    /// The reason is appended after the quoted name, so the lowercase reasons (IsFolder, CantRead,
    /// TooBig) fit straight in. Example: RejectedFile("a.pdf", TooBig(50)) gives "«a.pdf» больше 50
    /// МБ".
    /// </summary>
    public override string RejectedFile(string name, string reason) => "«" + name + "» " + reason;
    public override string NotAttached(int count) => "Не прикреплено файлов: " + count;

    public override string HelloTitle => "Привет! Я живу за краем";
    /// <summary>
    /// Line breaks are written as "\r\n", and a doubled pair makes an empty line between
    /// paragraphs; the other multi-line texts follow the same convention.
    /// </summary>
    public override string HelloText =>
        "Наведи курсор на правый край экрана и чуть подержи — выедет стопка стикеров.\r\n" +
        "Главного окна у меня нет: всё здесь, за краем.\r\n\r\nЭту карточку у края убери галочкой — она уедет в стопку.";
    public override string SkillsTitle => "Что умеет стикер";
    /// <summary>
    /// Written in Markdown syntax: backticks mark key names, and "- [ ]" makes an unchecked
    /// task-list item, which the second line invites the user to tick.
    /// </summary>
    public override string SkillsText =>
        "- `Ctrl+E` — оформленный вид или правка\r\n" +
        "- [ ] галочки в списке кликаются — попробуй\r\n" +
        "- перетащи файл на стикер или нажми `Ctrl+V` — он прикрепится\r\n" +
        "- колокольчик внизу — напоминание\r\n" +
        "- `#` внизу — теги";
    public override string PrivacyTitle => "Заметки только у тебя";
    /// <summary>
    /// The caller's link is inserted unchanged as the target of the Markdown link, while the link
    /// text stays fixed. It matches SyncWarningExport, so both read the same.
    /// </summary>
    public override string PrivacyText(string exportLink) =>
        "Нет аккаунта и облака: всё лежит на этом компьютере.\r\n" +
        "Значит, и бэкапа нет.\r\n\r\n" +
        "[Настроить автоэкспорт](" + exportLink + ") — папка с копиями стикеров в `.md`.";

    public override string BlockSync => "СИНХРОНИЗАЦИЯ";
    public override string SyncOff => "Выключена";
    /// <summary>
    /// The device noun takes its form from the count, and the already-formatted time follows after
    /// " · ".
    /// </summary>
    public override string SyncSummary(int devices, string when) => devices + " " + Plural.Russian(devices, "устройство", "устройства", "устройств") + " · " + when;
    public override string SyncIntro => "Стикеры лежат только на твоих устройствах. Мост соединяет их через сервер, который пересылает зашифрованное и прочитать его не может.";
    public override string Cancel => "Отмена";
    public override string SyncCreateBridge => "Создать мост";
    public override string SyncJoinBridge => "Подключить к мосту";
    public override string SyncWarningServer => "Сервер хранит заметки зашифрованными и ключа не знает.";
    public override string SyncWarningKey => "Ключ только на твоих устройствах. Потеряешь все — заметки не вернуть.";
    public override string SyncWarningBackup => "Это не резервная копия.";
    /// <summary>
    /// Same wording as the link text in PrivacyText; keep the two aligned.
    /// </summary>
    public override string SyncWarningExport => "Настроить автоэкспорт";
    public override string SyncWarningConfirm => "Понятно, создать мост";
    /// <summary>
    /// The three-minute lifetime is stated only in this text; nothing here enforces it.
    /// </summary>
    public override string SyncCodeHint => "Введи этот код на втором устройстве или наведи на QR камеру телефона. Код живёт 3 минуты и сменится сам.";
    public override string SyncCopy => "Скопировать";
    public override string SyncWaitingJoiner => "Ждём второе устройство…";
    public override string SyncEnterCode => "Введи код с первого устройства";
    public override string SyncCodePlaceholder => "7K3-9QF";
    public override string SyncJoin => "Подключиться";
    public override string SyncCheckEmoji => "Проверь, что значки совпадают на обоих экранах";
    public override string SyncEmojiMatch => "Совпадают";
    public override string SyncEmojiDiffer => "Не совпадают";
    public override string SyncWaitingConfirm => "Ждём подтверждения на первом устройстве…";
    public override string SyncNow => "Синхронизировать";
    public override string SyncLast(string when) => "Последняя: " + when;
    public override string SyncNever => "Ещё ни разу";
    public override string SyncRunning => "Синхронизируем…";
    public override string SyncNothingNew => "Всё уже совпадает";
    /// <summary>
    /// The sent == 0 branch is checked first, so received = 0 and sent = 0 still gives "Получено:
    /// 0". Example: (0, 4) gives "Отправлено: 4", and (3, 4) gives "Получено: 3, отправлено: 4".
    /// </summary>
    public override string SyncChanged(int received, int sent) =>
        sent == 0 ? "Получено: " + received : received == 0 ? "Отправлено: " + sent : "Получено: " + received + ", отправлено: " + sent;
    public override string SyncWhen => "Когда синхронизировать";
    public override string SyncModeManual => "По кнопке";
    public override string SyncModeEvents => "По событию";
    public override string SyncModeLive => "Сразу";
    public override string SyncProOnly => "Доступно в версии Pro";
    public override string SyncDevices => "Устройства";
    public override string SyncThisDevice => "это устройство";
    public override string SyncLastSeen(string when) => "был " + when;
    public override string SyncAddDevice => "Подключить ещё устройство";
    public override string SyncBridgeId => "Мост";
    public override string SyncPlan => "Тариф";
    public override string SyncPlanFree => "Бесплатный";
    public override string SyncPlanPro => "Pro";
    /// <summary>
    /// The date arrives already formatted and is placed after "Pro до ".
    /// </summary>
    public override string SyncPlanProUntil(string date) => "Pro до " + date;
    public override string SyncPromo => "Промокод";
    public override string SyncPromoApply => "Применить";
    /// <summary>
    /// A plus sign is written before the number of days, for example "+30" followed by the day noun
    /// chosen from the count.
    /// </summary>
    public override string SyncPromoAccepted(int days) => "Промокод принят: +" + days + " " + Plural.Russian(days, "день", "дня", "дней");
    public override string SyncPromoUnknown => "Такого промокода нет";
    public override string SyncPromoUsed => "Этот промокод уже применён";
    public override string SyncLeave => "Выйти из моста";
    public override string SyncLeaveHint => "Заметки останутся на этом компьютере";
    public override string SyncRevokeDevice => "Отключить";
    public override string SyncRevoking => "Отключаем устройство и меняем ключ моста…";
    /// <summary>
    /// The devices argument is one preformatted string inserted as is, so joining several device
    /// names is up to the caller; SyncRejoinWarning does the same.
    /// </summary>
    public override string SyncRejoinNeeded(string devices) => "Новый ключ не дошёл до " + devices + " — там нужно подключиться к мосту заново";
    public override string SyncRejoinWarning(string devices) => "У " + devices + " старое приложение: после смены ключа туда придётся подключаться заново. Нажми ещё раз, чтобы отключить";

    public override string SyncErrorOffline => "Сервер не отвечает";
    public override string SyncErrorRevoked => "Это устройство отключили от моста";
    public override string SyncErrorTooOften => "Слишком часто — попробуй позже";
    /// <summary>
    /// The forms are in the accusative ("минуту", "минуты", "минут") because they follow "через".
    /// </summary>
    public override string SyncErrorTooOftenIn(int minutes) =>
        "Слишком часто — попробуй через " + minutes + " " + Plural.Russian(minutes, "минуту", "минуты", "минут");
    public override string SyncErrorFull => "В мосте кончилось место";
    public override string SyncErrorProtocol => "Нужно обновить приложение";
    public override string SyncErrorKeyChanged => "Ключ моста сменили, пока это устройство было не в сети. Выйди из моста и подключись заново";
    public override string SyncErrorOther => "Не получилось. Попробуй ещё раз";
    public override string SyncErrorCodeNotFound => "Такого кода нет: он истёк, уже использован или набран с ошибкой. Возьми новый на первом устройстве";

    /// <summary>
    /// The count follows a colon, so the noun stays fixed and no plural choice is made.
    /// </summary>
    public override string SyncConflictCopies(int count) => "копия при конфликте: " + count;

    public override string BoardEmpty => "Стикеров пока нет. Запиши первый в поле внизу.";
    public override string QuickNotePlaceholder => "Запиши что-нибудь…";
    public override string FolderAll => "Все";
    public override string FolderUntagged => "Без тега";
    public override string FoldersTitle => "Папки";

    public override string MenuSearch => "Поиск";
    public override string MenuFilter => "Фильтр";
    public override string MenuGraph => "График";
    public override string GraphToday(int count) => count + " сегодня";
    public override string StickerCount(int count) => count + " " + Plural.Russian(count, "стикер", "стикера", "стикеров");
    /// <summary>
    /// The folder name is inserted inside guillemets exactly as passed; QuickNotePlaceholderIn
    /// quotes its folder the same way.
    /// </summary>
    public override string FolderClosed(string name) => "Папка «" + name + "» закрылась: в ней не осталось стикеров";
    public override string QuickNotePlaceholderIn(string folder) => "Новый стикер в «" + folder + "»…";

    public override string ColorName(StickerColor color)
    {
        // Seven colours have their own names; the discard arm gives "Графитовый" to every other
        // value, including any number that is not a named member.
        return color switch
        {
            StickerColor.Yellow => "Жёлтый",
            StickerColor.Amber => "Янтарный",
            StickerColor.Rose => "Розовый",
            StickerColor.Lilac => "Сиреневый",
            StickerColor.Blue => "Голубой",
            StickerColor.Teal => "Бирюзовый",
            StickerColor.Green => "Зелёный",
            _ => "Графитовый",
        };
    }

    /// <summary>
    /// The any/all wording describes how colour and tag filters combine; this class only supplies
    /// the words and applies no filter.
    /// </summary>
    public override string FilterColorsHint => "любой из выбранных";
    public override string FilterTagsHint => "все выбранные сразу";
    public override string FilterSectionReminder => "НАПОМИНАНИЕ";
    public override string FilterWithReminder => "с напоминанием";
    public override string FilterReset => "Сбросить";
    public override string FilterShow(int count) => "Показать " + count;
    /// <summary>
    /// Only null selects the general message. Any other string, even an empty one, goes into the
    /// guillemets, so "" gives "В «» нет стикеров под этот фильтр".
    /// </summary>
    public override string FilterNothing(string folder) => folder is null
        ? "Под этот фильтр стикеров нет"
        : "В «" + folder + "» нет стикеров под этот фильтр";

    public override string SearchPlaceholder => "Найти стикер";
    /// <summary>
    /// Zero has its own sentence. Any other count, including a negative one, takes the
    /// count-plus-noun branch followed by "во всех папках".
    /// </summary>
    public override string SearchFound(int count) => count == 0 ? "Ничего не нашлось" : count + " " + Plural.Russian(count, "стикер", "стикера", "стикеров") + " во всех папках";
    public override string DragHint => "Тяни, чтобы переставить";
    public override string UndoReturn => "Вернуть";

    public override string AttachAddTitle => "Добавить вложение";
    public override string AttachCamera => "Камера";
    public override string AttachGallery => "Галерея";
    public override string AttachFile => "Файл";
    /// <summary>
    /// Both numbers are printed as given, so the display reads "1 из 3" only if the caller passes a
    /// one-based index.
    /// </summary>
    public override string ViewerPosition(int index, int count) => index + " из " + count;
    public override string PhotoName => "Снимок";

    public override string RepeatEveryDay => "Каждый день";
    public override string RepeatWeekdays => "Будни";
    public override string RepeatByDays => "По дням";
    public override string NotifyChannelReminders => "Напоминания";
    /// <summary>
    /// Differs from SnoozeFor only by the missing "на"; keep both in mind when changing snooze
    /// wording.
    /// </summary>
    public override string NotifySnooze(int minutes) => "Отложить " + minutes + " мин";
    public override string NotifyDone => "Выполнено";
    /// <summary>
    /// Reminder, NotifyChannelReminders and this property share the same literal but are separate
    /// members, so each can change independently.
    /// </summary>
    public override string NotifyUntitled => "Напоминание";

    public override string FiredTitle => "Пора решить";
    /// <summary>
    /// The verb's ending follows the last digit: it is singular "о" only when count % 10 is 1 and
    /// count % 100 is not 11. So 1 and 21 give "сработало", while 11, 12 and 5 give "сработали";
    /// the noun after the number comes from Plural.Russian.
    /// </summary>
    public override string FiredCount(int count) =>
        "сработал" + (count % 10 == 1 && count % 100 != 11 ? "о" : "и") + " " + count + " "
        + Plural.Russian(count, "напоминание", "напоминания", "напоминаний");
    /// <summary>
    /// FiredAt, FiredOn and FiredDue receive time or date text already formatted and only add the
    /// fixed words around it.
    /// </summary>
    public override string FiredAt(string time) => "сработало в " + time;
    public override string FiredOn(string when) => "сработало " + when;
    public override string FiredDue(string when) => when + " · пора";
    public override string FiredMore(int count) => "ещё " + count;
    public override string FiredSnoozeFor => "Отложить на";
    public override string MinutesShort(int minutes) => minutes + " мин";
    public override string OneHour => "1 час";
    public override string SnoozeTomorrow => "Завтра";
    public override string SkipOccurrence => "Пропустить";
    public override string OtherTime => "Другое время…";
    public override string FiredMoreChoices => "ещё варианты ›";

    public override string PermNotifyTitle => "Чтобы напоминание дошло";
    public override string PermNotifyText =>
        "Belvarix покажет его в шторке и на экране блокировки, даже когда приложение закрыто. Сейчас Android спросит разрешение.";
    public override string PermNotifyOffText =>
        "Belvarix покажет его в шторке и на экране блокировки, даже когда приложение закрыто. Сейчас уведомления выключены — включи их в настройках.";
    public override string PermExactTitle => "Точное время";
    public override string PermExactText =>
        "Без этого напоминание может прийти на несколько минут позже. Включается вручную: «Будильники и напоминания» → Belvarix.";
    public override string PermImportantTitle => "«Важное» сквозь «Не беспокоить»";
    /// <summary>
    /// The inner straight quotes around the "Do not disturb" mode name are escaped with backslashes
    /// inside the C# literal and sit inside guillemets, unlike the guillemets-only quoting
    /// elsewhere.
    /// </summary>
    public override string PermImportantText =>
        "Важные напоминания будут звучать, даже когда телефон молчит. Android включает это только вручную: в настройках канала «Важное» — «Игнорировать режим \"Не беспокоить\"», а на Xiaomi/Redmi — доступ к режиму «Не беспокоить» для Belvarix.";
    public override string PermBatteryTitle => "Не давать системе усыплять Belvarix";
    public override string PermBatteryText =>
        "На части телефонов (Xiaomi, Samsung, Huawei) система усыпляет приложения ради батареи, и напоминания опаздывают. Сними ограничение для Belvarix.";
    public override string PermContinue => "Продолжить";
    public override string PermOpenSettings => "Открыть настройки";
    public override string PermNotNow => "Не сейчас";

    public override string PermStripNotifications => "Уведомления выключены — напоминания не придут";
    public override string PermStripLate => "Напоминания могут опаздывать";
    public override string PermStripImportant => "«Важное» не прозвучит в «Не беспокоить»";
    public override string PermFix => "Исправить";

    public override string GraphDay => "День";
    public override string GraphWeek => "Неделя";
    /// <summary>
    /// "dddd" is the full weekday name, unlike the abbreviated "ddd" in the earlier patterns.
    /// </summary>
    public override string GraphDayPattern => "dddd, d MMMM";
    /// <summary>
    /// Zero gets a "none" sentence. Other counts print the date, " · ", the number and the noun
    /// chosen by Plural.Russian.
    /// </summary>
    public override string GraphDayLine(string date, int count) => count == 0
        ? date + " · напоминаний нет"
        : date + " · " + count + " " + Plural.Russian(count, "напоминание", "напоминания", "напоминаний");
    /// <summary>
    /// Formats with the caller's provider, not Culture. Only the month numbers are compared.
    /// Example: 3 and 9 March give "3 — " followed by the end date in "d MMMM", while 30 December
    /// to 5 January format both ends in full.
    /// </summary>
    public override string GraphWeekRange(System.DateOnly from, System.DateOnly to, System.IFormatProvider formats) =>
        from.Month == to.Month ? from.Day + " — " + to.ToString("d MMMM", formats) : from.ToString("d MMMM", formats) + " — " + to.ToString("d MMMM", formats);
    public override string GraphEmpty => "Напоминаний пока нет";
    /// <summary>
    /// The title is wrapped in guillemets after "и"; GraphStackMore covers the remaining count
    /// instead of naming them.
    /// </summary>
    public override string GraphStackAnd(string title) => "и «" + title + "»";
    public override string GraphStackMore(int count) => "и ещё " + count;

    public override string PhoneSoundHint => "Короткий сигнал, когда напоминание срабатывает при открытом приложении";
    public override string NotificationSound => "Звук уведомлений…";
    public override string NotificationSoundHint => "Мелодию и вибрацию меняют в настройках Android";
    public override string PhoneSnoozeHint => "Кнопкой на стикере и смахиванием уведомления; точный срок — в самом стикере";
    public override string LockScreenText => "Текст на экране блокировки";
    public override string LockScreenTextHint => "Выключено — на заблокированном экране виден только заголовок стикера";
    public override string SummarySound => "звук";
    public override string SummaryNoSound => "без звука";
    public override string PermSummaryNotifications => "Уведомления выключены";
    public override string PermSummaryLate => "Могут опаздывать";
    public override string PermSummaryImportant => "«Важное» молчит в «Не беспокоить»";
    /// <summary>
    /// The Android counterpart of ReportAttached; it is a fixed literal with no operating-system
    /// check.
    /// </summary>
    public override string ReportAttachedPhone => "Вместе с описанием уйдут версия, Android и журнал ошибок";

    public override string InkSampleTitle => "Купить";
    public override string InkSampleText => "хлеб, батарейки";
    public override string LanguageLabel => "Язык";

    public override string CopyToFolder => "Копия в папку";
    public override string ExportFolderLabel => "Папка";
    public override string ChangeFolder => "Сменить";

    public override string PhoneHelloTitle => "Привет! Коснись меня";
    public override string PhoneHelloText => "Belvarix — стикеры для всего, что нельзя забыть. Коснись, чтобы открыть.";
    /// <summary>
    /// Uses Markdown bold and italic markers, then "- [ ]" task items separated by "\r\n".
    /// </summary>
    public override string PhoneSkillsText =>
        "**жирный**, *курсив*, списки\r\n- [ ] открыть стикер\r\n- [ ] поставить колокольчик\r\n- [ ] приложить фото\r\n- [ ] подержать и перетащить";
    /// <summary>
    /// As in PrivacyText, the link target is inserted unchanged, and the link text matches
    /// SyncWarningExport.
    /// </summary>
    public override string PhonePrivacyText(string exportLink) =>
        "Нет аккаунта и облака, а значит, нет и облачной копии.\r\n\r\n[Настроить автоэкспорт](" + exportLink + ")";
    public override string PhoneShowTipsHint => "Вернёт на доску стикеры знакомства";
    public override string UpdateAvailable(string version) => "Вышла " + version;
    public override string UpdateDownload => "Скачать";
    /// <summary>
    /// Combines UpdateAvailable's wording with the download action in one line, so both texts need
    /// the same edits.
    /// </summary>
    public override string UpdateLine(string version) => "Вышла " + version + " — скачать";
    public override string PhoneBlockSync => "Синхронизация";
    public override string SyncQrCaption => "Тот же код для камеры телефона";
    /// <summary>
    /// Quotes the SyncEmojiDiffer label «Не совпадают» word for word; changing that label means
    /// updating this sentence.
    /// </summary>
    public override string SyncEmojiWarning => "Если значки разные, кто-то чужой пытается подключиться. Нажми «Не совпадают» — мост не соединится.";
    public override string SyncCodeTypingHint => "Буквы и цифры, дефис можно не вводить";
    public override string PhoneSyncLeaveHint => "Стикеры останутся на этом устройстве";
    public override string SyncScanHint => "Наведи на код в настройках Belvarix на компьютере";
    public override string SyncEnterManually => "Ввести код вручную";
    public override string SyncScanCode => "Сканировать код";
    public override string SyncNotOurCode => "Это не код моста Belvarix";
    public override string SyncPullRelease => "Отпусти, чтобы синхронизировать";
    public override string SyncStripMore => "Подробнее";
    public override string SyncStripUpdate => "Обновить";
}
