using System.Globalization;
using Belvarix.Core.Model;

namespace Belvarix.Core.Localization;

/// <summary>
/// Всё рассчётное, что зависит от языка и региона: фразы интерфейса, неделя, календарь, форматы
/// даты и времени.
/// </summary>
public static class Regional
{
    /// <summary>
    /// Фразы интерфейса для выбранного языка. <see cref="UiLanguage.Auto"/> — язык ОС, а не
    /// региона: русский на русской системе, английский на всех остальных языках.
    /// </summary>
    public static Texts Texts(UiLanguage language, CultureInfo systemUi) => language switch
    {
        UiLanguage.Russian => Localization.Texts.Russian,
        UiLanguage.English => Localization.Texts.English,
        _ => systemUi.TwoLetterISOLanguageName == "ru" ? Localization.Texts.Russian : Localization.Texts.English,
    };

    /// <summary>
    /// Первый день недели: выбранный явно или принятый в регионе.
    /// </summary>
    public static DayOfWeek FirstDay(WeekStart start, CultureInfo region) => start switch
    {
        WeekStart.Monday => DayOfWeek.Monday,
        WeekStart.Sunday => DayOfWeek.Sunday,
        _ => region.DateTimeFormat.FirstDayOfWeek,
    };

    /// <summary>Порядок заголовков колонок: с <paramref name="first"/> начинается круг из семи дней.</summary>
    public static IReadOnlyList<DayOfWeek> Week(DayOfWeek first)
    {
        var week = new List<DayOfWeek>();
        // The modulo wraps around the enum, so a Saturday (6) start gives Saturday, Sunday, Monday
        // and so on, always seven distinct days.
        week.AddRange(Enumerable.Range(0, 7).Select(i => (DayOfWeek)(((int)first + i) % 7)));
        return week.AsReadOnly();
    }

    /// <summary>
    /// Культура, годная и для календаря, и для форматов текста: регион, если его календарь
    /// григорианский, иначе культура языка интерфейса.
    /// </summary>
    public static CultureInfo Formats(
        CultureInfo region, Texts texts, DateFormat date = DateFormat.System, TimeFormat time = TimeFormat.System)
    {
        var defaults = CultureInfo.GetCultureInfo(texts.CultureName);
        // Cultures from GetCultureInfo are read-only, so the clone is needed before the pattern
        // and name setters below. A region with a non-Gregorian calendar falls back to the
        // interface language's culture.
        var culture = (CultureInfo)(region.Calendar is GregorianCalendar ? region : defaults).Clone();
        var format = culture.DateTimeFormat;
        var uiFormat = defaults.DateTimeFormat;

        switch (date)
        {
            case DateFormat.DayMonthYear: format.ShortDatePattern = "dd.MM.yyyy"; break;
            case DateFormat.MonthDayYear: format.ShortDatePattern = "MM'/'dd'/'yyyy"; break;
            case DateFormat.Iso: format.ShortDatePattern = "yyyy-MM-dd"; break;
        }

        switch (time)
        {
            case TimeFormat.H24: format.ShortTimePattern = "H:mm"; break;
            case TimeFormat.A12:
                format.ShortTimePattern = "h:mm tt";
                // Some cultures have empty designators; without this fallback, "h:mm tt" could not
                // tell morning from evening.
                if (format.AMDesignator.Length == 0 || format.PMDesignator.Length == 0)
                {
                    format.AMDesignator = "AM";
                    format.PMDesignator = "PM";
                }

                break;
        }

        // Регион — числа, календарь и сетка; слова берутся у выбранного языка.
        format.MonthNames = uiFormat.MonthNames;
        // Genitive and abbreviated forms are copied as well, so day-month dates never mix the
        // region's month words with the interface language.
        format.MonthGenitiveNames = uiFormat.MonthGenitiveNames;
        format.AbbreviatedMonthNames = uiFormat.AbbreviatedMonthNames;
        format.AbbreviatedMonthGenitiveNames = uiFormat.AbbreviatedMonthGenitiveNames;
        format.DayNames = uiFormat.DayNames;
        format.AbbreviatedDayNames = uiFormat.AbbreviatedDayNames;
        format.ShortestDayNames = uiFormat.ShortestDayNames;
        return culture;
    }

    /// <summary>
    /// Образец ввода в человеческом виде: <c>dd.MM.yyyy</c> → <c>дд.ММ.гггг</c>. Литералы и
    /// разделители форматной культуры просто повторяются — их и так вводит человек.
    /// </summary>
    public static string PatternHint(string pattern, DateTimeFormatInfo format, Texts texts)
    {
        var hint = new System.Text.StringBuilder();

        // Each pass consumes a run of identical symbols, so "yyyy" becomes one year hint rather
        // than four.
        for (var i = 0; i < pattern.Length;)
        {
            var symbol = pattern[i];
            var run = 1;
            while (i + run < pattern.Length && pattern[i + run] == symbol)
            {
                run++;
            }

            switch (symbol)
            {
                // Runs of three or more d or M (day and month names) fall to the default branch
                // and are repeated as typed.
                case 'd' when run <= 2: hint.Append(texts.DayLetters); break;
                case 'M' when run <= 2: hint.Append(texts.MonthLetters); break;
                case 'y': hint.Append(texts.YearLetters); break;
                case 'H' or 'h': hint.Append(texts.HourLetters); break;
                case 'm': hint.Append(texts.MinuteLetters); break;
                // This mirrors the AM fallback in Formats, so the hint matches what an
                // empty-designator culture displays.
                case 't': hint.Append(format.AMDesignator.Length > 0 ? format.AMDesignator : "AM"); break;
                case '/': hint.Append(format.DateSeparator); break;
                case ':': hint.Append(format.TimeSeparator); break;
                case '\'' or '"':
                    // `'Z'` в образце выводится буквально внутри кавычек, не разделением поля.
                    var close = pattern.IndexOf(symbol, i + 1);
                    close = close < 0 ? pattern.Length : close;
                    hint.Append(pattern, i + 1, close - i - 1);
                    // The run covers both quotes. For an unclosed quote it ends one past the end,
                    // which stops the loop.
                    run = close - i + 1;
                    break;
                case '\\':
                    if (i + 1 < pattern.Length)
                    {
                        hint.Append(pattern[i + 1]);
                    }

                    // A trailing backslash still advances by two, which simply ends the loop.
                    run = 2;
                    break;
                default: hint.Append(symbol, run); break;
            }

            i += run;
        }

        // Trim removes spaces left at either end by literal runs in the pattern.
        return hint.ToString().Trim();
    }
}
