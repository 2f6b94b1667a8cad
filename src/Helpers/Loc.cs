/*
 * Supplies every user-facing text of the app in English, German and Russian from one static table.
 * A single shared field holds the active language code. The Language setter maps whatever is
 * assigned to one of the three codes, stores it, then raises LanguageChanged. Nearly every text is
 * a read-only static property whose getter calls S with its three variants, so the string returned
 * matches the language active at the moment of reading. A handful return one fixed literal and
 * ignore the language. Texts containing {0}-style placeholders are composite format strings to be
 * filled with string.Format.
 */
namespace MeetingScribe.Helpers;

/// <summary>
/// Static class, so there is no instance: _lang and LanguageChanged are shared by the whole
/// process. A change made through Language is seen by every later read of any property below.
/// Nothing here caches a translated string; the only state kept is the language code itself.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Holds the active code and is written only by the Language setter, which restricts it to
    /// "en", "de" or "ru". Because it starts at "en", every property returns its English variant
    /// until Language is first assigned. S switches on this field directly, so any other value
    /// would also fall through to English.
    /// </summary>
    private static string _lang = "en";

    /// <summary>
    /// Reading and writing take different paths: the getter returns the stored, already normalized
    /// code, while the setter normalizes, stores and then notifies. Example: after Language = "ru",
    /// NavHome returns its Russian variant and Language reads back "ru".
    /// </summary>
    public static string Language
    {
        // Returns the normalized code, not the value that was assigned. After Language = "fr" this
        // yields "en", so reading the property back cannot recover an unsupported input.
        get => _lang;
        // The order matters: _lang is assigned before the event fires. Handlers therefore already
        // see the new code when they read any property, and texts re-read inside a handler come
        // back in the new language.
        set
        {
            // Exact, case-sensitive match against two codes, with everything else mapped to
            // English. Traced cases: "de" stays "de"; "DE", "de-DE", "" and "fr" all become "en";
            // null also becomes "en", because the discard arm matches null. The setter therefore
            // never throws on bad input and never stores anything but the three codes.
            _lang = value switch
            {
                "de" => "de",
                "ru" => "ru",
                _ => "en"
            };
            // Raised on every assignment, including one that leaves the code unchanged or maps an
            // unsupported value to English, so subscribers can run when nothing visible changes.
            // The null-conditional call skips raising when there are no subscribers. Handlers run
            // synchronously on the assigning thread, in subscription order. If one throws, the
            // exception reaches the code that set Language, but _lang has already been updated by
            // then.
            LanguageChanged?.Invoke();
        }
    }

    /// <summary>
    /// Static, parameterless event: it carries neither the old nor the new value, so a handler
    /// reads Language or the text properties itself. Because the event is static, it keeps each
    /// subscriber referenced until that subscriber unsubscribes.
    /// </summary>
    public static event System.Action? LanguageChanged;

    /// <summary>
    /// Selects one of the three supplied variants by the current code. It is public, so the same
    /// selection works for texts not listed here. The chosen argument is returned as given, with no
    /// check for null or empty, and only the code at call time counts. Example: with _lang "de",
    /// S("Home", "Startseite", …) returns "Startseite"; with "en", or any other value, it returns
    /// the first argument. All three arguments are evaluated before the call, which costs nothing
    /// for literals.
    /// </summary>
    public static string S(string en, string de, string ru) => _lang switch
    {
        "de" => de,
        "ru" => ru,
        _ => en
    };

    // === Nav ===
    public static string NavHome => S("Home", "Startseite", "Главная");
    /// <summary>
    /// Like every S-backed property here, this is a getter re-evaluated on each read, not a field
    /// filled once. A read after a Language change gives the new language, while a string already
    /// stored elsewhere keeps the old text until it is read again.
    /// </summary>
    public static string NavTranscription => S("Transcription", "Transkription", "Транскрипция");
    public static string NavRecord => S("Recording", "Aufnahme", "Запись");
    public static string NavLibrary => S("Library", "Bibliothek", "Библиотека");
    /// <summary>
    /// Returns the same literal in every language. It does not go through S, so a Language change
    /// never alters it.
    /// </summary>
    public static string NavBatch => "Batch";
    public static string NavStats => S("Statistics", "Statistik", "Статистика");

    // === HomePage ===
    public static string HomeWelcome => S("Welcome", "Willkommen", "Добро пожаловать");
    public static string HomeSubtitle => S("What would you like to do?", "Was möchtest du tun?", "Что вы хотите сделать?");
    public static string HomeTranscribeFile => S("Transcribe file", "Datei transkribieren", "Транскрибировать");
    /// <summary>
    /// Has the same three variants as TransSubtitle but is a separate property, so editing one
    /// leaves the other unchanged.
    /// </summary>
    public static string HomeTranscribeDesc => S("Convert audio/video to text", "Audio/Video in Text umwandeln", "Преобразовать в текст");
    public static string HomeStartRecording => S("Start recording", "Aufnahme starten", "Начать запись");
    public static string HomeRecordDesc => S("Record and transcribe live", "Live aufnehmen und transkribieren", "Запись и транскрипция");
    public static string HomeOpenLibrary => S("Open library", "Bibliothek öffnen", "Открыть библиотеку");
    public static string HomeLibraryDesc => S("Browse past transcriptions", "Vergangene Transkriptionen", "Просмотр транскрипций");
    public static string HomeBatch => S("Batch transcription", "Batch-Transkription", "Пакетная обработка");
    public static string HomeBatchDesc => S("Process multiple files", "Mehrere Dateien verarbeiten", "Обработать несколько файлов");
    public static string HomeRecentMeetings => S("Recent meetings", "Letzte Meetings", "Последние встречи");
    /// <summary>
    /// Fixed literal, identical in all languages and returned without consulting _lang.
    /// </summary>
    public static string HomeGpuStatus => "GPU Status";
    /// <summary>
    /// The trailing ellipsis is a single Unicode character, not three periods, in all three
    /// variants. Code that compares or measures these strings sees one character there; the same
    /// holds for the other "…" texts below.
    /// </summary>
    public static string HomeGpuDetecting => S("Detecting GPU…", "GPU wird erkannt…", "Определение GPU…");
    public static string HomeNoNvidiaGpu => S("No NVIDIA GPU found", "Keine NVIDIA GPU gefunden", "NVIDIA GPU не найден");

    // === TranscriptionPage ===
    public static string TransTitle => S("Transcription", "Transkription", "Транскрипция");
    public static string TransSubtitle => S("Convert audio/video to text", "Audio/Video in Text umwandeln", "Преобразовать в текст");
    public static string TransSource => S("Source", "Quelle", "Источник");
    public static string TransLocalFile => S("Local file", "Lokale Datei", "Локальный файл");
    /// <summary>
    /// Fixed literal; unlike its neighbours it has no per-language variants.
    /// </summary>
    public static string TransUrlYoutube => "URL / YouTube";
    public static string TransFileHeader => S("Audio/video file", "Audio-/Videodatei", "Аудио/видео файл");
    public static string TransNoFile => S("No file selected", "Keine Datei ausgewählt", "Файл не выбран");
    public static string TransChooseFile => S("Choose file…", "Datei wählen…", "Выбрать…");
    public static string TransUrlHeader => S("Enter URL", "URL eingeben", "Введите URL");
    public static string TransUrlDesc => S("YouTube, Vimeo or other URL", "YouTube, Vimeo oder andere URL", "YouTube, Vimeo или другой URL");
    public static string TransOptions => S("Options", "Optionen", "Параметры");
    public static string TransModelHeader => S("Whisper model", "Whisper-Modell", "Модель Whisper");
    public static string TransModelDesc => S("Larger models are more accurate but slower", "Größere Modelle sind genauer aber langsamer", "Большие модели точнее, но медленнее");
    public static string TransLangHeader => S("Language", "Sprache", "Язык");
    /// <summary>
    /// The same three variants also appear in DiaSpeakerCountAuto, which is a separate property
    /// with its own getter.
    /// </summary>
    public static string TransLangAuto => S("Auto-detect", "Automatisch", "Авто");

    // Languages (localized)
    public static string LangEn => S("English", "Englisch", "Английский");
    /// <summary>
    /// Language names follow the interface language, not the language they name. With Language set
    /// to "de", LangRu returns the German word for Russian and LangDe returns "Deutsch". They are
    /// display texts only; nothing in this class maps them to language codes.
    /// </summary>
    public static string LangZh => S("Chinese", "Chinesisch", "Китайский");
    /// <summary>
    /// The English and German variants are identical, yet the property still goes through S so that
    /// the Russian variant is picked when _lang is "ru".
    /// </summary>
    public static string LangHi => S("Hindi", "Hindi", "Хинди");
    public static string LangEs => S("Spanish", "Spanisch", "Испанский");
    public static string LangAr => S("Arabic", "Arabisch", "Арабский");
    public static string LangFr => S("French", "Französisch", "Французский");
    public static string LangDe => S("German", "Deutsch", "Немецкий");
    public static string LangRu => S("Russian", "Russisch", "Русский");
    public static string LangPt => S("Portuguese", "Portugiesisch", "Португальский");
    public static string LangJa => S("Japanese", "Japanisch", "Японский");
    public static string LangTr => S("Turkish", "Türkisch", "Турецкий");
    public static string LangKo => S("Korean", "Koreanisch", "Корейский");
    public static string LangIt => S("Italian", "Italienisch", "Итальянский");
    public static string LangNl => S("Dutch", "Niederländisch", "Нидерландский");
    public static string LangPl => S("Polish", "Polnisch", "Польский");
    public static string LangUk => S("Ukrainian", "Ukrainisch", "Украинский");
    public static string LangSv => S("Swedish", "Schwedisch", "Шведский");
    public static string LangCs => S("Czech", "Tschechisch", "Чешский");
    public static string LangDa => S("Danish", "Dänisch", "Датский");
    public static string LangFi => S("Finnish", "Finnisch", "Финский");
    public static string LangEl => S("Greek", "Griechisch", "Греческий");
    public static string LangHu => S("Hungarian", "Ungarisch", "Венгерский");
    public static string LangRo => S("Romanian", "Rumänisch", "Румынский");
    public static string LangTh => S("Thai", "Thailändisch", "Тайский");
    public static string LangVi => S("Vietnamese", "Vietnamesisch", "Вьетнамский");
    public static string LangId => S("Indonesian", "Indonesisch", "Индонезийский");
    public static string LangHe => S("Hebrew", "Hebräisch", "Иврит");
    public static string LangHr => S("Croatian", "Kroatisch", "Хорватский");
    public static string LangBg => S("Bulgarian", "Bulgarisch", "Болгарский");

    /// <summary>
    /// The single quotes are literal characters. In composite formatting only braces are special,
    /// so this text comes out unchanged even if passed through string.Format with no arguments.
    /// </summary>
    public static string TransLangDesc => S("'Auto' detects the language automatically", "'Auto' erkennt die Sprache automatisch", "'Auto' определяет язык автоматически");
    public static string TransFillerHeader => S("Remove filler words", "Füllwörter entfernen", "Удалить слова-паразиты");
    public static string TransFillerDesc => S("Removes 'uh', 'um', 'mhm' from the transcript", "Entfernt 'äh', 'ähm', 'mhm' aus dem Transkript", "Удаляет 'эм', 'эх' из транскрипта");
    public static string TransDiaModelWarning => S("Model not downloaded — download in Settings", "Modell nicht heruntergeladen — in Einstellungen herunterladen", "Модель не загружена — загрузите в настройках");
    public static string TransStart => S("Start transcription", "Transkription starten", "Начать транскрипцию");
    public static string TransCancel => S("Cancel", "Abbrechen", "Отмена");
    public static string TransResult => S("Result", "Ergebnis", "Результат");
    public static string TransCopy => S("Copy to clipboard", "In Zwischenablage", "Копировать");
    public static string TransSaveAs => S("Save as…", "Speichern unter…", "Сохранить…");
    /// <summary>
    /// Plain message without placeholders. DetailAiLicenseRequired, DetailExportLicense and
    /// BatchLicenseRequired further down have the same shape and need no formatting.
    /// </summary>
    public static string TransUrlLicenseRequired => S("URL download requires a license.", "URL-Download erfordert eine Lizenz.", "Загрузка URL требует лицензию.");
    public static string TransCancelled => S("Cancelled", "Abgebrochen", "Отменено");
    /// <summary>
    /// Composite format with one placeholder at the same index in all three variants. Example:
    /// string.Format(Loc.TransDownloadError, "timeout") gives "Download error: timeout" in English.
    /// With no argument supplied, string.Format throws FormatException because index 0 has nothing
    /// to bind to.
    /// </summary>
    public static string TransDownloadError => S("Download error: {0}", "Download-Fehler: {0}", "Ошибка загрузки: {0}");
    public static string TransTrialExpired => S("Trial expired. Please acquire a license.", "Testphase abgelaufen. Bitte Lizenz erwerben.", "Пробный период истёк. Приобретите лицензию.");
    /// <summary>
    /// {0} takes the minute count, and the parentheses around it are literal text. Example:
    /// formatting with 10 gives "Trial limit reached (10 min). Upgrade for unlimited
    /// transcription."
    /// </summary>
    public static string TransTrialLimit => S("Trial limit reached ({0} min). Upgrade for unlimited transcription.", "Trial-Limit erreicht ({0} Min). Upgrade für unbegrenzte Transkription.", "Лимит пробной версии ({0} мин). Обновите для безлимитной транскрипции.");
    /// <summary>
    /// Has no placeholder: the minute figure is written into each variant, so it does not follow
    /// any value passed when formatting TransTrialLimit or TransTrialDurationLimit.
    /// </summary>
    public static string TransTrialHint => S("Trial version: Max. 5 minutes audio duration.", "Trial-Version: Max. 5 Minuten Audiodauer.", "Пробная версия: макс. 5 минут аудио.");
    public static string TransTrialDurationLimit => S("Trial version: Maximum audio duration is {0} minutes. Please use a shorter file or purchase a license.", "Trial-Version: Maximale Audiodauer {0} Minuten. Bitte verwenden Sie eine kürzere Datei oder erwerben Sie eine Lizenz.", "Пробная версия: максимальная длительность аудио {0} минут. Используйте короткий файл или приобретите лицензию.");
    /// <summary>
    /// Two placeholders, in the same order in every variant: {0} comes before the segment word and
    /// {1} stands alone between the dashes. Example: formatting with 42 and "3:15" gives "Done — 42
    /// segments, 3:15 — saved to library". A call with only one argument throws FormatException,
    /// because {1} has no value.
    /// </summary>
    public static string TransComplete => S("Done — {0} segments, {1} — saved to library", "Fertig — {0} Segmente, {1} — in Bibliothek gespeichert", "Готово — {0} сегментов, {1} — сохранено в библиотеку");
    public static string TransAborted => S("Transcription cancelled.", "Transkription abgebrochen.", "Транскрипция отменена.");
    /// <summary>
    /// Generic error wrapper with a single placeholder. Example: formatting with the message "file
    /// busy" gives "Error: file busy" in English.
    /// </summary>
    public static string TransError => S("Error: {0}", "Fehler: {0}", "Ошибка: {0}");
    public static string TransLibraryFull => S("Trial library full ({0} meetings). Upgrade for unlimited.", "Trial-Bibliothek voll ({0} Meetings). Upgrade für unbegrenzt.", "Библиотека пробной версии полна ({0}). Обновите.");
    /// <summary>
    /// Same variants as TransTitle and NavTranscription, kept as a separate property, so changing
    /// one leaves the others intact.
    /// </summary>
    public static string TransDefaultTitle => S("Transcription", "Transkription", "Транскрипция");

    // === RecordingPage ===
    public static string RecTitle => S("Recording", "Aufnahme", "Запись");
    public static string RecSubtitle => S("Record and transcribe live", "Live aufnehmen und transkribieren", "Запись в реальном времени");
    public static string RecMic => S("Microphone", "Mikrofon", "Микрофон");
    public static string RecDeviceHeader => S("Input device", "Eingabegerät", "Устройство");
    public static string RecDeviceDesc => S("Select microphone for recording", "Mikrofon für Aufnahme", "Выберите микрофон");
    public static string RecStart => S("Start recording", "Aufnahme starten", "Начать запись");
    public static string RecPause => S("Pause", "Pause", "Пауза");
    public static string RecStop => S("Stop", "Stopp", "Стоп");
    public static string RecLiveTranscript => S("Live transcript", "Live-Transkript", "Прямая транскрипция");
    public static string RecSave => S("Save to library", "In Bibliothek speichern", "Сохранить");
    public static string RecCopy => S("Copy transcript", "Transkript kopieren", "Копировать");
    public static string RecConsentTitle => S("Recording notice", "Hinweis zur Aufnahme", "Предупреждение о записи");
    /// <summary>
    /// "\n\n" puts a blank line between two paragraphs. The escapes become real newline characters
    /// in the literal, and how they are laid out depends on the control that shows the text.
    /// </summary>
    public static string RecConsentMessage => S("Please ensure all participants have consented to the recording.\n\nIn many countries, recording without consent is illegal (e.g. §201 StGB in Austria and Germany).", "Bitte stellen Sie sicher, dass alle Gesprächsteilnehmer der Aufnahme zugestimmt haben.\n\nIn vielen Ländern ist das Aufnehmen ohne Einwilligung aller Beteiligten verboten (z.B. §201 StGB in Österreich und Deutschland).", "Убедитесь, что все участники дали согласие на запись.");
    public static string RecConsentDontShow => S("Don't show this notice again", "Diesen Hinweis nicht mehr anzeigen", "Не показывать снова");
    public static string RecConsentStart => S("Understood, start recording", "Verstanden, Aufnahme starten", "Понятно, начать запись");
    public static string RecTrialLimit => S("Trial: Recording limited to {0} minutes. Upgrade for unlimited.", "Trial: Aufnahme auf {0} Minuten begrenzt. Upgrade für unbegrenzt.", "Пробная: запись ограничена {0} мин.");
    public static string RecTooShort => S("Recording too short to transcribe.", "Aufnahme zu kurz zum Transkribieren.", "Запись слишком короткая.");
    public static string RecTranscribing => S("Transcribing recording…", "Aufnahme wird transkribiert…", "Транскрипция записи…");
    public static string RecSavedToLib => S("Saved to library", "In Bibliothek gespeichert", "Сохранено в библиотеку");
    /// <summary>
    /// Takes one argument, unlike TransComplete, which takes two. Passing more arguments than
    /// placeholders is allowed, because string.Format ignores surplus values.
    /// </summary>
    public static string RecComplete => S("Done — {0} segments", "Fertig — {0} Segmente", "Готово — {0} сегментов");
    public static string RecLiveError => S("Live transcription error: {0}", "Live-Transkription Fehler: {0}", "Ошибка транскрипции: {0}");
    /// <summary>
    /// {0} fills the title. Example: formatting with "14:05" yields "Recording 14:05" in English.
    /// </summary>
    public static string RecRecordingTitle => S("Recording {0}", "Aufnahme {0}", "Запись {0}");

    // === LibraryPage ===
    public static string LibTitle => S("Library", "Bibliothek", "Библиотека");
    public static string LibSearchPlaceholder => S("Search meetings…", "Meetings durchsuchen…", "Поиск…");
    public static string LibEmpty => S("No meetings yet", "Noch keine Meetings", "Пока нет встреч");
    public static string LibEmptyHint => S("Start a transcription or recording", "Starte eine Transkription", "Начните транскрипцию");
    public static string LibRename => S("Rename", "Umbenennen", "Переименовать");
    public static string LibDelete => S("Delete", "Löschen", "Удалить");
    public static string LibDeleteTitle => S("Delete meeting?", "Meeting löschen?", "Удалить встречу?");
    /// <summary>
    /// The typographic quotation marks around {0} are ordinary characters, chosen per language;
    /// only the braced index is a placeholder. Example: formatting with "Weekly sync" gives the
    /// English text with the name inside curly quotes, followed by "will be permanently deleted."
    /// </summary>
    public static string LibDeleteMessage => S("“{0}” will be permanently deleted.", "„{0}“ wird unwiderruflich gelöscht.", "«{0}» будет удалено навсегда.");
    public static string LibRenameTitle => S("Rename meeting", "Meeting umbenennen", "Переименовать");
    public static string LibRenamePlaceholder => S("New title", "Neuer Titel", "Новое название");

    // === MeetingDetailPage ===
    public static string DetailCopyTranscript => S("Copy transcript", "Transkript kopieren", "Копировать транскрипт");
    public static string DetailExport => S("Export", "Exportieren", "Экспорт");
    /// <summary>
    /// The TXT and DOCX labels are identical in English and German, but they still go through S so
    /// the Russian variant applies under "ru".
    /// </summary>
    public static string DetailExportTxt => S("TXT (Text)", "TXT (Text)", "TXT (Текст)");
    public static string DetailExportDocx => S("DOCX (Word)", "DOCX (Word)", "DOCX (Word)");
    /// <summary>
    /// Fixed literal, the same in every language.
    /// </summary>
    public static string DetailExportPdf => "PDF";
    public static string DetailExportSrt => S("SRT (Subtitles)", "SRT (Untertitel)", "SRT (Субтитры)");
    public static string DetailExportVtt => S("VTT (Web subtitles)", "VTT (Web-Untertitel)", "VTT (Веб-субтитры)");
    public static string DetailDelete => S("Delete", "Löschen", "Удалить");
    public static string DetailSegmentsHeader => S("Segments", "Segmente", "Сегменты");
    /// <summary>
    /// Same variants as StatsWords but a separate property, so the two can be changed
    /// independently.
    /// </summary>
    public static string DetailWordsHeader => S("Words", "Wörter", "Слова");
    public static string DetailDurationHeader => S("Duration", "Dauer", "Длительность");
    public static string DetailCloudWarning => S("Cloud processing", "Cloud-Verarbeitung", "Облачная обработка");
    public static string DetailAiSummary => S("AI Summary", "KI-Zusammenfassung", "ИИ-резюме");
    public static string DetailGenerate => S("Generate", "Erstellen", "Создать");
    public static string DetailCopy => S("Copy", "Kopieren", "Копировать");
    public static string DetailCancelSummary => S("Cancel", "Abbrechen", "Отмена");
    public static string DetailLmStudioHint => S("Connect to your local AI model to generate summaries.", "Verbinde dein lokales KI-Modell, um Zusammenfassungen zu erstellen.", "Подключите локальную ИИ-модель для резюме.");
    public static string DetailTranscript => S("Transcript", "Transkript", "Транскрипт");
    public static string DetailPlayer => S("Audio Player", "Audio-Player", "Аудиоплеер");
    public static string DetailSummaryPlaceholder => S("No summary generated yet", "Noch keine Zusammenfassung", "Резюме не создано");
    public static string DetailSummaryLangAuto => S("Transcript language", "Sprache des Transkripts", "Язык транскрипта");
    public static string DetailAiLicenseRequired => S("AI summary requires a license.", "KI-Zusammenfassung erfordert eine Lizenz.", "ИИ-резюме требует лицензию.");
    /// <summary>
    /// {0} receives the name inserted after "sent to"; the rest of the sentence is fixed per
    /// language. Example: formatting with "Provider A" gives "The transcript will be sent to
    /// Provider A." followed by the fixed hint.
    /// </summary>
    public static string DetailCloudWarningMsg => S("The transcript will be sent to {0}. For 100% local processing, choose Ollama or LM Studio in settings.", "Das Transkript wird an {0} gesendet. Für 100% lokale Verarbeitung wählen Sie Ollama oder LM Studio in den Einstellungen.", "Транскрипт будет отправлен в {0}. Для локальной обработки выберите Ollama или LM Studio.");
    public static string DetailSummaryEmpty => S("Response from AI provider was empty.", "Antwort vom AI-Provider war leer.", "Ответ от AI-провайдера пуст.");
    /// <summary>
    /// Three placeholders, in the same order in every variant: {0} before the seconds suffix, {1}
    /// after "with", and {2} before the character word. Example: formatting with 12, "model-x" and
    /// 840 gives "Created in 12s with model-x (840 chars)". Numbers print in their default format,
    /// so 12.345 would appear in full.
    /// </summary>
    public static string DetailSummaryCreated => S("Created in {0}s with {1} ({2} chars)", "Erstellt in {0}s mit {1} ({2} Zeichen)", "Создано за {0}с с {1} ({2} симв.)");
    public static string DetailSummaryCancelled => S("Cancelled", "Abgebrochen", "Отменено");
    public static string DetailConnectionError => S("Connection error: {0}", "Verbindungsfehler: {0}", "Ошибка подключения: {0}");
    public static string DetailSummaryCopied => S("Summary copied", "Zusammenfassung kopiert", "Резюме скопировано");
    public static string DetailTranscriptCopied => S("Transcript copied", "Transkript kopiert", "Транскрипт скопирован");
    public static string DetailExportLicense => S("Export requires a license.", "Export erfordert eine Lizenz.", "Экспорт требует лицензию.");
    public static string DetailExportedAs => S("Exported as {0}", "Exportiert als {0}", "Экспортировано как {0}");
    public static string DetailExportError => S("Export error: {0}", "Export-Fehler: {0}", "Ошибка экспорта: {0}");
    public static string DetailSpeakerUnknown => S("Unknown", "Unbekannt", "Неизвестно");
    public static string DetailSpeakerUnassigned => S("Unassigned", "Nicht zugewiesen", "Не назначен");
    public static string DetailAiSummaryHint => S("Generate a summary using AI", "Zusammenfassung mit KI erstellen", "Создайте резюме с помощью ИИ");
    public static string DetailAiConnectHint => S("Connect to your local AI model to generate summaries.", "Verbinde dein lokales KI-Modell, um Zusammenfassungen zu erstellen.", "Подключите локальную ИИ-модель для резюме.");
    public static string DetailAiSetupTitle => S("AI Summary Setup", "KI-Zusammenfassung einrichten", "Настройка ИИ-резюме");
    public static string DetailOpenSettings => S("Open Settings", "Einstellungen öffnen", "Открыть настройки");
    /// <summary>
    /// {0} precedes the word in all three variants. Example: formatting with 3 yields "3 selected"
    /// in English.
    /// </summary>
    public static string DetailSelectedSegments => S("{0} selected", "{0} ausgewählt", "{0} выбрано");
    public static string DetailDeselectAll => S("Deselect all", "Alle abwählen", "Снять выбор");
    public static string DetailDeleteSelected => S("Delete selected", "Ausgewählte löschen", "Удалить выбранные");
    public static string DetailMergeSelected => S("Merge selected", "Ausgewählte zusammenführen", "Объединить выбранные");
    public static string DetailRegenerate => S("Regenerate", "Neu erstellen", "Пересоздать");

    // === BatchPage ===
    public static string BatchTitle => S("Batch transcription", "Batch-Transkription", "Пакетная обработка");
    public static string BatchSubtitle => S("Transcribe multiple files", "Mehrere Dateien transkribieren", "Транскрибировать несколько файлов");
    public static string BatchDrop => S("Drop files here", "Dateien hierher ziehen", "Перетащите файлы");
    public static string BatchDropHint => S("or add using the button below", "oder mit Button hinzufügen", "или добавьте кнопкой");
    public static string BatchAdd => S("Add files", "Dateien hinzufügen", "Добавить");
    public static string BatchClear => S("Clear all", "Alle entfernen", "Очистить");
    public static string BatchStart => S("Start transcription", "Transkription starten", "Начать");
    public static string BatchCancel => S("Cancel", "Abbrechen", "Отмена");
    public static string BatchLicenseRequired => S("Batch transcription requires a license.", "Batch-Transkription erfordert eine Lizenz.", "Пакетная обработка требует лицензию.");
    /// <summary>
    /// {0} and {1} keep the same order in every variant. Example: formatting with 4 and 0 gives
    /// "Done: 4 successful, 0 errors".
    /// </summary>
    public static string BatchComplete => S("Done: {0} successful, {1} errors", "Fertig: {0} erfolgreich, {1} Fehler", "Готово: {0} успешно, {1} ошибок");
    public static string BatchDragCaption => S("Add files", "Dateien hinzufügen", "Добавить файлы");

    // === StatsPage ===
    public static string StatsTitle => S("Statistics", "Statistik", "Статистика");
    public static string StatsSubtitle => S("Overview of all meetings", "Übersicht aller Meetings", "Обзор всех встреч");
    public static string StatsMeetings => S("Meetings", "Meetings", "Встречи");
    public static string StatsTranscribed => S("Transcribed", "Transkribiert", "Транскрибировано");
    public static string StatsWords => S("Words", "Wörter", "Слова");
    public static string StatsAvgDuration => S("Avg. duration", "Ø Dauer", "Ср. длительность");
    public static string StatsMostUsedModel => S("Most used model", "Meistgenutztes Modell", "Самая исп. модель");
    public static string StatsPerMonth => S("Meetings per month", "Meetings pro Monat", "Встречи в месяц");
    public static string StatsEmpty => S("No statistics yet", "Noch keine Statistiken", "Пока нет статистики");
    public static string StatsEmptyHint => S("Start a transcription to collect data", "Transkription starten", "Начните транскрипцию");

    // === SettingsPage ===
    public static string SetTitle => S("Settings", "Einstellungen", "Настройки");
    public static string SetGeneral => S("General", "Allgemein", "Общие");
    public static string SetLangHeader => S("App language", "App-Sprache", "Язык приложения");
    public static string SetLangDesc => S("Changes require restart", "Neustart erforderlich", "Требуется перезапуск");
    /// <summary>
    /// Fixed literal. SetVramHeader and SetServerUrlHeader below also return one literal for all
    /// languages.
    /// </summary>
    public static string SetSystem => "System";
    public static string SetLight => S("Light", "Hell", "Светлая");
    public static string SetDark => S("Dark", "Dunkel", "Тёмная");
    public static string SetThemeHeader => S("Theme", "Design", "Тема");
    public static string SetThemeDesc => S("App appearance", "Erscheinungsbild", "Внешний вид");
    public static string SetOutputHeader => S("Output folder", "Ausgabeordner", "Папка вывода");
    public static string SetChangeFolder => S("Change…", "Ändern…", "Изменить…");
    public static string SetTranscription => S("Transcription", "Transkription", "Транскрипция");
    public static string SetDefaultModelHeader => S("Default model", "Standard-Modell", "Модель по умолчанию");
    public static string SetDefaultModelDesc => S("Loaded automatically on startup", "Wird beim Start automatisch geladen", "Загружается при старте");
    public static string SetDefaultLangHeader => S("Default language", "Standardsprache", "Язык по умолчанию");
    public static string SetGpuHeader => S("GPU & Performance", "GPU & Leistung", "GPU и производительность");
    public static string SetUseGpuHeader => S("Use GPU", "GPU verwenden", "Использовать GPU");
    public static string SetDetectedGpuHeader => S("Detected GPU", "Erkannte GPU", "Обнаруженный GPU");
    public static string SetVramHeader => "VRAM";
    public static string SetAiSummary => S("AI Summary", "KI-Zusammenfassung", "ИИ-резюме");
    public static string SetAiProviderHeader => S("AI Provider", "KI-Anbieter", "Провайдер ИИ");
    public static string SetApiKeyHeader => S("API Key", "API-Schlüssel", "API-ключ");
    public static string SetServerUrlHeader => "Server-URL";
    public static string SetModelHeader => S("Model", "Modell", "Модель");
    public static string SetOllamaLocal => S("Ollama (local)", "Ollama (lokal)", "Ollama (локально)");
    public static string SetLmStudioLocal => S("LM Studio (local)", "LM Studio (lokal)", "LM Studio (локально)");
    public static string SetCloudWarning => S("⚠ Data will be sent to external servers", "⚠ Daten werden an externe Server gesendet", "⚠ Данные отправляются на внешние серверы");
    public static string SetLocalInfo => S("✓ Processing happens locally on your device", "✓ Verarbeitung erfolgt lokal auf Ihrem Gerät", "✓ Обработка происходит локально");
    public static string SetAutoSumHeader => S("Auto-summarize", "Automatisch zusammenfassen", "Авто-резюме");
    public static string SetAutoSumDesc => S("Automatically create a summary after each transcription", "Automatisch nach jeder Transkription zusammenfassen", "Автоматически создавать после транскрипции");
    public static string SetUrlDownload => S("URL Download", "URL-Download", "Загрузка URL");
    public static string SetYtdlpHeader => S("Video downloader", "Video-Downloader", "Загрузчик видео");
    public static string SetYtdlpDesc => S("Path to video downloader (empty = auto search)", "Pfad zum Video-Downloader (leer = automatisch suchen)", "Путь к загрузчику (пусто = авто)");
    public static string SetDiarization => S("Speaker recognition", "Sprecher-Erkennung", "Распознавание дикторов");
    public static string SetDiarizationHeader => S("Enable speaker recognition", "Sprecher-Erkennung aktivieren", "Включить распознавание");
    public static string SetDiarizationDesc => S("Recognizes different speakers in the transcript", "Erkennt verschiedene Sprecher im Transkript", "Распознаёт разных дикторов в транскрипте");
    public static string SetDiaModelHeader => S("Diarization model", "Diarisierungs-Modell", "Модель диаризации");
    public static string SetDiaModelDesc => S("Pyannote segmentation + speaker embedding (~33 MB)", "Pyannote-Segmentierung + Sprecher-Embedding (~33 MB)", "Pyannote-сегментация + эмбеддинг (~33 МБ)");
    public static string SetSave => S("Save", "Speichern", "Сохранить");
    public static string SetAdvancedMode => S("Advanced Mode", "Erweiterter Modus", "Расширенный режим");
    public static string SetAdvancedModeHeader => S("Enable advanced mode", "Erweiterten Modus aktivieren", "Включить расширенный режим");
    public static string SetAdvancedModeDesc => S("Some advanced features require additional software installation. For advanced users only.", "Einige erweiterte Funktionen erfordern die Installation zusätzlicher Software. Nur für fortgeschrittene Benutzer.", "Некоторые расширенные функции требуют установки дополнительного ПО. Только для опытных пользователей.");
    public static string SetAdvPyannoteOption => S("pyannote (requires Python)", "pyannote (erfordert Python)", "pyannote (требуется Python)");
    public static string SetAdvSherpaOption => S("Sherpa-ONNX (built-in)", "Sherpa-ONNX (eingebaut)", "Sherpa-ONNX (встроенный)");
    public static string SetAdvDiaEngineHeader => S("Diarization engine", "Diarisierungs-Engine", "Движок диаризации");
    public static string SetAdvDiaEngineDesc => S("Choose the speaker recognition engine", "Wähle die Engine für Sprecher-Erkennung", "Выберите движок распознавания");
    public static string SetAbout => S("About", "Über", "О программе");
    public static string SetAboutHeader => "MeetingScribe";
    /// <summary>
    /// Fixed literal returned in every language. It is written directly here and not read from any
    /// assembly metadata.
    /// </summary>
    public static string SetAboutDesc => "Version 1.1.0";
    public static string SetDeveloperHeader => S("Copyright", "Copyright", "Авторские права");
    public static string SetLicense => S("License", "Lizenz", "Лицензия");
    public static string SetBuyLicense => S("Buy license", "Lizenz erwerben", "Купить лицензию");
    public static string SetBuyDesc => S("One-time payment — all features, lifetime", "Einmalige Zahlung — alle Features, lebenslang", "Одноразовая оплата — все функции");
    public static string SetActivateLicense => S("Activate license", "Lizenz aktivieren", "Активировать лицензию");
    public static string SetActivateDesc => S("Enter license key", "Lizenzschlüssel eingeben", "Введите ключ лицензии");
    public static string SetEnterKey => S("Enter key →", "Schlüssel eingeben →", "Ввести ключ →");
    public static string SetLicensedHeader => S("License active", "Lizenz aktiv", "Лицензия активна");
    public static string SetLicensedDesc => S("All features unlocked — thank you for your purchase!", "Alle Funktionen freigeschaltet — vielen Dank für Ihren Kauf!", "Все функции разблокированы — спасибо за покупку!");
    public static string SetWebsite => S("Website", "Website", "Сайт");
    public static string SetContact => S("Contact", "Kontakt", "Контакт");
    public static string SetApiKeyPlaceholder => S("Enter API key", "API-Schlüssel eingeben", "Введите API-ключ");
    public static string SetModelPlaceholder => S("Model name", "Modellname", "Название модели");

    // === Trial ===
    public static string TrialTitle => S("Trial version", "Trial-Version", "Пробная версия");
    public static string TrialUnlock => S("Unlock now", "Jetzt freischalten", "Активировать");
    public static string TrialMessage => S("Some features are restricted.", "Einige Funktionen sind eingeschränkt.", "Некоторые функции ограничены.");
    public static string TrialExpired => S("Trial expired", "Testphase abgelaufen", "Пробный период истёк");
    public static string TrialExpiredMessage => S("Your trial has expired. Please purchase a license.", "Ihre Testphase ist abgelaufen. Erwerben Sie eine Lizenz.", "Пробный период истёк. Приобретите лицензию.");
    /// <summary>
    /// {0} takes the number of remaining days. Example: formatting with 12 gives "Trial version —
    /// 12 days left. Some features are restricted."
    /// </summary>
    public static string TrialActiveMessage => S("Trial version — {0} days left. Some features are restricted.", "Trial-Version — noch {0} Tage. Einige Funktionen sind eingeschränkt.", "Пробная версия — осталось {0} дней. Некоторые функции ограничены.");
    public static string TrialBuyLicense => S("Buy license →", "Lizenz kaufen →", "Купить лицензию →");

    // === LicenseDialog ===
    public static string LicenseTitle => S("MeetingScribe License", "MeetingScribe Lizenz", "Лицензия MeetingScribe");

    // === FFmpeg Dialog ===
    public static string FFmpegTitle => S("Audio converter required", "Audio-Konverter wird benötigt", "Требуется аудио-конвертер");
    public static string FFmpegMessage => S("An additional component is required for processing audio and video files (~100 MB).", "Für die Verarbeitung von Audio- und Video-Dateien wird eine zusätzliche Komponente benötigt (~100 MB).", "Для обработки аудио/видео требуется доп. компонент (~100 МБ).");
    public static string FFmpegDownload => S("Download now", "Jetzt herunterladen", "Скачать сейчас");
    public static string FFmpegDownloading => S("Downloading…", "Wird heruntergeladen…", "Загрузка…");
    public static string FFmpegRetry => S("Retry", "Erneut versuchen", "Повторить");
    public static string FFmpegFailed => S("Download failed: {0}", "Download fehlgeschlagen: {0}", "Ошибка загрузки: {0}");

    // === License messages ===
    public static string LicActivationFailed => S("Activation failed", "Aktivierung fehlgeschlagen", "Ошибка активации");
    public static string LicActivatedOnline => S("License activated successfully.", "Lizenz erfolgreich aktiviert.", "Лицензия успешно активирована.");
    public static string LicMaxActivations => S("This key has already been activated on the maximum number of devices.", "Dieser Schlüssel wurde bereits auf der maximalen Anzahl von Geräten aktiviert.", "Этот ключ уже активирован на максимальном количестве устройств.");
    public static string LicKeyRevoked => S("This key has been revoked.", "Dieser Schlüssel wurde gesperrt.", "Этот ключ был заблокирован.");
    public static string LicBuyPrompt => S("No license? Buy now → shop.example", "Noch keine Lizenz? Jetzt kaufen → shop.example", "Нет лицензии? Купить → shop.example");
    public static string LicKeyPlaceholder => S("Enter license key…", "Lizenzschlüssel eingeben…", "Введите ключ…");
    public static string LicKeyHeader => S("License key:", "Lizenzschlüssel:", "Ключ лицензии:");
    public static string LicActivate => S("Activate license", "Lizenz aktivieren", "Активировать лицензию");
    public static string LicContinueTrial => S("Continue as trial", "Als Trial fortfahren", "Продолжить как пробную");
    public static string LicNoKey => S("No license key entered", "Kein Lizenzschlüssel eingegeben", "Ключ лицензии не введён");
    public static string LicInvalidFormat => S("Invalid key format", "Ungültiges Schlüsselformat", "Неверный формат ключа");
    public static string LicInvalidChecksum => S("Invalid checksum", "Ungültige Prüfsumme", "Неверная контрольная сумма");
    public static string LicInvalidExpiry => S("Invalid expiry date", "Ungültiges Ablaufdatum", "Неверная дата истечения");
    /// <summary>
    /// {0} receives the expiry date. Its text depends on the argument and, for a DateTime, on the
    /// format provider used; string.Format without a provider applies the current culture.
    /// </summary>
    public static string LicExpired => S("License expired on {0}", "Lizenz abgelaufen am {0}", "Лицензия истекла {0}");
    public static string LicValidUnlimited => S("License valid (unlimited)", "Lizenz gültig (unbegrenzt)", "Лицензия действительна (бессрочно)");
    /// <summary>
    /// {0} is the day count. Example: formatting with 30 gives "License valid (30 days left)";
    /// LicValidUnlimited covers the case without a count.
    /// </summary>
    public static string LicValidDays => S("License valid ({0} days left)", "Lizenz gültig (noch {0} Tage)", "Лицензия действительна (осталось {0} дней)");
    public static string LicNoLicense => S("No license found", "Keine Lizenz gefunden", "Лицензия не найдена");
    public static string LicHwidChanged => S("Hardware changed — please re-activate your license", "Hardware geändert — bitte Lizenz erneut aktivieren", "Оборудование изменилось — повторите активацию");

    // === OnboardingPage ===
    public static string OnbWelcomeTitle => S("Welcome to MeetingScribe", "Willkommen bei MeetingScribe", "Добро пожаловать в MeetingScribe");
    public static string OnbWelcomeText => S("Your meetings — locally transcribed, summarized and exported.", "Ihre Meetings — lokal transkribiert, zusammengefasst und exportiert.", "Ваши встречи — локальная транскрипция и экспорт.");
    public static string OnbFeatures => S("• Transcription with Whisper AI (local, no cloud)\n• AI summary with local or cloud providers\n• Export as TXT, DOCX, PDF, SRT\n• Live recording and batch processing", "• Transkription mit Whisper AI (lokal, keine Cloud)\n• KI-Zusammenfassung mit lokalen oder Cloud-Providern\n• Export als TXT, DOCX, PDF, SRT\n• Live-Aufnahme und Batch-Verarbeitung", "• Транскрипция Whisper AI (локально)\n• ИИ-резюме\n• Экспорт TXT, DOCX, PDF, SRT\n• Пакетная обработка");
    public static string OnbGpuTitle => S("GPU & Model Detection", "GPU & Modell-Erkennung", "Обнаружение GPU и модели");
    /// <summary>
    /// Three placeholders in the same order across variants, with "\n\n" separating the detection
    /// line from the recommendation. Example: formatting with "GPU-A", "8 GB" and "small" gives "✅
    /// Your GPU: GPU-A (8 GB VRAM)", then a blank line, then "Recommended model: small".
    /// </summary>
    public static string OnbGpuFound => S("✅ Your GPU: {0} ({1} VRAM)\n\nRecommended model: {2}", "✅ Ihre GPU: {0} ({1} VRAM)\n\nEmpfohlenes Modell: {2}", "✅ Ваш GPU: {0} ({1} VRAM)\n\nРекомендуемая модель: {2}");
    public static string OnbGpuNotFound => S("⚠\uFE0F No NVIDIA GPU detected. Transcription will run on CPU.\n\nRecommended model: {0}", "⚠\uFE0F Keine NVIDIA GPU erkannt. Transkription läuft auf der CPU.\n\nEmpfohlenes Modell: {0}", "⚠\uFE0F NVIDIA GPU не обнаружен. Транскрипция на CPU.\n\nРекомендуемая модель: {0}");
    public static string OnbModelTitle => S("Download Whisper model", "Whisper-Modell herunterladen", "Загрузка модели Whisper");
    /// <summary>
    /// {0} takes the model name and the check mark is a literal character. Example: formatting with
    /// "small" gives "✅ small is already downloaded."
    /// </summary>
    public static string OnbModelReady => S("✅ {0} is already downloaded.", "✅ {0} ist bereits heruntergeladen.", "✅ {0} уже загружена.");
    public static string OnbDownload => S("Download now", "Jetzt herunterladen", "Скачать");
    public static string OnbDownloading => S("Downloading…", "Wird heruntergeladen…", "Загрузка…");
    public static string OnbDownloaded => S("✅ Downloaded", "✅ Heruntergeladen", "✅ Загружено");
    public static string OnbModelReadyStatus => S("Model ready", "Modell bereit", "Модель готова");
    /// <summary>
    /// {0:F0} prints a number in fixed-point notation with no decimals. Example: formatting with
    /// 12.4 gives "12 MB downloaded". The decimal rules come from the format provider in use.
    /// </summary>
    public static string OnbMbDownloaded => S("{0:F0} MB downloaded", "{0:F0} MB heruntergeladen", "{0:F0} МБ загружено");
    public static string OnbReadyTitle => S("MeetingScribe is ready!", "MeetingScribe ist bereit!", "MeetingScribe готов!");
    public static string OnbReadyText => S("Tip: Drag an audio or video file onto the app to transcribe immediately.\n\nOr start a live recording from the sidebar.", "Tipp: Ziehen Sie eine Audio- oder Video-Datei auf die App, um sofort zu transkribieren.\n\nOder starten Sie eine Live-Aufnahme über die Sidebar.", "Совет: перетащите файл для транскрипции.\n\nИли начните запись.");
    public static string OnbNext => S("Next →", "Weiter →", "Далее →");
    public static string OnbSkip => S("Skip", "Überspringen", "Пропустить");
    public static string OnbHardwareTitle => S("Hardware detection", "Hardware-Erkennung", "Обнаружение оборудования");
    public static string OnbModelDlTitle => S("Download model", "Modell herunterladen", "Загрузка модели");
    public static string OnbDone => S("Done!", "Fertig!", "Готово!");
    public static string OnbLetsGo => S("Let's go! →", "Los geht's! →", "Начать! →");

    // === Model ===
    public static string ModelTinyDesc => S("Fast, lower quality", "Schnell, geringere Qualität", "Быстрая, ниже качество");
    public static string ModelBaseDesc => S("Good for simple conversations", "Gut für einfache Gespräche", "Для простых разговоров");
    public static string ModelSmallDesc => S("Good balance", "Gute Balance", "Хороший баланс");
    public static string ModelMediumDesc => S("High quality", "Hohe Qualität", "Высокое качество");
    public static string ModelLargeDesc => S("Best quality", "Beste Qualität", "Лучшее качество");

    /// <summary>
    /// Longer companions to the short model descriptions above, one per size. They are independent
    /// properties, so only their names tie a short text to its long text.
    /// </summary>
    public static string ModelTinyLong => S("Ideal for quick drafts or low-end hardware", "Ideal für schnelle Entwürfe oder schwache Hardware", "Для быстрых черновиков");
    public static string ModelBaseLong => S("Good balance for everyday conversations", "Gute Balance für Alltagsgespräche", "Хороший баланс для разговоров");
    public static string ModelSmallLong => S("Recommended for most use cases", "Empfohlen für die meisten Anwendungen", "Рекомендуется для большинства случаев");
    public static string ModelMediumLong => S("Very good recognition, even with accents", "Sehr gute Erkennung, auch bei Akzenten", "Отличное распознавание, даже с акцентами");
    public static string ModelLargeLong => S("Highest accuracy, recommended with GPU", "Höchste Genauigkeit, empfohlen mit GPU", "Максимальная точность, рекомендуется с GPU");

    // === Navigation & common ===
    public static string NavSettings => S("Settings", "Einstellungen", "Настройки");

    // === AI Provider Descriptions ===
    public static string AiProviderOllamaDesc => S("Ollama — local on localhost:11434", "Ollama — lokal auf localhost:11434", "Ollama — локально на localhost:11434");
    /// <summary>
    /// The host and port text is the same in all variants. It is display text only, and nothing in
    /// this class reads it back.
    /// </summary>
    public static string AiProviderLmStudioDesc => S("LM Studio — local on localhost:1234", "LM Studio — lokal auf localhost:1234", "LM Studio — локально на localhost:1234");
    public static string AiProviderOpenAiDesc => S("OpenAI — Cloud API (API key required)", "OpenAI — Cloud API (API-Key erforderlich)", "OpenAI — Cloud API (требуется API-ключ)");
    public static string AiProviderAnthropicDesc => S("Anthropic — Claude (API key required)", "Anthropic — Claude (API-Key erforderlich)", "Anthropic — Claude (требуется API-ключ)");

    // === Model Descriptions ===
    public static string ModelDownloadPrefix => "Download";

    // === Label Templates ===
    public static string SetSaved => S("Saved", "Gespeichert", "Сохранено");
    public static string NoNvidiaGpuShort => S("No NVIDIA GPU", "Keine NVIDIA GPU", "Нет NVIDIA GPU");
    public static string ExportTextFile => S("Text file", "Textdatei", "Текстовый файл");
    public static string ExportWordDoc => S("Word document", "Word-Dokument", "Документ Word");
    public static string ExportPdfDoc => S("PDF document", "PDF-Dokument", "Документ PDF");
    public static string ExportSrtSub => S("SRT subtitles", "SRT-Untertitel", "Субтитры SRT");
    public static string ExportVttSub => S("VTT subtitles", "VTT-Untertitel", "Субтитры VTT");
    public static string ExportWithTimestamps => S("With timestamps", "Mit Zeitstempeln", "С временными метками");
    public static string ExportPlainText => S("Continuous text", "Fließtext", "Сплошной текст");
    public static string ExportSummaryHeading => S("Summary", "Zusammenfassung", "Резюме");
    public static string ExportTranscriptHeading => S("Transcript", "Transkript", "Транскрипция");
    /// <summary>
    /// {0:F1} rounds to one decimal. Example: 2.46 gives "2.5 h" in English; the unit suffix
    /// differs per language and follows the number after a space.
    /// </summary>
    public static string StatsHours => S("{0:F1} h", "{0:F1} Std.", "{0:F1} ч.");
    /// <summary>
    /// {0:F0} rounds to a whole number. Example: 42.4 gives "42 min".
    /// </summary>
    public static string StatsMinutes => S("{0:F0} min", "{0:F0} Min.", "{0:F0} мин.");
    /// <summary>
    /// ToggleOn and ToggleOff form a pair, and both follow the current language. A label read
    /// before a Language change and one read after it can therefore differ in language until both
    /// are re-read.
    /// </summary>
    public static string ToggleOn => S("On", "Ein", "Вкл");
    public static string ToggleOff => S("Off", "Aus", "Выкл");
    public static string BatchPending => S("Pending", "Wartend", "Ожидание");
    /// <summary>
    /// The percent sign sits outside the braces, so it is literal text and the value is not scaled;
    /// it must already be on a 0 to 100 scale. Example: 37.4 gives "Processing… 37%", while a
    /// fraction such as 0.374 would print "0%".
    /// </summary>
    public static string BatchProcessing => S("Processing… {0:F0}%", "Verarbeitung… {0:F0}%", "Обработка… {0:F0}%");
    public static string BatchDone => S("Done", "Fertig", "Готово");
    public static string BatchProcessingFile => S("Processing {0}…", "Verarbeite {0}…", "Обработка {0}…");
    /// <summary>
    /// The single quotes around {0} stay literal. Example: formatting with "small" gives "Loading
    /// model 'small'…".
    /// </summary>
    public static string ProgressLoading => S("Loading model '{0}'…", "Modell '{0}' wird geladen…", "Загрузка модели '{0}'…");
    /// <summary>
    /// Plain {0} with no format specifier, so the argument's default text appears. Example: the int
    /// 37 gives "Transcribing… 37%", while the double 37.46 gives "Transcribing… 37.46%".
    /// </summary>
    public static string ProgressTranscribing => S("Transcribing… {0}%", "Transkribiere… {0}%", "Транскрипция… {0}%");
    public static string ProgressPostProcessing => S("Post-processing…", "Nachbearbeitung…", "Постобработка…");
    public static string ProgressDone => S("Done", "Fertig", "Готово");
    public static string LiveStarting => S("Live transcription starting…", "Live-Transkription wird gestartet…", "Запуск транскрипции…");
    /// <summary>
    /// Same pattern as ProgressLoading: the model name goes between literal single quotes.
    /// </summary>
    public static string LiveDownloadingModel => S("Downloading model '{0}'…", "Modell '{0}' wird heruntergeladen…", "Загрузка модели '{0}'…");
    public static string LiveActive => S("Live transcription active", "Live-Transkription aktiv", "Транскрипция активна");
    /// <summary>
    /// {0} follows the dash. Example: "12:30" gives "Live transcription active — 12:30". LiveActive
    /// is the same text without the time.
    /// </summary>
    public static string LiveActiveTime => S("Live transcription active — {0}", "Live-Transkription aktiv — {0}", "Транскрипция активна — {0}");
    public static string LiveEnded => S("Live transcription ended", "Live-Transkription beendet", "Транскрипция завершена");
    public static string AiAutoDetectModel => S("Auto-detecting model…", "Modell wird automatisch erkannt…", "Автоопределение модели…");
    /// <summary>
    /// In the English and German variants {0} appears twice, and both occurrences take the same
    /// single argument; the Russian variant uses it once. One argument is therefore enough for all
    /// three languages.
    /// </summary>
    public static string AiNoModelLoaded => S("No model loaded in {0}. Please load a model in {0}.", "Kein Modell bei {0} geladen. Bitte lade ein Modell in {0}.", "Нет модели в {0}. Загрузите модель.");
    public static string AiSendingRequest => S("Sending request to {0}…", "Sende Anfrage an {0}…", "Отправка запроса к {0}…");
    public static string AiWaitingResponse => S("Waiting for response…", "Warte auf Antwort…", "Ожидание ответа…");
    public static string AiSummaryGenerated => S("Summary generated", "Zusammenfassung erstellt", "Резюме создано");
    /// <summary>
    /// The square brackets and dots are literal. With no braces, this text contains no placeholders
    /// and can be used as is.
    /// </summary>
    public static string AiTruncated => S("[... text truncated ...]", "[... Text gekürzt ...]", "[… текст сокращён …]");
    public static string CommonCancel => S("Cancel", "Abbrechen", "Отмена");
    /// <summary>
    /// Fixed literal for all languages.
    /// </summary>
    public static string CommonOk => "OK";
    /// <summary>
    /// {0} takes the error text. Example: "device busy" gives "Stop error: device busy".
    /// </summary>
    public static string CommonStopError => S("Stop error: {0}", "Stop-Fehler: {0}", "Ошибка остановки: {0}");
    public static string CommonError => S("Error", "Fehler", "Ошибка");
    public static string DiaModelsNotDownloaded => S("Diarization models not downloaded. Please download them in Settings.", "Diarisierungs-Modelle nicht heruntergeladen. Bitte in Einstellungen herunterladen.", "Модели диаризации не загружены. Загрузите их в настройках.");
    public static string DiaDownloading => S("Downloading diarization models…", "Diarisierungs-Modelle werden heruntergeladen…", "Загрузка моделей диаризации…");
    public static string DiaModelsReady => S("Diarization models ready", "Diarisierungs-Modelle bereit", "Модели диаризации готовы");
    public static string DiaAnalyzing => S("Analyzing speakers…", "Sprecher werden analysiert…", "Анализ дикторов…");
    public static string DiaClustering => S("Identifying speakers…", "Sprecher werden identifiziert…", "Идентификация дикторов…");
    public static string DiaFailed => S("Speaker recognition failed: {0}", "Sprecher-Erkennung fehlgeschlagen: {0}", "Ошибка распознавания: {0}");
    /// <summary>
    /// {0} precedes the word in English and German but follows the colon in Russian. The same
    /// single argument fills it in each case.
    /// </summary>
    public static string DiaSpeakersFound => S("{0} speakers detected", "{0} Sprecher erkannt", "Обнаружено дикторов: {0}");
    /// <summary>
    /// {0} is the speaker label. Example: formatting with 2 gives "Speaker 2" in English.
    /// </summary>
    public static string DiaSpeakerName => S("Speaker {0}", "Sprecher {0}", "Диктор {0}");
    public static string DiaDownloadBtn => S("Download", "Herunterladen", "Скачать");
    public static string DiaAssignSpeaker => S("Assign speaker", "Sprecher zuweisen", "Назначить диктора");
    public static string DiaRenameSpeaker => S("Rename speaker", "Sprecher umbenennen", "Переименовать");
    public static string DiaAssignSelected => S("Assign to selected", "Markierten zuweisen", "Назначить выделенным");
    public static string DiaMergeWith => S("Merge with…", "Zusammenführen mit…", "Объединить с…");
    /// <summary>
    /// The English and German variants wrap {0} in escaped double quotes, while the Russian variant
    /// uses guillemets. In every case only {0} is replaced.
    /// </summary>
    public static string DiaMergeTitle => S("Merge \"{0}\" with", "\"{0}\" zusammenführen mit", "Объединить «{0}» с");
    public static string DiaMergeConfirm => S("Merge", "Zusammenführen", "Объединить");
    /// <summary>
    /// Two placeholders, with the source first. Example: formatting with "Speaker 1" and "Speaker
    /// 2" gives Merged "Speaker 1" into "Speaker 2". Every variant keeps {0} before {1}, so
    /// argument order does not depend on the language.
    /// </summary>
    public static string DiaMergedSpeakers => S("Merged \"{0}\" into \"{1}\"", "\"{0}\" mit \"{1}\" zusammengeführt", "«{0}» объединён с «{1}»");
    public static string DetailSpeakersLabel => S("Speakers:", "Sprecher:", "Дикторы:");
    public static string DiaRunPostHoc => S("Detect speakers", "Sprecher erkennen", "Распознать дикторов");
    public static string DiaNoAudio => S("Audio file required for speaker detection", "Audiodatei für Sprechererkennung erforderlich", "Для распознавания нужен аудиофайл");
    /// <summary>
    /// Same variants as TransLangAuto, kept as its own property.
    /// </summary>
    public static string DiaSpeakerCountAuto => S("Auto-detect", "Automatisch", "Авто");
    public static string DiaSpeakerCountHeader => S("Number of speakers", "Anzahl Sprecher", "Количество дикторов");
    public static string DiaSpeakerCountDesc => S("Set manually for better accuracy", "Manuell setzen für bessere Genauigkeit", "Укажите вручную для точности");
    public static string DiaThresholdHeader => S("Sensitivity", "Empfindlichkeit", "Чувствительность");
    public static string DiaThresholdDesc => S("Increase = fewer speakers, Decrease = more speakers", "Erhöhen = weniger Sprecher, Verringern = mehr Sprecher", "Увеличить = меньше дикторов, Уменьшить = больше дикторов");
    public static string DlYtdlpNotFound => S("yt-dlp not found. Please configure it in Settings or install it.", "yt-dlp nicht gefunden. Bitte in Einstellungen konfigurieren oder installieren.", "yt-dlp не найден. Настройте в настройках или установите.");
    public static string DlStarting => S("Starting download…", "Download wird gestartet…", "Начало загрузки…");
    public static string DlYtdlpFailed => S("yt-dlp could not be started.", "yt-dlp konnte nicht gestartet werden.", "Не удалось запустить yt-dlp.");
    /// <summary>
    /// {0:F0} followed by a literal %, as in BatchProcessing. Example: 99.6 prints "Downloading…
    /// 100%", because F0 rounds to the nearest whole number.
    /// </summary>
    public static string DlDownloading => S("Downloading… {0:F0}%", "Herunterladen… {0:F0}%", "Загрузка… {0:F0}%");
    /// <summary>
    /// {0} takes the exit code and {1} the error text. Example: formatting with 1 and "network"
    /// gives the English message ending in "(Exit 1): network". The tool name is literal in all
    /// three variants.
    /// </summary>
    public static string DlError => S("yt-dlp error (Exit {0}): {1}", "yt-dlp Fehler (Exit {0}): {1}", "Ошибка yt-dlp (Exit {0}): {1}");
    public static string DlFileNotFound => S("Download completed, but audio file not found.", "Download abgeschlossen, aber Audio-Datei nicht gefunden.", "Загрузка завершена, но аудиофайл не найден.");
    public static string DlComplete => S("Download completed", "Download abgeschlossen", "Загрузка завершена");
    public static string CpuModelWarning => S("This model is not recommended for PCs without NVIDIA GPU. Transcription may fail. Recommended: Small or Base.", "Dieses Modell ist für PCs ohne NVIDIA GPU nicht empfohlen. Die Transkription kann fehlschlagen. Empfohlen: Small oder Base.", "Эта модель не рекомендуется для ПК без NVIDIA GPU. Транскрипция может не работать. Рекомендуется: Small или Base.");
    public static string WhisperEncodeFailed => S("The model could not process the audio file. Please switch to a smaller model (Small or Base).", "Das Modell konnte die Audiodatei nicht verarbeiten. Bitte wechsle zu einem kleineren Modell (Small oder Base).", "Модель не смогла обработать аудиофайл. Переключитесь на модель меньшего размера (Small или Base).");
    public static string AudioConverterMissing => S("The audio converter is not installed. Please download it via the banner at the top of the window.", "Der Audio-Konverter ist nicht installiert. Bitte laden Sie ihn über den Hinweis am oberen Fensterrand herunter.", "Аудио-конвертер не установлен. Скачайте его через баннер в верхней части окна.");
    public static string AudioConverting => S("Converting audio…", "Audio wird konvertiert…", "Конвертация аудио…");
    public static string ModelDownloading => S("Downloading model…", "Modell wird heruntergeladen…", "Загрузка модели…");
    public static string ModelDownloadDone => S("Download complete", "Download abgeschlossen", "Загрузка завершена");
    public static string ModelDownloadCancelled => S("Download cancelled", "Download abgebrochen", "Загрузка отменена");
    public static string ModelDownloadError => S("Download failed: {0}", "Download fehlgeschlagen: {0}", "Ошибка загрузки: {0}");
    public static string ModelDeleted => S("Model deleted", "Modell gelöscht", "Модель удалена");
    /// <summary>
    /// {0} takes the failure text. Like every property here, it is re-evaluated on each read, so
    /// the message appears in whatever language is active when it is read.
    /// </summary>
    public static string ModelDeleteError => S("Could not delete model: {0}", "Modell konnte nicht gelöscht werden: {0}", "Не удалось удалить модель: {0}");
}
