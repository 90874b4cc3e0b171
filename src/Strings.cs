/*
 * Gives the app its interface language and its saved settings. Localizer works out the current
 * language code on first use: the saved "Lang" setting if it is valid, otherwise the Windows UI
 * culture, otherwise English. It then maps each UI key to the matching cell of a five-language
 * table, using English for blank cells and the key itself for unknown keys. Setting Current stores
 * the choice through Settings and raises Changed for subscribers. Settings loads all key=value
 * pairs once on first use, copies a settings file from one of two older folders when the current
 * file is absent, and rewrites the whole file on every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ScreenShot {
// Five interface languages.
internal static class Localizer {
    // The code is the source of truth; NativeNames is only how the user reads
    // it in the Language menu.
    public static readonly string[] Codes      = { "ru", "en", "kk", "es", "zh" };
    /// <summary>
    /// NativeNames and ShortNames run in parallel with Codes, so position i in each array names the
    /// same language. Adding a language means extending all three arrays and every row of the
    /// string table.
    /// </summary>
    public static readonly string[] NativeNames= { "Русский", "English", "Қазақша", "Español", "中文" };
    // Short labels for places where a full native name does not fit.
    public static readonly string[] ShortNames = { "RU", "EN", "KZ", "ES", "中文" };

    /// <summary>
    /// Stays null until Current is first read, and only the getter fills it. That first read calls
    /// Settings.GetString, which is the first use of Settings and so runs its static load of the
    /// settings file.
    /// </summary>
    private static string current;       // lazy: never touch a file in a static initializer

    /// <summary>
    /// Raised synchronously by the Current setter after the new code is stored and saved, and only
    /// when the code actually changes. Handlers that call Localize already get the new language.
    /// </summary>
    public static event Action Changed;

    public static string Current {
        // Resolution order is the saved "Lang" value if it is one of Codes, otherwise
        // SystemDefault. For example, a saved "de" fails Index, and on a German Windows
        // SystemDefault also yields "en". The result is cached, so later changes to the Windows
        // language have no effect here.
        get {
            if (current == null) {
                // Passing null as the default makes a missing key give Index(null) = -1, which
                // sends the getter to SystemDefault.
                string c = Settings.GetString("Lang", null);
                current = Index(c) >= 0 ? c : SystemDefault();
            }
            return current;
        }
        set {
            // Unknown codes, null and the current code are ignored without notice: nothing is
            // saved and Changed does not fire. If the getter was never read, current is still
            // null, so any valid code counts as a change.
            if (Index(value) < 0 || value == current) return;
            current = value;
            // Saved before Changed is raised, so an exception from a handler does not undo the
            // stored choice.
            Settings.SetString("Lang", value);
            if (Changed != null) Changed();
        }
    }

    public static int Index(string code) {
        // Returns the position in Codes, e.g. "kk" -> 2, or -1 for null or unknown codes. String
        // equality here is ordinal and case-sensitive, so "EN" gives -1.
        return code == null ? -1 : Array.IndexOf(Codes, code);
    }
    /// <summary>
    /// Index into every string row and into the name arrays. The getter and setter only ever store
    /// codes found in Codes, and Max turns any -1 into 0 (the first column), so row lookups stay in
    /// range.
    /// </summary>
    public static int CurrentIndex { get { return Math.Max(0, Index(Current)); } }

    // What Windows itself is set to, and English when that is not a language
    // we have.
    public static string SystemDefault() {
        // ISO 639-1 name of the UI culture, e.g. "es" for es-MX and "zh" for both zh-CN and zh-TW;
        // the invariant culture gives "iv".
        string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Only codes in Codes pass. Anything else, such as "fr" or "iv", becomes "en", the same
        // column Localize falls back to.
        return Index(sys) >= 0 ? sys : "en";
    }

    // --- strings -------------------------------------------------------------
    // One code block for everything the app says. Every row carries all five
    // languages in the order of Codes; a blank cell falls back to English
    // rather than showing an empty item.
    private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
        // --- tray menu ---
        { "tray.capture",     new[]{ "Сделать скриншот (Ctrl+PrtSc)", "Take screenshot (Ctrl+PrtSc)", "Скриншот жасау (Ctrl+PrtSc)", "Hacer captura (Ctrl+PrtSc)", "截图 (Ctrl+PrtSc)" } },
        { "tray.folder",      new[]{ "Открыть папку", "Open folder", "Қалтаны ашу", "Abrir carpeta", "打开文件夹" } },
        { "tray.language",    new[]{ "Язык", "Language", "Тіл", "Idioma", "语言" } },
        { "tray.autostart",   new[]{ "Запускать вместе с Windows", "Start with Windows", "Windows-пен бірге іске қосу", "Iniciar con Windows", "开机自动启动" } },
        { "tray.update",      new[]{ "Проверить обновления", "Check for updates", "Жаңартуларды тексеру", "Buscar actualizaciones", "检查更新" } },
        { "tray.exit",        new[]{ "Выход", "Exit", "Шығу", "Salir", "退出" } },

        // --- notifications ---
        { "err",              new[]{ "Ошибка", "Error", "Қате", "Error", "错误" } },
        { "saved.copied",     new[]{ "Сохранено и скопировано", "Saved and copied", "Сақталды және көшірілді", "Guardado y copiado", "已保存并复制" } },
        { "saved",            new[]{ "Скриншот сохранён", "Screenshot saved", "Скриншот сақталды", "Captura guardada", "截图已保存" } },

        // --- selection bar ---
        { "act.shot",         new[]{ "Снимок", "Capture", "Түсіру", "Capturar", "截图" } },
        { "act.down",         new[]{ "Длинный  ↓", "Long  ↓", "Ұзын  ↓", "Larga  ↓", "长截图  ↓" } },
        { "act.up",           new[]{ "Длинный  ↑", "Long  ↑", "Ұзын  ↑", "Larga  ↑", "长截图  ↑" } },

        // --- hints ---
        { "hint.select",      new[]{ "Выделите область   ·   Клик или Enter — весь экран   ·   Esc — отмена",
                                     "Select an area   ·   Click or Enter — full screen   ·   Esc — cancel",
                                     "Аймақты белгілеңіз   ·   Шерту немесе Enter — бүкіл экран   ·   Esc — бас тарту",
                                     "Selecciona un área   ·   Clic o Enter — pantalla completa   ·   Esc — cancelar",
                                     "选择区域   ·   单击或 Enter — 全屏   ·   Esc — 取消" } },
        { "hint.frame",       new[]{ "Enter — снимок   ·   L — длинный вниз   ·   Shift+L — длинный вверх   ·   Esc — отмена",
                                     "Enter — capture   ·   L — long down   ·   Shift+L — long up   ·   Esc — cancel",
                                     "Enter — түсіру   ·   L — төмен ұзын   ·   Shift+L — жоғары ұзын   ·   Esc — бас тарту",
                                     "Enter — capturar   ·   L — larga hacia abajo   ·   Shift+L — larga hacia arriba   ·   Esc — cancelar",
                                     "Enter — 截图   ·   L — 向下长截图   ·   Shift+L — 向上长截图   ·   Esc — 取消" } },
        { "scroll.status",    new[]{ "Склеиваю…  {0} px   ·   Esc — стоп", "Stitching…  {0} px   ·   Esc — stop",
                                     "Біріктірілуде…  {0} px   ·   Esc — тоқтату", "Uniendo…  {0} px   ·   Esc — detener", "拼接中…  {0} px   ·   Esc — 停止" } },
        { "ocr.nolang",       new[]{ "В Windows не установлен язык для распознавания текста",
                                     "No text recognition language is installed in Windows",
                                     "Windows жүйесінде мәтінді тану тілі орнатылмаған",
                                     "Windows no tiene ningún idioma de reconocimiento de texto instalado",
                                     "Windows 中未安装文字识别语言" } },
        { "hook.fail",        new[]{ "Не удалось установить перехват клавиатуры", "Could not install the keyboard hook",
                                     "Пернетақтаны бақылау орнатылмады", "No se pudo instalar el gancho del teclado",
                                     "无法安装键盘钩子" } },

        // --- editor colours ---
        { "c.yellow",  new[]{ "Жёлтый", "Yellow", "Сары", "Amarillo", "黄色" } },
        { "c.green",   new[]{ "Зелёный", "Green", "Жасыл", "Verde", "绿色" } },
        { "c.pink",    new[]{ "Розовый", "Pink", "Қызғылт", "Rosa", "粉色" } },
        { "c.red",     new[]{ "Красный", "Red", "Қызыл", "Rojo", "红色" } },
        { "c.blue",    new[]{ "Синий", "Blue", "Көк", "Azul", "蓝色" } },
        { "c.black",   new[]{ "Чёрный", "Black", "Қара", "Negro", "黑色" } },
        { "c.white",   new[]{ "Белый", "White", "Ақ", "Blanco", "白色" } },

        // --- editor gradients ---
        { "g.ocean",    new[]{ "Океан", "Ocean", "Мұхит", "Océano", "海洋" } },
        { "g.sunset",   new[]{ "Закат", "Sunset", "Күн батуы", "Atardecer", "日落" } },
        { "g.mint",     new[]{ "Мята", "Mint", "Жалбыз", "Menta", "薄荷" } },
        { "g.lavender", new[]{ "Лаванда", "Lavender", "Лаванда", "Lavanda", "薰衣草" } },
        { "g.peach",    new[]{ "Персик", "Peach", "Шабдалы", "Melocotón", "蜜桃" } },
        { "g.graphite", new[]{ "Графит", "Graphite", "Графит", "Grafito", "石墨" } },

        // --- sizes / weights / strength ---
        { "s.small",   new[]{ "Маленький", "Small", "Кіші", "Pequeño", "小" } },
        { "s.medium",  new[]{ "Средний", "Medium", "Орташа", "Mediano", "中" } },
        { "s.large",   new[]{ "Большой", "Large", "Үлкен", "Grande", "大" } },
        { "w.thin",    new[]{ "Тонкий", "Thin", "Жіңішке", "Fino", "细" } },
        { "w.medium",  new[]{ "Средний", "Medium", "Орташа", "Medio", "中" } },
        { "w.thick",   new[]{ "Толстый", "Thick", "Қалың", "Grueso", "粗" } },
        { "p.light",   new[]{ "Слабое", "Light", "Әлсіз", "Suave", "弱" } },
        { "p.medium",  new[]{ "Среднее", "Medium", "Орташа", "Medio", "中" } },
        { "p.strong",  new[]{ "Сильное", "Strong", "Күшті", "Fuerte", "强" } },

        // --- editor: toolbar, hints, tooltips ---
        { "ed.title",  new[]{ "Скриншот", "Screenshot", "Скриншот", "Captura", "截图" } },
        { "tip.save",  new[]{ "Сохранить и скопировать  (Enter)", "Save and copy  (Enter)", "Сақтау және көшіру  (Enter)", "Guardar y copiar  (Enter)", "保存并复制  (Enter)" } },
        { "tip.cancel",new[]{ "Отмена — закрыть без сохранения  (Esc)", "Cancel — close without saving  (Esc)", "Бас тарту — сақтамай жабу  (Esc)", "Cancelar — cerrar sin guardar  (Esc)", "取消 — 不保存直接关闭  (Esc)" } },
        { "tip.undo",  new[]{ "Отменить последнее  (Ctrl+Z)", "Undo  (Ctrl+Z)", "Соңғысын болдырмау  (Ctrl+Z)", "Deshacer  (Ctrl+Z)", "撤销  (Ctrl+Z)" } },
        { "tip.marker",new[]{ "Маркер  (M)", "Highlighter  (M)", "Маркер  (M)", "Resaltador  (M)", "荧光笔  (M)" } },
        { "tip.text",  new[]{ "Текст  (T) — протяните рамку и печатайте", "Text  (T) — drag a box and type", "Мәтін  (T) — жақтау сызып, жазыңыз", "Texto  (T) — arrastra un cuadro y escribe", "文字  (T) — 拖出文本框后输入" } },
        { "tip.arrow", new[]{ "Стрелка  (A)", "Arrow  (A)", "Нұсқар  (A)", "Flecha  (A)", "箭头  (A)" } },
        { "tip.rect",  new[]{ "Рамка  (R)", "Rectangle  (R)", "Жақтау  (R)", "Rectángulo  (R)", "矩形  (R)" } },
        { "tip.blur",  new[]{ "Размытие  (B) — скрыть область", "Blur  (B) — hide an area", "Бұлыңғырлау  (B) — аймақты жасыру", "Desenfoque  (B) — ocultar un área", "模糊  (B) — 遮盖区域" } },
        { "tip.number",new[]{ "Номера  (N) — клик ставит ①, ②, ③…", "Numbers  (N) — click to place ①, ②, ③…",
                              "Нөмірлер  (N) — шерту ①, ②, ③… қояды", "Números  (N) — haz clic para poner ①, ②, ③…", "编号  (N) — 单击放置 ①、②、③…" } },
        { "tip.spot",  new[]{ "Прожектор  (S) — всё вокруг выделенных областей затемняется",
                              "Spotlight  (S) — dims everything around selected areas",
                              "Прожектор  (S) — белгіленген аймақтардан тыс жердің бәрі күңгірттенеді",
                              "Foco  (S) — oscurece todo alrededor de las áreas seleccionadas", "聚光灯  (S) — 选中区域以外全部变暗" } },
        { "tip.beauty",new[]{ "Оформление  (F) — фон, отступы, скругление, тень", "Style  (F) — background, padding, rounded corners, shadow",
                              "Безендіру  (F) — фон, шегіністер, дөңгелету, көлеңке", "Estilo  (F) — fondo, márgenes, esquinas redondeadas, sombra", "美化  (F) — 背景、边距、圆角、阴影" } },
        { "tip.translate",new[]{ "Перевод  (G) — распознать текст и перевести через Google Translate (текст отправляется в Google)",
                                 "Translate  (G) — recognize text and translate with Google Translate (text is sent to Google)",
                                 "Аудару  (G) — мәтінді танып, Google Translate арқылы аудару (мәтін Google-ға жіберіледі)",
                                 "Traducir  (G) — reconocer el texto y traducirlo con Google Translate (el texto se envía a Google)",
                                 "翻译  (G) — 识别文字并用 Google 翻译（文字会发送到 Google）" } },
        { "tip.textsize",new[]{ "Размер текста: ", "Text size: ", "Мәтін өлшемі: ", "Tamaño del texto: ", "文字大小：" } },
        { "tip.size",  new[]{ "Размер: ", "Size: ", "Өлшемі: ", "Tamaño: ", "大小：" } },
        { "tip.blurlevel",new[]{ "Размытие: ", "Blur: ", "Бұлыңғырлық: ", "Desenfoque: ", "模糊：" } },
        { "tip.dim",   new[]{ "Затемнение: ", "Dimming: ", "Күңгірттеу: ", "Oscurecimiento: ", "变暗：" } },
        { "tip.width", new[]{ "Толщина: ", "Thickness: ", "Қалыңдығы: ", "Grosor: ", "粗细：" } },
        { "beauty.none", new[]{ "Без", "None", "Жоқ", "Sin", "无" } },
        { "beauty.none.tip", new[]{ "Без оформления", "No styling", "Безендірусіз", "Sin estilo", "不美化" } },
        { "tr.to",     new[]{ "Перевести на: ", "Translate to: ", "Аудару: ", "Traducir al: ", "翻译为：" } },

        // --- translation ---
        { "tr.busy",   new[]{ "Распознаю текст и перевожу…", "Recognizing and translating text…",
                              "Мәтін танылып, аударылуда…", "Reconociendo y traduciendo el texto…", "正在识别并翻译文字…" } },
        { "tr.noconn", new[]{ "Нет связи с Google Translate", "No connection to Google Translate",
                              "Google Translate-пен байланыс жоқ", "Sin conexión con Google Translate", "无法连接 Google 翻译" } },
        { "tr.fail",   new[]{ "Не получилось: ", "Failed: ", "Сәтсіз: ", "Error: ", "失败：" } },
        { "tr.none",   new[]{ "Текст для перевода не найден", "No text to translate", "Аударатын мәтін табылмады",
                              "No se encontró texto para traducir", "未找到可翻译的文字" } },
        { "tr.done",   new[]{ "Переведено строк: {0}   ·   Ctrl+Z — вернуть",
                              "Lines translated: {0}   ·   Ctrl+Z — undo",
                              "Аударылған жолдар: {0}   ·   Ctrl+Z — қайтару",
                              "Líneas traducidas: {0}   ·   Ctrl+Z — deshacer",
                              "已翻译 {0} 行   ·   Ctrl+Z — 撤销" } },

        // --- updater ---
        { "up.title",  new[]{ "Доступно обновление", "Update available", "Жаңарту қолжетімді", "Actualización disponible", "有可用更新" } },
        { "up.version",new[]{ "Dorlefen {0} — у вас {1}", "Dorlefen {0} — you have {1}",
                              "Dorlefen {0} — сізде {1}", "Dorlefen {0} — tienes la {1}", "Dorlefen {0} — 当前版本 {1}" } },
        { "up.mandatory",new[]{ "Это обязательное обновление.", "This update is required.",
                                "Бұл міндетті жаңарту.", "Esta actualización es obligatoria.", "这是必需的更新。" } },
        { "up.now",    new[]{ "Обновить", "Update", "Жаңарту", "Actualizar", "立即更新" } },
        { "up.later",  new[]{ "Позже", "Later", "Кейінірек", "Más tarde", "稍后" } },
        { "up.downloading",new[]{ "Скачиваю… {0}%", "Downloading… {0}%", "Жүктелуде… {0}%", "Descargando… {0}%", "正在下载… {0}%" } },
        { "up.installing",new[]{ "Устанавливаю…", "Installing…", "Орнатылуда…", "Instalando…", "正在安装…" } },
        { "up.failed", new[]{ "Не удалось обновиться: ", "Update failed: ", "Жаңарту сәтсіз: ", "Error al actualizar: ", "更新失败：" } },
        { "up.badfile",new[]{ "файл повреждён или подменён", "the file is damaged or was tampered with",
                              "файл бүлінген немесе ауыстырылған", "el archivo está dañado o fue alterado", "文件已损坏或被篡改" } },
        { "up.latest", new[]{ "У вас последняя версия", "You have the latest version", "Сізде соңғы нұсқа", "Tienes la última versión", "已是最新版本" } },
        { "up.noconn", new[]{ "Не удалось проверить обновления", "Could not check for updates",
                              "Жаңартуларды тексеру мүмкін болмады", "No se pudieron buscar actualizaciones", "无法检查更新" } },
        { "up.required.block",new[]{ "Чтобы продолжить, установите обновление", "Install the update to continue",
                                     "Жалғастыру үшін жаңартуды орнатыңыз", "Instala la actualización para continuar", "请安装更新后继续使用" } },

        // --- installer ---
        { "in.welcome",new[]{ "Скриншоты, пометки, перевод и длинные снимки — по Ctrl+PrtSc",
                         "Screenshots, annotations, translation and long captures — with Ctrl+PrtSc",
                         "Скриншоттар, белгілер, аударма және ұзын суреттер — Ctrl+PrtSc арқылы",
                         "Capturas, anotaciones, traducción y capturas largas — con Ctrl+PrtSc", "截图、标注、翻译和长截图 — 一键 Ctrl+PrtSc" } },
        { "in.lang",   new[]{ "Язык", "Language", "Тіл", "Idioma", "语言" } },
        { "in.autostart",new[]{ "Запускать вместе с Windows", "Start with Windows", "Windows-пен бірге іске қосу", "Iniciar con Windows", "开机自动启动" } },
        { "in.desktop",new[]{ "Ярлык на рабочем столе", "Desktop shortcut", "Жұмыс үстеліндегі белгіше", "Acceso directo en el escritorio", "桌面快捷方式" } },
        { "in.install",new[]{ "Установить", "Install", "Орнату", "Instalar", "安装" } },
        { "in.installing",new[]{ "Устанавливаю…", "Installing…", "Орнатылуда…", "Instalando…", "正在安装…" } },
        { "in.done",   new[]{ "Готово! Нажмите Ctrl+PrtSc, чтобы сделать скриншот", "Done! Press Ctrl+PrtSc to take a screenshot",
                              "Дайын! Скриншот жасау үшін Ctrl+PrtSc басыңыз", "¡Listo! Pulsa Ctrl+PrtSc para hacer una captura", "完成！按 Ctrl+PrtSc 即可截图" } },
        { "in.launch", new[]{ "Запустить", "Launch", "Іске қосу", "Abrir", "启动" } },
        { "in.close",  new[]{ "Закрыть", "Close", "Жабу", "Cerrar", "关闭" } },
        { "in.failed", new[]{ "Не удалось установить: ", "Installation failed: ", "Орнату сәтсіз: ", "Error de instalación: ", "安装失败：" } },
        { "un.confirm",new[]{ "Удалить Dorlefen? Ваши скриншоты останутся в папке «Изображения».",
                              "Uninstall Dorlefen? Your screenshots will stay in the Pictures folder.",
                              "Dorlefen жойылсын ба? Скриншоттарыңыз «Суреттер» қалтасында қалады.",
                              "¿Desinstalar Dorlefen? Tus capturas se quedarán en la carpeta Imágenes.",
                              "要卸载 Dorlefen 吗？您的截图会保留在“图片”文件夹中。" } },
        { "un.done",   new[]{ "Dorlefen удалён", "Dorlefen has been uninstalled", "Dorlefen жойылды",
                              "Dorlefen se ha desinstalado", "Dorlefen 已卸载" } },
    };

    /// <summary>
    /// Looks up the key's row and picks the cell at CurrentIndex. Rows have five entries in Codes
    /// order, so the index 0..4 is always in range. Example: with Current "es",
    /// Localize("tray.exit") returns "Salir".
    /// </summary>
    public static string Localize(string key) {
        string[] row;
        // An unknown key comes back unchanged, so a mistyped key such as "tray.exitt" shows its
        // own text in the UI instead of throwing.
        if (!T.TryGetValue(key, out row)) return key;   // a missing key ships its own name, loudly
        string v = row[CurrentIndex];
        // row[1] is the English column. With Current "kk" and a blank Kazakh cell, the English
        // text is shown.
        return string.IsNullOrEmpty(v) ? row[1] : v;    // empty cell -> English
    }
    /// <summary>
    /// Formats the localized pattern with args under the current culture. With English,
    /// "up.downloading" and args {42}, the result is "Downloading… 42%". string.Format throws
    /// FormatException when the pattern has more placeholders than args; "up.version", for
    /// instance, needs two. An unknown key has no placeholders, so its args are ignored.
    /// </summary>
    public static string LocalizeFormat(string key, params object[] args) { return string.Format(Localize(key), args); }

    // CJK ranges, so text with such characters can be drawn with a font that
    // has the glyphs.
    public static bool IsCjk(char c) {
        // Tests one UTF-16 code unit against three Unicode ranges. U+2E80–U+9FFF runs from the CJK
        // radicals through kana, CJK punctuation and the unified ideographs. U+F900–U+FAFF holds
        // the compatibility ideographs, and U+FF00–U+FFEF the halfwidth and fullwidth forms. The
        // fullwidth colon "：" that ends several Chinese cells is U+FF1A, inside the last range.
        return (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF);
    }
    public static bool HasCjk(string s) {
        // Null and empty strings return false. The scan stops at the first matching character, so
        // "截图 (Ctrl+PrtSc)" returns true on its first character.
        if (s != null) foreach (char c in s) if (IsCjk(c)) return true;
        return false;
    }
}

/// <summary>
/// A process-wide key=value store. All reads come from the in-memory dictionary, and every write
/// rewrites the file from that dictionary.
/// </summary>
internal static class Settings {
    // %AppData%\Drimzo\settings.txt, one key=value per line. Settings left
    // behind under the product's earlier names are taken over once.
    private static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorlefen", "settings.txt");
    /// <summary>
    /// Filled once by the type initializer, on the first use of any Settings member. After that the
    /// file is only written, never re-read, so changes made to it outside the process while it runs
    /// are replaced by the next Save.
    /// </summary>
    private static readonly Dictionary<string, string> values = Load();

    private static Dictionary<string, string> Load() {
        // Load returns whatever was parsed before any failure. Exceptions from the copy or the
        // read are swallowed, leaving an empty or partly filled dictionary, so every getter falls
        // back to its default.
        var d = new Dictionary<string, string>();
        try {
            // No source file may disappear.
            foreach (string old in new[] { "Mellalor", "ScreenShot" }) {
                // Each older folder name goes into the same application-data path shape as
                // FilePath; only the folder name differs.
                string prev = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                     old, "settings.txt");
                // The copy only happens while the new file is missing, so the first earlier name
                // that has a file wins ("Mellalor" before "ScreenShot"); later ones are skipped
                // and an existing new file is never overwritten.
                if (!System.IO.File.Exists(FilePath) && System.IO.File.Exists(prev)) {
                    // CreateDirectory does nothing when the folder already exists. It is needed
                    // because File.Copy does not create the target folder.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                    // Copies without overwriting and leaves the source file in place. If the copy
                    // throws, the catch also skips the read below, so the session starts with an
                    // empty dictionary.
                    System.IO.File.Copy(prev, FilePath);
                }
            }
            if (System.IO.File.Exists(FilePath)) {
                foreach (string line in System.IO.File.ReadAllLines(FilePath)) {
                    // Each line splits at its first '=', so "Key=a=b" stores the value "a=b", and
                    // both sides are trimmed. The check i > 0 drops lines with no '=' and lines
                    // that start with one, such as "=x". A repeated key keeps its last value.
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
        } catch {}
        return d;
    }
    public static int GetInt(string key, int def) {
        string v; int n;
        // A missing key, or text that int.TryParse rejects such as "12px" or an empty value,
        // yields def. A line "x = 7" was trimmed on load, so GetInt("x", 5) returns 7.
        return values.TryGetValue(key, out v) && int.TryParse(v, out n) ? n : def;
    }
    public static string GetString(string key, string def) {
        string v;
        // Returns the stored text even when it is empty, e.g. from a line "Key=". The default is
        // used only when the key is absent.
        return values.TryGetValue(key, out v) ? v : def;
    }
    /// <summary>
    /// The in-memory value is updated before Save. If Save fails, the new value is still used for
    /// the rest of the session but is not in the file at the next start.
    /// </summary>
    public static void SetString(string key, string value) { values[key] = value; Save(); }
    /// <summary>
    /// int.ToString uses the current culture, as does int.TryParse in GetInt.
    /// </summary>
    public static void Set(string key, int value) { values[key] = value.ToString(); Save(); }
    /// <summary>
    /// Writes every entry, not just the changed one, so keys set by different callers are kept
    /// together in one file. Line order follows the dictionary's enumeration order.
    /// </summary>
    private static void Save() {
        try {
            // Recreates the folder in case it was removed or never created, because WriteAllLines
            // does not create folders.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var kv in values) lines.Add(kv.Key + "=" + kv.Value);
            // WriteAllLines replaces the file's contents. Any exception from this block is
            // swallowed, and the in-memory values stay as set.
            System.IO.File.WriteAllLines(FilePath, lines.ToArray());
        } catch {}
    }
}
}
