/*
 * Chooses one of four interface languages and turns Russian source strings into it. Init stores
 * the user's choice, keeping it only when it is one of the four codes, plus the system locale.
 * Pick then resolves the working Code, using the locale when the choice is "auto". T and F look
 * the Russian text up in the table for Code. Romanian and Ukrainian fall back to the English
 * table, and every path falls back to the Russian text itself. All state is static, and Code stays
 * "ru" until Init runs, so texts built before that come out in Russian.
 */
namespace DorveRia.Core;

/// <summary>
/// Static, so Code, Choice and SystemLanguage are shared by the whole process. Their setters are
/// private, and within this class only Init assigns them.
/// </summary>
public static class Lang
{
    /// <summary>
    /// The resolved code that T and F translate into. It is always "ru", "en", "ro" or "uk",
    /// because both branches of Pick return only those, and it stays "ru" until Init runs.
    /// </summary>
    public static string Code { get; private set; } = "ru";
    /// <summary>
    /// True only for English. Romanian and Ukrainian give false here, even though their missing
    /// entries also fall back to English texts.
    /// </summary>
    public static bool English => Code == "en";
    /// <summary>
    /// The stored user preference: one of the four codes, or "auto" when Init got anything else.
    /// That includes null, an empty string or another case such as "EN", because Known compares
    /// exactly.
    /// </summary>
    public static string Choice { get; private set; } = "auto";
    /// <summary>
    /// The locale string passed to Init, kept as given except that null becomes empty. It is not
    /// lowered or split here; FromSystem does that only while resolving.
    /// </summary>
    public static string SystemLanguage { get; private set; } = string.Empty;

    /// <summary>
    /// Sets all three properties in one call. Calling it again replaces them, and later T and F
    /// calls use the new Code, while strings already built keep their old language. Example:
    /// Init("auto", "ro_RO") keeps Choice "auto" and sets Code to "ro". Init("uk", "en-US") sets
    /// Code to "uk", because an explicit choice wins over the locale.
    /// </summary>
    public static void Init(string choice, string systemLanguage)
    {
        // Unknown choices are stored as "auto" rather than kept, so Choice never holds a value
        // that Pick would treat differently from "auto".
        Choice = Known(choice) ?? "auto";
        // The null guard keeps SystemLanguage non-null even when a caller passes null despite the
        // non-nullable parameter type.
        SystemLanguage = systemLanguage ?? string.Empty;
        // Pick receives the already filtered Choice, so "auto" goes straight to the system
        // language.
        Code = Pick(Choice, SystemLanguage);
    }

    /// <summary>
    /// Returns the input unchanged when it is exactly one of the four supported codes, otherwise
    /// null, so callers can chain it with ?? to supply a default. "auto" also gives null.
    /// </summary>
    public static string? Known(string? choice) =>
        choice is "ru" or "en" or "ro" or "uk" ? choice : null;

    /// <summary>
    /// Resolves a code without touching the stored state: a supported choice wins, otherwise the
    /// system language decides. Example: Pick(null, "ru-RU") gives "ru". Pick("fr", "de-DE") gives
    /// "en", because "fr" is not known and "de" maps to English.
    /// </summary>
    public static string Pick(string? choice, string? systemLanguage) =>
        Known(choice) ?? FromSystem(systemLanguage);

    /// <summary>
    /// Maps a locale string such as "uk-UA", "ro_MD" or "ru_RU.UTF-8" to one of the four codes by
    /// reading only its language part.
    /// </summary>
    public static string FromSystem(string? language)
    {
        // A missing or empty locale means English, not Russian, the same result as any unsupported
        // language below.
        if (string.IsNullOrEmpty(language)) return "en";
        // Cuts at the first of the usual locale separators: region after - or _, encoding after
        // the dot, modifier after @. For "ru_RU.UTF-8@euro" the first piece is "ru". Split always
        // returns at least one element, so index 0 is safe. A string that starts with a separator,
        // such as "-RU", gives an empty first piece, which falls to English.
        var code = language.Split(['-', '_', '.', '@'])[0];
        // Lowering makes "RU" or "Uk" match. "mo" also maps to Romanian, and every other language
        // goes to English.
        return code.ToLowerInvariant() switch
        {
            "ru" => "ru",
            "ro" or "mo" => "ro",
            "uk" => "uk",
            _ => "en"
        };
    }

    /// <summary>
    /// Translates into the current Code. The Russian string is both the lookup key and the last
    /// fallback, so a text with no entry anywhere still shows, in Russian.
    /// </summary>
    public static string T(string russian) => In(Code, russian);
    /// <summary>
    /// Translates first and formats second, so the translated template decides where the values
    /// land, and each translation must keep its key's placeholder indexes. Formatting uses
    /// CurrentCulture, not the chosen language. Example: the values 1920, 1080, 59.6, 4.8 and "12
    /// ms" give "1920×1080 · 60 fps · 4.8 Mbit/s · response 12 ms" in English under a dot-decimal
    /// culture, and "4,8" under a comma one. A template index beyond the supplied values makes
    /// string.Format throw FormatException.
    /// </summary>
    public static string F(string russian, params object[] values) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(russian), values);

    /// <summary>
    /// Core lookup for an explicit language, independent of Code. "ro" and "uk" try their own
    /// table, then English, then the Russian text. "en" tries English, then Russian. "ru" and any
    /// unrecognised code return the text unchanged. Example: In("uk", "Журнал") returns "Журнал"
    /// from the Ukrainian table, which equals the key. An output equal to the key therefore does
    /// not prove the entry is missing; Knows tells them apart.
    /// </summary>
    public static string In(string language, string russian) => language switch
    {
        "en" => ToEnglish(russian),
        "ro" => Ro.GetValueOrDefault(russian) ?? ToEnglish(russian),
        "uk" => Uk.GetValueOrDefault(russian) ?? ToEnglish(russian),
        _ => russian
    };

    /// <summary>
    /// The shared last step of every non-Russian path. Returning the key itself when En has no
    /// entry keeps the result non-null.
    /// </summary>
    public static string ToEnglish(string russian) =>
        En.GetValueOrDefault(russian) ?? russian;
    /// <summary>
    /// Checks only the English table, whatever Code is.
    /// </summary>
    public static bool Knows(string russian) => En.ContainsKey(russian);
    /// <summary>
    /// Reports whether a language has its own entry, ignoring fallbacks. Knows("ro", key) is false
    /// for a key found only in En, even though In("ro", key) would still return the English text.
    /// Russian and unknown codes report true, because In returns the Russian text itself for them.
    /// </summary>
    public static bool Knows(string language, string russian) => language switch
    {
        "ro" => Ro.ContainsKey(russian),
        "uk" => Uk.ContainsKey(russian),
        "en" => En.ContainsKey(russian),
        _ => true
    };

    /// <summary>
    /// English texts keyed by the exact Russian source. Ordinal comparison matches only character
    /// for character, so the guillemets «», the ellipsis … and the hyphen in Wi‑Fi must appear in
    /// calling code exactly as here. Entries with placeholders keep their key's indexes and format
    /// specifiers such as {2:0}, as F requires. The indexer-style initializer overwrites a repeated
    /// key instead of throwing, so a duplicate keeps only its last value.
    /// </summary>
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["Встроенный дисплей"] = "Built-in display",
        ["В прошлый раз программа закрылась, когда включала запись экрана. Нажмите «Попробовать снова»."] =
            "Last time the program closed while it was starting screen recording. Click “Try again”.",
        ["{0} не найден"] = "{0} was not found",
        ["Дисплей {0}"] = "Display {0}",
        ["Нужна macOS 12.3 или новее."] = "macOS 12.3 or later is needed.",
        ["Нет разрешения «Запись экрана и системного звука»."] = "No “Screen & System Audio Recording” permission.",
        ["macOS не дала ни одного дисплея."] = "macOS gave no display.",
        ["Основной дисплей"] = "Main display",
        ["Дисплей"] = "Display",
        ["macOS остановила запись экрана: {0}"] = "macOS stopped the screen recording: {0}",
        ["Кодировщик H.264 не создан (ошибка {0})."] = "The H.264 encoder was not created (error {0}).",
        ["Экран Mac на магнитоле машины"] = "Your Mac screen on the car screen",
        ["Mac и магнитола должны быть в одной сети Wi‑Fi, например на точке доступа телефона. На магнитоле откройте DorveRia."] =
            "The Mac and the car must be on the same Wi‑Fi network, for example the phone’s hotspot. In the car, open DorveRia.",
        ["Магнитола показывает четыре цифры. Введите их здесь:"] = "The car shows four digits. Type them here:",
        ["Подключить"] = "Connect",
        ["Отмена"] = "Cancel",
        ["Код с экрана магнитолы"] = "Code from the car screen",
        ["Магнитолы рядом"] = "Cars nearby",
        ["Запись экрана и системного звука"] = "Screen & System Audio Recording",
        ["Чтобы магнитола видела экран Mac."] = "So that the car can see the Mac screen.",
        ["Разрешить"] = "Allow",
        ["Универсальный доступ"] = "Accessibility",
        ["Чтобы касания и клавиатура магнитолы управляли Mac."] = "So that taps and the keyboard on the car control the Mac.",
        ["Локальная сеть"] = "Local Network",
        ["macOS не даёт программе искать магнитолу в сети."] = "macOS does not let the program look for the car on the network.",
        ["Открыть настройки"] = "Open Settings",
        ["Запись экрана выключена"] = "Screen recording is off",
        ["В прошлый раз программа закрылась, когда включала запись экрана."] = "Last time the program closed while it was starting screen recording.",
        ["Попробовать снова"] = "Try again",
        ["Перезапустить программу"] = "Restart the program",
        ["macOS применяет разрешение «Запись экрана и системного звука» после перезапуска программы."] =
            "macOS applies the “Screen & System Audio Recording” permission after the program restarts.",
        ["Разрешения macOS"] = "macOS permissions",
        ["Экономное (3 Мбит/с)"] = "Economy (3 Mbit/s)",
        ["Обычное (6 Мбит/с)"] = "Normal (6 Mbit/s)",
        ["Высокое (10 Мбит/с)"] = "High (10 Mbit/s)",
        ["Как в macOS"] = "As in macOS",
        ["Язык меняется полностью после перезапуска программы."] = "The language changes fully after the program restarts.",
        ["Настройки"] = "Settings",
        ["Качество картинки"] = "Picture quality",
        ["Звук Mac в машине"] = "Mac sound in the car",
        ["Подключаться к магнитоле самостоятельно"] = "Connect to the car automatically",
        ["Адрес магнитолы, если она не находится сама:"] = "The car’s address, if it is not found by itself:",
        ["Язык программы"] = "Program language",
        ["Журнал"] = "Log",
        ["Скопировать отчёт"] = "Copy report",
        ["DorveRia {0} для Mac"] = "DorveRia {0} for Mac",
        ["Введите четыре цифры с экрана магнитолы."] = "Type the four digits from the car screen.",
        ["Экран Mac на магнитоле «{0}»."] = "The Mac screen is on “{0}”.",
        ["Найдено несколько магнитол: выберите свою."] = "Several cars found: choose yours.",
        ["Ищу магнитолу в сети Wi‑Fi…"] = "Looking for the car on the Wi‑Fi network…",
        ["Показ остановлен"] = "Showing stopped",
        ["Ищу магнитолу"] = "Looking for the car",
        ["Подключаюсь"] = "Connecting",
        ["Нужен код с магнитолы"] = "The code from the car is needed",
        ["Магнитола занята"] = "The car is busy",
        ["Экран на магнитоле"] = "Screen on the car",
        ["Не получилось"] = "It did not work",
        ["{0}×{1} · {2:0} кадров/с · {3:0.0} Мбит/с · отклик {4}"] =
            "{0}×{1} · {2:0} fps · {3:0.0} Mbit/s · response {4}",
        ["{0} мс"] = "{0} ms",
        ["пропущено {0}"] = "{0} skipped",
        ["Показать экран на магнитоле"] = "Show the screen on the car",
        ["Остановить показ"] = "Stop showing",
        ["Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз:"] =
            "The code did not match. Type the four digits from the car screen again:",
        ["Показать"] = "Show",
        ["Разрешено"] = "Allowed",
        ["Не разрешено"] = "Not allowed",
        ["Показ остановлен."] = "Showing stopped.",
        ["Магнитола найдена. Нажмите «Показать»."] = "The car was found. Click “Show”.",
        ["Ошибка: {0}"] = "Error: {0}",
        ["Подключаюсь к {0}…"] = "Connecting to {0}…",
        ["На магнитоле сейчас другой экран. Переключите его на магнитоле на этот Mac."] =
            "The car is showing another screen now. Switch it to this Mac on the car.",
        ["Магнитола не узнала этот Mac. Она покажет код."] = "The car did not recognise this Mac. It will show a code.",
        ["Магнитола отказала (код неверный или подключение не разрешено)."] = "The car refused (wrong code, or connecting is not allowed).",
        ["Приложение на магнитоле другой версии. Обновите DorveRia на магнитоле и на Mac."] =
            "The app on the car is a different version. Update DorveRia on the car and on the Mac.",
        ["Код не введён. Выберите магнитолу, чтобы попробовать снова."] = "No code was typed. Choose the car to try again.",
        ["Магнитола {0} не отвечает."] = "The car {0} does not answer.",
        ["Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз."] =
            "The code did not match. Type the four digits from the car screen again.",
        ["Проверяю код…"] = "Checking the code…",
        ["Связь с магнитолой прервалась. Подключаюсь снова…"] = "The connection to the car was lost. Connecting again…",
        ["На Mac нужно разрешение «Запись экрана и системного звука» для DorveRia: Системные настройки → Конфиденциальность и безопасность."] =
            "The Mac needs the “Screen & System Audio Recording” permission for DorveRia: System Settings → Privacy & Security.",
        ["Mac не может показать экран: {0}"] = "The Mac cannot show its screen: {0}",
        ["Касания не доходят: на Mac нужно разрешение «Универсальный доступ» для DorveRia."] =
            "Taps do not reach the Mac: it needs the “Accessibility” permission for DorveRia.",
        ["Язык сменится при следующем запуске программы."] = "The language will change the next time the program starts."
    };

    /// <summary>
    /// Romanian texts under the same keying rules as En. A key missing here falls back to En and
    /// then to Russian in In. Moving words around a placeholder, as in "{0} omise" for "пропущено
    /// {0}", is fine as long as the indexes stay the same.
    /// </summary>
    private static readonly Dictionary<string, string> Ro = new(StringComparer.Ordinal)
    {
        ["Встроенный дисплей"] = "Ecran încorporat",
        ["В прошлый раз программа закрылась, когда включала запись экрана. Нажмите «Попробовать снова»."] =
            "Data trecută programul s-a închis în timp ce pornea înregistrarea ecranului. Apăsați „Încercați din nou”.",
        ["{0} не найден"] = "{0} nu a fost găsit",
        ["Дисплей {0}"] = "Ecranul {0}",
        ["Нужна macOS 12.3 или новее."] = "Este necesar macOS 12.3 sau mai nou.",
        ["Нет разрешения «Запись экрана и системного звука»."] = "Lipsește permisiunea „Înregistrare ecran și audio sistem”.",
        ["macOS не дала ни одного дисплея."] = "macOS nu a oferit niciun ecran.",
        ["Основной дисплей"] = "Ecranul principal",
        ["Дисплей"] = "Ecran",
        ["macOS остановила запись экрана: {0}"] = "macOS a oprit înregistrarea ecranului: {0}",
        ["Кодировщик H.264 не создан (ошибка {0})."] = "Codorul H.264 nu a fost creat (eroarea {0}).",
        ["Экран Mac на магнитоле машины"] = "Ecranul Mac-ului pe ecranul mașinii",
        ["Mac и магнитола должны быть в одной сети Wi‑Fi, например на точке доступа телефона. На магнитоле откройте DorveRia."] =
            "Mac-ul și mașina trebuie să fie în aceeași rețea Wi‑Fi, de exemplu pe hotspotul telefonului. În mașină deschideți DorveRia.",
        ["Магнитола показывает четыре цифры. Введите их здесь:"] = "Mașina afișează patru cifre. Introduceți-le aici:",
        ["Подключить"] = "Conectați",
        ["Отмена"] = "Anulați",
        ["Код с экрана магнитолы"] = "Codul de pe ecranul mașinii",
        ["Магнитолы рядом"] = "Mașini în apropiere",
        ["Запись экрана и системного звука"] = "Înregistrare ecran și audio sistem",
        ["Чтобы магнитола видела экран Mac."] = "Pentru ca mașina să vadă ecranul Mac-ului.",
        ["Разрешить"] = "Permiteți",
        ["Универсальный доступ"] = "Accesibilitate",
        ["Чтобы касания и клавиатура магнитолы управляли Mac."] = "Pentru ca atingerile și tastatura din mașină să controleze Mac-ul.",
        ["Локальная сеть"] = "Rețea locală",
        ["macOS не даёт программе искать магнитолу в сети."] = "macOS nu permite programului să caute mașina în rețea.",
        ["Открыть настройки"] = "Deschideți configurările",
        ["Запись экрана выключена"] = "Înregistrarea ecranului este oprită",
        ["В прошлый раз программа закрылась, когда включала запись экрана."] = "Data trecută programul s-a închis în timp ce pornea înregistrarea ecranului.",
        ["Попробовать снова"] = "Încercați din nou",
        ["Перезапустить программу"] = "Reporniți programul",
        ["macOS применяет разрешение «Запись экрана и системного звука» после перезапуска программы."] =
            "macOS aplică permisiunea „Înregistrare ecran și audio sistem” după repornirea programului.",
        ["Разрешения macOS"] = "Permisiuni macOS",
        ["Экономное (3 Мбит/с)"] = "Economică (3 Mbit/s)",
        ["Обычное (6 Мбит/с)"] = "Normală (6 Mbit/s)",
        ["Высокое (10 Мбит/с)"] = "Înaltă (10 Mbit/s)",
        ["Как в macOS"] = "Ca în macOS",
        ["Язык меняется полностью после перезапуска программы."] = "Limba se schimbă complet după repornirea programului.",
        ["Настройки"] = "Configurări",
        ["Качество картинки"] = "Calitatea imaginii",
        ["Звук Mac в машине"] = "Sunetul Mac-ului în mașină",
        ["Подключаться к магнитоле самостоятельно"] = "Conectare automată la mașină",
        ["Адрес магнитолы, если она не находится сама:"] = "Adresa mașinii, dacă nu este găsită singură:",
        ["Язык программы"] = "Limba programului",
        ["Журнал"] = "Jurnal",
        ["Скопировать отчёт"] = "Copiați raportul",
        ["DorveRia {0} для Mac"] = "DorveRia {0} pentru Mac",
        ["Введите четыре цифры с экрана магнитолы."] = "Introduceți cele patru cifre de pe ecranul mașinii.",
        ["Экран Mac на магнитоле «{0}»."] = "Ecranul Mac-ului este pe „{0}”.",
        ["Найдено несколько магнитол: выберите свою."] = "Au fost găsite mai multe mașini: alegeți-o pe a dumneavoastră.",
        ["Ищу магнитолу в сети Wi‑Fi…"] = "Caut mașina în rețeaua Wi‑Fi…",
        ["Показ остановлен"] = "Afișarea este oprită",
        ["Ищу магнитолу"] = "Caut mașina",
        ["Подключаюсь"] = "Mă conectez",
        ["Нужен код с магнитолы"] = "Este necesar codul de pe mașină",
        ["Магнитола занята"] = "Mașina este ocupată",
        ["Экран на магнитоле"] = "Ecranul pe mașină",
        ["Не получилось"] = "Nu a reușit",
        ["{0}×{1} · {2:0} кадров/с · {3:0.0} Мбит/с · отклик {4}"] = "{0}×{1} · {2:0} cadre/s · {3:0.0} Mbit/s · răspuns {4}",
        ["{0} мс"] = "{0} ms",
        ["пропущено {0}"] = "{0} omise",
        ["Показать экран на магнитоле"] = "Afișați ecranul pe mașină",
        ["Остановить показ"] = "Opriți afișarea",
        ["Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз:"] = "Codul nu se potrivește. Introduceți din nou cele patru cifre de pe ecranul mașinii:",
        ["Показать"] = "Afișați",
        ["Разрешено"] = "Permis",
        ["Не разрешено"] = "Nepermis",
        ["Показ остановлен."] = "Afișarea este oprită.",
        ["Магнитола найдена. Нажмите «Показать»."] = "Mașina a fost găsită. Apăsați „Afișați”.",
        ["Ошибка: {0}"] = "Eroare: {0}",
        ["Подключаюсь к {0}…"] = "Mă conectez la {0}…",
        ["На магнитоле сейчас другой экран. Переключите его на магнитоле на этот Mac."] =
            "Mașina afișează acum alt ecran. Comutați-l pe mașină la acest Mac.",
        ["Магнитола не узнала этот Mac. Она покажет код."] = "Mașina nu a recunoscut acest Mac. Va afișa un cod.",
        ["Магнитола отказала (код неверный или подключение не разрешено)."] = "Mașina a refuzat (cod greșit sau conectarea nu este permisă).",
        ["Приложение на магнитоле другой версии. Обновите DorveRia на магнитоле и на Mac."] =
            "Aplicația din mașină are altă versiune. Actualizați DorveRia în mașină și pe Mac.",
        ["Код не введён. Выберите магнитолу, чтобы попробовать снова."] = "Codul nu a fost introdus. Alegeți mașina pentru a încerca din nou.",
        ["Магнитола {0} не отвечает."] = "Mașina {0} nu răspunde.",
        ["Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз."] =
            "Codul nu se potrivește. Introduceți din nou cele patru cifre de pe ecranul mașinii.",
        ["Проверяю код…"] = "Verific codul…",
        ["Связь с магнитолой прервалась. Подключаюсь снова…"] = "Legătura cu mașina s-a întrerupt. Mă conectez din nou…",
        ["На Mac нужно разрешение «Запись экрана и системного звука» для DorveRia: Системные настройки → Конфиденциальность и безопасность."] =
            "Pe Mac este necesară permisiunea „Înregistrare ecran și audio sistem” pentru DorveRia: Configurări sistem → Intimitate și securitate.",
        ["Mac не может показать экран: {0}"] = "Mac-ul nu poate afișa ecranul: {0}",
        ["Касания не доходят: на Mac нужно разрешение «Универсальный доступ» для DorveRia."] =
            "Atingerile nu ajung: pe Mac este necesară permisiunea „Accesibilitate” pentru DorveRia.",
        ["Язык сменится при следующем запуске программы."] = "Limba se va schimba la următoarea pornire a programului."
    };

    /// <summary>
    /// Ukrainian texts under the same rules. Some values equal their Russian key, such as "Дисплей
    /// {0}" and "Журнал". Listing them makes Knows("uk", ...) return true, and leaving one out
    /// would make In fall back to the English text rather than the identical Ukrainian one.
    /// </summary>
    private static readonly Dictionary<string, string> Uk = new(StringComparer.Ordinal)
    {
        ["Встроенный дисплей"] = "Вбудований дисплей",
        ["В прошлый раз программа закрылась, когда включала запись экрана. Нажмите «Попробовать снова»."] =
            "Минулого разу програма закрилася, коли вмикала записування екрана. Натисніть «Спробувати знову».",
        ["{0} не найден"] = "{0} не знайдено",
        ["Дисплей {0}"] = "Дисплей {0}",
        ["Нужна macOS 12.3 или новее."] = "Потрібна macOS 12.3 або новіша.",
        ["Нет разрешения «Запись экрана и системного звука»."] = "Немає дозволу «Записування системного звуку й екрана».",
        ["macOS не дала ни одного дисплея."] = "macOS не надала жодного дисплея.",
        ["Основной дисплей"] = "Основний дисплей",
        ["Дисплей"] = "Дисплей",
        ["macOS остановила запись экрана: {0}"] = "macOS зупинила записування екрана: {0}",
        ["Кодировщик H.264 не создан (ошибка {0})."] = "Кодувальник H.264 не створено (помилка {0}).",
        ["Экран Mac на магнитоле машины"] = "Екран Mac на магнітолі машини",
        ["Mac и магнитола должны быть в одной сети Wi‑Fi, например на точке доступа телефона. На магнитоле откройте DorveRia."] =
            "Mac і магнітола мають бути в одній мережі Wi‑Fi, наприклад на точці доступу телефона. На магнітолі відкрийте DorveRia.",
        ["Магнитола показывает четыре цифры. Введите их здесь:"] = "Магнітола показує чотири цифри. Введіть їх тут:",
        ["Подключить"] = "Підключити",
        ["Отмена"] = "Скасувати",
        ["Код с экрана магнитолы"] = "Код з екрана магнітоли",
        ["Магнитолы рядом"] = "Магнітоли поруч",
        ["Запись экрана и системного звука"] = "Записування системного звуку й екрана",
        ["Чтобы магнитола видела экран Mac."] = "Щоб магнітола бачила екран Mac.",
        ["Разрешить"] = "Дозволити",
        ["Универсальный доступ"] = "Доступність",
        ["Чтобы касания и клавиатура магнитолы управляли Mac."] = "Щоб дотики й клавіатура магнітоли керували Mac.",
        ["Локальная сеть"] = "Локальна мережа",
        ["macOS не даёт программе искать магнитолу в сети."] = "macOS не дозволяє програмі шукати магнітолу в мережі.",
        ["Открыть настройки"] = "Відкрити параметри",
        ["Запись экрана выключена"] = "Записування екрана вимкнено",
        ["В прошлый раз программа закрылась, когда включала запись экрана."] = "Минулого разу програма закрилася, коли вмикала записування екрана.",
        ["Попробовать снова"] = "Спробувати знову",
        ["Перезапустить программу"] = "Перезапустити програму",
        ["macOS применяет разрешение «Запись экрана и системного звука» после перезапуска программы."] =
            "macOS застосовує дозвіл «Записування системного звуку й екрана» після перезапуску програми.",
        ["Разрешения macOS"] = "Дозволи macOS",
        ["Экономное (3 Мбит/с)"] = "Економне (3 Мбіт/с)",
        ["Обычное (6 Мбит/с)"] = "Звичайне (6 Мбіт/с)",
        ["Высокое (10 Мбит/с)"] = "Високе (10 Мбіт/с)",
        ["Как в macOS"] = "Як у macOS",
        ["Язык меняется полностью после перезапуска программы."] = "Мова змінюється повністю після перезапуску програми.",
        ["Настройки"] = "Параметри",
        ["Качество картинки"] = "Якість зображення",
        ["Звук Mac в машине"] = "Звук Mac у машині",
        ["Подключаться к магнитоле самостоятельно"] = "Підключатися до магнітоли самостійно",
        ["Адрес магнитолы, если она не находится сама:"] = "Адреса магнітоли, якщо вона не знаходиться сама:",
        ["Язык программы"] = "Мова програми",
        ["Журнал"] = "Журнал",
        ["Скопировать отчёт"] = "Скопіювати звіт",
        ["DorveRia {0} для Mac"] = "DorveRia {0} для Mac",
        ["Введите четыре цифры с экрана магнитолы."] = "Введіть чотири цифри з екрана магнітоли.",
        ["Экран Mac на магнитоле «{0}»."] = "Екран Mac на магнітолі «{0}».",
        ["Найдено несколько магнитол: выберите свою."] = "Знайдено кілька магнітол: виберіть свою.",
        ["Ищу магнитолу в сети Wi‑Fi…"] = "Шукаю магнітолу в мережі Wi‑Fi…",
        ["Показ остановлен"] = "Показ зупинено",
        ["Ищу магнитолу"] = "Шукаю магнітолу",
        ["Подключаюсь"] = "Підключаюся",
        ["Нужен код с магнитолы"] = "Потрібен код з магнітоли",
        ["Магнитола занята"] = "Магнітола зайнята",
        ["Экран на магнитоле"] = "Екран на магнітолі",
        ["Не получилось"] = "Не вдалося",
        ["{0}×{1} · {2:0} кадров/с · {3:0.0} Мбит/с · отклик {4}"] = "{0}×{1} · {2:0} кадр./с · {3:0.0} Мбіт/с · відгук {4}",
        ["{0} мс"] = "{0} мс",
        ["пропущено {0}"] = "пропущено {0}",
        ["Показать экран на магнитоле"] = "Показати екран на магнітолі",
        ["Остановить показ"] = "Зупинити показ",
        ["Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз:"] = "Код не підійшов. Введіть чотири цифри з екрана магнітоли ще раз:",
        ["Показать"] = "Показати",
        ["Разрешено"] = "Дозволено",
        ["Не разрешено"] = "Не дозволено",
        ["Показ остановлен."] = "Показ зупинено.",
        ["Магнитола найдена. Нажмите «Показать»."] = "Магнітолу знайдено. Натисніть «Показати».",
        ["Ошибка: {0}"] = "Помилка: {0}",
        ["Подключаюсь к {0}…"] = "Підключаюся до {0}…",
        ["На магнитоле сейчас другой экран. Переключите его на магнитоле на этот Mac."] =
            "На магнітолі зараз інший екран. Перемкніть його на магнітолі на цей Mac.",
        ["Магнитола не узнала этот Mac. Она покажет код."] = "Магнітола не впізнала цей Mac. Вона покаже код.",
        ["Магнитола отказала (код неверный или подключение не разрешено)."] = "Магнітола відмовила (неправильний код або підключення не дозволене).",
        ["Приложение на магнитоле другой версии. Обновите DorveRia на магнитоле и на Mac."] =
            "Застосунок на магнітолі іншої версії. Оновіть DorveRia на магнітолі та на Mac.",
        ["Код не введён. Выберите магнитолу, чтобы попробовать снова."] = "Код не введено. Виберіть магнітолу, щоб спробувати знову.",
        ["Магнитола {0} не отвечает."] = "Магнітола {0} не відповідає.",
        ["Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз."] =
            "Код не підійшов. Введіть чотири цифри з екрана магнітоли ще раз.",
        ["Проверяю код…"] = "Перевіряю код…",
        ["Связь с магнитолой прервалась. Подключаюсь снова…"] = "Зв’язок із магнітолою перервався. Підключаюся знову…",
        ["На Mac нужно разрешение «Запись экрана и системного звука» для DorveRia: Системные настройки → Конфиденциальность и безопасность."] =
            "На Mac потрібен дозвіл «Записування системного звуку й екрана» для DorveRia: Системні параметри → Приватність і безпека.",
        ["Mac не может показать экран: {0}"] = "Mac не може показати екран: {0}",
        ["Касания не доходят: на Mac нужно разрешение «Универсальный доступ» для DorveRia."] =
            "Дотики не доходять: на Mac потрібен дозвіл «Доступність» для DorveRia.",
        ["Язык сменится при следующем запуске программы."] = "Мова зміниться під час наступного запуску програми."
    };
}
