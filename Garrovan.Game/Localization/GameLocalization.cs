/*
 * Maps dotted interface keys to Russian or English text held in two in-memory dictionaries.
 * Russian stays active until SetLanguage switches to English. Get picks the dictionary for the
 * current language and falls back to the key itself, and Format passes that result through
 * string.Format. LanguageChanged tells listeners to re-read their texts after a switch. All state
 * is static, so one language holds for the whole process, and nothing has to be created or loaded
 * before the first call.
 */
using System;
using System.Collections.Generic;

namespace Garrovan.Game.Localization
{
    /// <summary>
    /// Interface texts in Russian (the default) and English. A key missing from the catalogue
    /// comes back unchanged, so callers may pass literal text, names or numbers as well.
    /// </summary>
    public static class GameLocalization
    {
        /// <summary>
        /// The language used at start and the fallback for any code SetLanguage does not recognise.
        /// Get treats every value other than "en" as this one.
        /// </summary>
        private const string DefaultLanguage = "ru";
        /// <summary>
        /// Holds only "ru" or "en". SetLanguage is the sole writer and maps every input to one of
        /// those two literals, which lets Get choose a dictionary with a single comparison.
        /// </summary>
        private static string currentLanguage = DefaultLanguage;

        /// <summary>
        /// Raised synchronously from SetLanguage only when the language really changes, and only
        /// after the new value is stored, so a handler that calls Get or Format already receives
        /// the new texts. The event carries no arguments; handlers read CurrentLanguage if they
        /// need the new code. Because the event is static, subscribers stay attached for the life
        /// of the process until they remove themselves.
        /// </summary>
        public static event Action LanguageChanged;

        /// <summary>
        /// Returns "ru" or "en" and never null, because the field starts at the default and
        /// SetLanguage stores only one of those two literals.
        /// </summary>
        public static string CurrentLanguage => currentLanguage;

        /// <summary>Only "ru" and "en" exist; any other code selects "ru".</summary>
        public static void SetLanguage(string code)
        {
            // The comparison ignores case, so "EN" or "En" selects English. Null, empty, "ru",
            // "de" or any other text all fall through to Russian without an error. Example:
            // SetLanguage("EN") while Russian is active stores "en" and raises the event. A
            // following SetLanguage("en") finds the same value and returns early.
            string language = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? "en" : DefaultLanguage;
            // Skips both the assignment and the event when nothing changes. Calling SetLanguage
            // repeatedly with the same code, for instance each time settings are reapplied,
            // therefore does not make listeners rebuild their texts.
            if (language == currentLanguage)
            {
                return;
            }

            // The value is stored before the event fires so that handlers see the new language. If
            // these two lines were swapped, every handler would redraw with the old texts.
            currentLanguage = language;
            // The null-conditional call covers the case where nobody has subscribed. If a handler
            // throws, the exception leaves SetLanguage after the language has already been
            // switched, and handlers later in the invocation list are not called.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Resolves a key against the active language's dictionary. Lookup is ordinal and
        /// case-sensitive, so "Auth.Login" does not match "auth.login". Unknown keys come back
        /// unchanged, which is why callers may pass plain text or numbers through this method.
        /// There is no fallback to the other language: a key present in only one dictionary returns
        /// the raw key while the other language is active.
        /// </summary>
        public static string Get(string key)
        {
            // Null and empty keys both return an empty string rather than the key. This keeps null
            // away from the dictionary lookup, which would throw ArgumentNullException for a null
            // key.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Any value other than "en" selects Russian, which matches the two values SetLanguage
            // can store.
            Dictionary<string, string> catalogue = currentLanguage == "en" ? English : Russian;
            // Example: with English active, Get("common.apply") returns "Apply", while Get("Level
            // 3") finds no entry and returns "Level 3". Keys are not trimmed, so "common.apply "
            // with a trailing space is also returned exactly as typed.
            return catalogue.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>
        /// Looks the key up first and uses the result as a composite format string. Entries such as
        /// "character.selected", "build.admin.selected", "inventory.rejected" and
        /// "pause.settings_open_failed" carry a {0} placeholder for the first argument. Example:
        /// under "en", Format("character.selected", "Hero") gives "Selected character: Hero"; under
        /// "ru" the same call puts "Hero" after the Russian label.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            // A null args array is replaced by an empty one, so a text without placeholders still
            // formats. A text with {0} and no arguments throws FormatException. So does an unknown
            // key that itself contains braces, because the key becomes the format string. Numbers
            // and dates passed as arguments are formatted with the current thread culture, not the
            // selected interface language.
            return string.Format(Get(key), args ?? Array.Empty<object>());
        }

        /// <summary>
        /// Russian texts, used while CurrentLanguage is "ru". The collection initializer assigns
        /// through the indexer, so a key written twice keeps its last value instead of throwing.
        /// The Ordinal comparer makes lookups exact and independent of culture. Static field
        /// initializers run before any static member is first used, so Get never sees this field
        /// null even though it is declared below the methods. The limits quoted in messages, such
        /// as login and password lengths, are text only; nothing in this class checks them.
        /// </summary>
        private static readonly Dictionary<string, string> Russian = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["auth.login"] = "Логин",
            ["auth.password"] = "Пароль",
            ["auth.password_confirm"] = "Повторите пароль",
            ["auth.sign_in"] = "Войти",
            ["auth.register"] = "Регистрация",
            ["auth.remember"] = "Запомнить логин",
            ["auth.registration.title"] = "Новый аккаунт",
            ["auth.registration.submit"] = "Создать аккаунт",
            ["auth.account_created"] = "Аккаунт создан. Вход выполнен.",
            ["auth.connecting"] = "Подключение к серверу...",
            ["auth.enter_login"] = "Введите логин.",
            ["auth.enter_password"] = "Введите пароль.",
            ["auth.login_failed"] = "Не удалось войти. Проверьте логин и пароль.",
            ["auth.login_too_long"] = "Логин длиннее 64 символов.",
            ["auth.password.hide"] = "Скрыть",
            ["auth.password.show"] = "Показать",
            ["auth.registration.in_progress"] = "Регистрация...",
            ["auth.registration.login_invalid"] = "Логин: от 3 до 32 символов — латинские буквы, цифры, точка, дефис, подчёркивание; начинается с буквы или цифры.",
            ["auth.registration.password_invalid"] = "Пароль: от 8 до 128 символов.",
            ["auth.registration.password_mismatch"] = "Пароли не совпадают.",
            ["auth.registration.password_same"] = "Пароль не должен совпадать с логином.",
            ["auth.runtime_missing"] = "Сетевой клиент не запущен.",
            ["auth.settings_load_failed"] = "Не удалось загрузить настройки клиента.",
            ["auth.signed_in"] = "Вход выполнен.",

            ["build.admin.none"] = "Нет поставленных объектов",
            ["build.admin.remove"] = "Удалить",
            ["build.admin.selected"] = "Выбран: {0}",
            ["build.admin.title"] = "Редактор объектов",
            ["build.admin.turn"] = "Повернуть 90°",
            ["build.cancel"] = "Отмена (Esc)",
            ["build.not_in_world"] = "Некуда ставить: персонаж не в мире",
            ["build.object.campfire"] = "Костёр",
            ["build.object.crate"] = "Ящик",
            ["build.object.fence"] = "Забор",
            ["build.place"] = "Поставить (Enter)",
            ["build.title"] = "Строительство",

            ["character.appearance_basic"] = "Внешность: базовая. Другие варианты появятся позже.",
            ["character.create.title"] = "Новый персонаж",
            ["character.create_character"] = "Создать персонажа",
            ["character.creating"] = "Создание персонажа...",
            ["character.creation_failed"] = "Не удалось создать персонажа.",
            ["character.creation_unavailable"] = "Создание персонажа сейчас недоступно.",
            ["character.empty"] = "Персонажей пока нет",
            ["character.empty_description"] = "Создайте первого персонажа, чтобы войти в мир.",
            ["character.enter_name"] = "Введите имя персонажа.",
            ["character.enter_world"] = "Войти в мир",
            ["character.entering_world"] = "Вход в мир...",
            ["character.exit"] = "Выйти",
            ["character.name"] = "Имя",
            ["character.name_hint"] = "Имя персонажа",
            ["character.name_invalid"] = "Недопустимое имя персонажа.",
            ["character.select.title"] = "Выбор персонажа",
            ["character.select_description"] = "Выберите персонажа и войдите в мир.",
            ["character.selected"] = "Выбран персонаж: {0}",

            ["common.apply"] = "Применить",
            ["common.back"] = "Назад",
            ["common.close"] = "Закрыть",
            ["common.create"] = "Создать",
            ["common.no"] = "Нет",
            ["common.reset"] = "Сбросить",
            ["common.yes"] = "Да",

            ["console.title"] = "Консоль",
            ["dialog.exit_game.title"] = "Выход из игры",
            ["dialog.exit_game.message"] = "Закрыть игру? Настройки будут сохранены.",
            ["dialog.exit_to_menu.title"] = "Выход в меню",
            ["dialog.exit_to_menu.message"] = "Покинуть мир и вернуться к экрану входа?",

            ["inventory.empty"] = "Пусто",
            ["inventory.no_free_slot"] = "Нет свободного слота",
            ["inventory.rejected"] = "Сервер отклонил действие: {0}",
            ["inventory.select_stack"] = "Выберите стопку из нескольких предметов",
            ["inventory.split"] = "Разделить",
            ["inventory.title"] = "Инвентарь",

            ["loading.startup"] = "Подготовка клиента...",
            ["loading.world"] = "Загрузка мира...",
            ["loading.failed"] = "Ошибка загрузки",

            ["language.applies_immediately"] = "Язык меняется сразу; нажмите «Применить», чтобы сохранить выбор.",
            ["language.english"] = "English",
            ["language.interface"] = "Язык интерфейса",
            ["language.russian"] = "Русский",

            ["pause.exit"] = "Выйти из игры",
            ["pause.resume"] = "Продолжить",
            ["pause.resume_hint"] = "Esc — вернуться в игру",
            ["pause.return_to_menu"] = "Выйти в меню",
            ["pause.settings_open_failed"] = "Не удалось открыть настройки: {0}",
            ["pause.title"] = "Пауза",

            ["settings.title"] = "Настройки",
            ["settings.description"] = "Настройте игру под себя.",
            ["settings.saved"] = "Изменения сохранены",
            ["settings.unsaved"] = "Есть несохранённые изменения",
            ["settings.section_status"] = "Состояние раздела",
            ["settings.integration_plan"] = "Что дальше",
            ["settings.generic.description"] = "Параметры раздела.",

            ["settings.audio.title"] = "Звук",
            ["settings.audio.description"] = "Громкость игры, музыки, эффектов и интерфейса.",
            ["settings.audio.master"] = "Общая громкость",
            ["settings.audio.music"] = "Музыка",
            ["settings.audio.effects"] = "Эффекты",
            ["settings.audio.ui"] = "Звуки интерфейса",

            ["settings.controls.title"] = "Управление",
            ["settings.controls.description"] = "Мышь, геймпад, камера и назначение клавиш.",
            ["settings.controls.mouse"] = "Мышь",
            ["settings.controls.mouse_sensitivity"] = "Чувствительность мыши",
            ["settings.controls.camera_smoothing"] = "Сглаживание камеры",
            ["settings.controls.invert_mouse_x"] = "Инвертировать ось X",
            ["settings.controls.invert_mouse_y"] = "Инвертировать ось Y",
            ["settings.controls.hold_to_sprint"] = "Бег при удержании",
            ["settings.controls.gamepad"] = "Геймпад",
            ["settings.controls.gamepad_sensitivity"] = "Чувствительность стика",
            ["settings.controls.gamepad_invert_y"] = "Инвертировать ось Y стика",
            ["settings.controls.gamepad_vibration"] = "Вибрация",
            ["settings.controls.camera"] = "Камера",
            ["settings.controls.camera_distance"] = "Расстояние камеры",
            ["settings.controls.shoulder_offset"] = "Смещение к плечу",
            ["settings.controls.vertical_arm"] = "Высота камеры",
            ["settings.controls.camera_side"] = "Сторона камеры",
            ["settings.controls.collision_radius"] = "Радиус столкновений камеры",
            ["settings.controls.pitch_min"] = "Наклон вниз",
            ["settings.controls.pitch_max"] = "Наклон вверх",
            ["settings.controls.body_rotation"] = "Скорость поворота персонажа",
            ["settings.controls.keys"] = "Клавиши",
            ["settings.controls.keys_hint"] = "Нажмите на клавишу действия, затем новую клавишу; Esc отменяет. Назначение сохраняется сразу.",
            ["settings.controls.press_key"] = "Нажмите клавишу...",
            ["settings.controls.reset_all"] = "Сбросить все клавиши",
            ["settings.controls.gamepad_bindings"] = "Кнопки геймпада",
            ["settings.controls.gamepad_unavailable"] = "Кнопки геймпада настраиваются, когда персонаж в мире.",
            ["settings.controls.press_button"] = "Нажмите кнопку...",
            ["settings.controls.move"] = "Движение",
            ["settings.controls.console"] = "Консоль",
            ["settings.controls.inventory"] = "Инвентарь",
            ["settings.controls.jump"] = "Прыжок",
            ["settings.controls.move_backward"] = "Назад",
            ["settings.controls.move_forward"] = "Вперёд",
            ["settings.controls.move_left"] = "Влево",
            ["settings.controls.move_right"] = "Вправо",
            ["settings.controls.open_chat"] = "Открыть чат",
            ["settings.controls.party"] = "Группа",
            ["settings.controls.pause"] = "Пауза",
            ["settings.controls.space"] = "Пробел",
            ["settings.controls.sprint"] = "Бег",
            ["settings.controls.toggle_view"] = "Сменить вид",

            ["settings.gameplay.title"] = "Игра",
            ["settings.gameplay.description"] = "Подсказки и служебная информация на экране.",
            ["settings.gameplay.interaction_hints"] = "Подсказки взаимодействия",
            ["settings.gameplay.placeholder"] = "Эти параметры пока только отображаются.",
            ["settings.gameplay.plan"] = "Переключатели появятся вместе с игровым интерфейсом.",
            ["settings.gameplay.show_debug_overlay"] = "Отладочная панель",
            ["settings.gameplay.show_fps"] = "Показывать FPS",

            ["settings.graphics.title"] = "Графика",
            ["settings.graphics.description"] = "Разрешение, качество, режим экрана и частота кадров.",
            ["settings.graphics.apply_note"] = "Изменения вступают в силу после нажатия «Применить».",
            ["settings.graphics.fov"] = "Поле зрения",
            ["settings.graphics.fps_limit"] = "Ограничение FPS",
            ["settings.graphics.fullscreen"] = "Режим экрана",
            ["settings.graphics.image_settings"] = "Изображение",
            ["settings.graphics.quality"] = "Качество графики",
            ["settings.graphics.resolution"] = "Разрешение",
            ["settings.graphics.save_note"] = "Настройки сохраняются в файл и применяются при следующем запуске.",
            ["settings.graphics.saving"] = "Сохранение",
            ["settings.graphics.vsync"] = "Вертикальная синхронизация",

            ["settings.language.title"] = "Язык",
            ["settings.language.description"] = "Язык интерфейса игры.",

            ["settings.mobile_controls.title"] = "Сенсорное управление",
            ["settings.mobile_controls.description"] = "Камера и расположение элементов на экране.",
            ["settings.mobile_controls.aim_assist"] = "Помощь в прицеливании",
            ["settings.mobile_controls.camera"] = "Камера",
            ["settings.mobile_controls.camera_distance"] = "Расстояние камеры",
            ["settings.mobile_controls.hint"] = "Изменения сохраняются кнопкой «Применить».",
            ["settings.mobile_controls.joystick_size"] = "Размер джойстика",
            ["settings.mobile_controls.layout"] = "Элементы управления",
            ["settings.mobile_controls.look_sensitivity"] = "Чувствительность обзора",
            ["settings.mobile_controls.opacity"] = "Прозрачность",
            ["settings.mobile_controls.vibration"] = "Вибрация",

            ["settings.mobile_graphics.title"] = "Графика на устройстве",
            ["settings.mobile_graphics.description"] = "Качество и частота кадров меняются сразу.",
            ["settings.mobile_graphics.hint"] = "Ниже качество и FPS — дольше работа от батареи.",
        };

        /// <summary>
        /// English texts, used only while CurrentLanguage is "en", with the same comparer and
        /// indexer rules as the Russian dictionary. A key's placeholders must match in both
        /// dictionaries: a {0} in one and none in the other formats differently, and a {1} where
        /// callers pass a single argument throws in Format. "language.russian" and
        /// "language.english" hold each language's own name in both dictionaries, so the language
        /// choices read the same whichever language is active.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["auth.login"] = "Login",
            ["auth.password"] = "Password",
            ["auth.password_confirm"] = "Repeat password",
            ["auth.sign_in"] = "Sign in",
            ["auth.register"] = "Register",
            ["auth.remember"] = "Remember login",
            ["auth.registration.title"] = "New account",
            ["auth.registration.submit"] = "Create account",
            ["auth.account_created"] = "Account created. Signed in.",
            ["auth.connecting"] = "Connecting to the server...",
            ["auth.enter_login"] = "Enter your login.",
            ["auth.enter_password"] = "Enter your password.",
            ["auth.login_failed"] = "Sign-in failed. Check your login and password.",
            ["auth.login_too_long"] = "The login is longer than 64 characters.",
            ["auth.password.hide"] = "Hide",
            ["auth.password.show"] = "Show",
            ["auth.registration.in_progress"] = "Registering...",
            ["auth.registration.login_invalid"] = "Login: 3 to 32 characters: Latin letters, digits, dot, hyphen, underscore; starting with a letter or digit.",
            ["auth.registration.password_invalid"] = "Password: 8 to 128 characters.",
            ["auth.registration.password_mismatch"] = "The passwords do not match.",
            ["auth.registration.password_same"] = "The password must differ from the login.",
            ["auth.runtime_missing"] = "The network client is not running.",
            ["auth.settings_load_failed"] = "Could not load the client settings.",
            ["auth.signed_in"] = "Signed in.",

            ["build.admin.none"] = "No objects placed",
            ["build.admin.remove"] = "Remove",
            ["build.admin.selected"] = "Selected: {0}",
            ["build.admin.title"] = "Object editor",
            ["build.admin.turn"] = "Turn 90°",
            ["build.cancel"] = "Cancel (Esc)",
            ["build.not_in_world"] = "Nowhere to place: the character is not in the world",
            ["build.object.campfire"] = "Campfire",
            ["build.object.crate"] = "Crate",
            ["build.object.fence"] = "Fence",
            ["build.place"] = "Place (Enter)",
            ["build.title"] = "Building",

            ["character.appearance_basic"] = "Appearance: basic. More options will come later.",
            ["character.create.title"] = "New character",
            ["character.create_character"] = "Create character",
            ["character.creating"] = "Creating character...",
            ["character.creation_failed"] = "Could not create the character.",
            ["character.creation_unavailable"] = "Character creation is not available right now.",
            ["character.empty"] = "No characters yet",
            ["character.empty_description"] = "Create your first character to enter the world.",
            ["character.enter_name"] = "Enter a character name.",
            ["character.enter_world"] = "Enter world",
            ["character.entering_world"] = "Entering the world...",
            ["character.exit"] = "Exit",
            ["character.name"] = "Name",
            ["character.name_hint"] = "Character name",
            ["character.name_invalid"] = "This character name is not allowed.",
            ["character.select.title"] = "Select character",
            ["character.select_description"] = "Select a character and enter the world.",
            ["character.selected"] = "Selected character: {0}",

            ["common.apply"] = "Apply",
            ["common.back"] = "Back",
            ["common.close"] = "Close",
            ["common.create"] = "Create",
            ["common.no"] = "No",
            ["common.reset"] = "Reset",
            ["common.yes"] = "Yes",

            ["console.title"] = "Console",
            ["dialog.exit_game.title"] = "Quit game",
            ["dialog.exit_game.message"] = "Close the game? Your settings will be saved.",
            ["dialog.exit_to_menu.title"] = "Exit to menu",
            ["dialog.exit_to_menu.message"] = "Leave the world and return to the login screen?",

            ["inventory.empty"] = "Empty",
            ["inventory.no_free_slot"] = "No free slot",
            ["inventory.rejected"] = "The server refused the action: {0}",
            ["inventory.select_stack"] = "Select a stack of several items",
            ["inventory.split"] = "Split",
            ["inventory.title"] = "Inventory",

            ["loading.startup"] = "Preparing the client...",
            ["loading.world"] = "Loading the world...",
            ["loading.failed"] = "Loading failed",

            ["language.applies_immediately"] = "The language changes at once; press Apply to keep it.",
            ["language.english"] = "English",
            ["language.interface"] = "Interface language",
            ["language.russian"] = "Русский",

            ["pause.exit"] = "Quit game",
            ["pause.resume"] = "Resume",
            ["pause.resume_hint"] = "Esc returns to the game",
            ["pause.return_to_menu"] = "Exit to menu",
            ["pause.settings_open_failed"] = "Could not open the settings: {0}",
            ["pause.title"] = "Paused",

            ["settings.title"] = "Settings",
            ["settings.description"] = "Adjust the game to your liking.",
            ["settings.saved"] = "All changes saved",
            ["settings.unsaved"] = "Unsaved changes",
            ["settings.section_status"] = "Section status",
            ["settings.integration_plan"] = "What comes next",
            ["settings.generic.description"] = "Settings of this section.",

            ["settings.audio.title"] = "Audio",
            ["settings.audio.description"] = "Volume of the game, music, effects and interface.",
            ["settings.audio.master"] = "Master volume",
            ["settings.audio.music"] = "Music",
            ["settings.audio.effects"] = "Effects",
            ["settings.audio.ui"] = "Interface sounds",

            ["settings.controls.title"] = "Controls",
            ["settings.controls.description"] = "Mouse, gamepad, camera and key bindings.",
            ["settings.controls.mouse"] = "Mouse",
            ["settings.controls.mouse_sensitivity"] = "Mouse sensitivity",
            ["settings.controls.camera_smoothing"] = "Camera smoothing",
            ["settings.controls.invert_mouse_x"] = "Invert X axis",
            ["settings.controls.invert_mouse_y"] = "Invert Y axis",
            ["settings.controls.hold_to_sprint"] = "Hold to sprint",
            ["settings.controls.gamepad"] = "Gamepad",
            ["settings.controls.gamepad_sensitivity"] = "Stick sensitivity",
            ["settings.controls.gamepad_invert_y"] = "Invert stick Y axis",
            ["settings.controls.gamepad_vibration"] = "Vibration",
            ["settings.controls.camera"] = "Camera",
            ["settings.controls.camera_distance"] = "Camera distance",
            ["settings.controls.shoulder_offset"] = "Shoulder offset",
            ["settings.controls.vertical_arm"] = "Camera height",
            ["settings.controls.camera_side"] = "Camera side",
            ["settings.controls.collision_radius"] = "Camera collision radius",
            ["settings.controls.pitch_min"] = "Look down limit",
            ["settings.controls.pitch_max"] = "Look up limit",
            ["settings.controls.body_rotation"] = "Character turn speed",
            ["settings.controls.keys"] = "Keys",
            ["settings.controls.keys_hint"] = "Click an action's key, then press the new key; Esc cancels. A binding is saved at once.",
            ["settings.controls.press_key"] = "Press a key...",
            ["settings.controls.reset_all"] = "Reset all keys",
            ["settings.controls.gamepad_bindings"] = "Gamepad buttons",
            ["settings.controls.gamepad_unavailable"] = "Gamepad buttons can be changed while your character is in the world.",
            ["settings.controls.press_button"] = "Press a button...",
            ["settings.controls.move"] = "Move",
            ["settings.controls.console"] = "Console",
            ["settings.controls.inventory"] = "Inventory",
            ["settings.controls.jump"] = "Jump",
            ["settings.controls.move_backward"] = "Move backward",
            ["settings.controls.move_forward"] = "Move forward",
            ["settings.controls.move_left"] = "Move left",
            ["settings.controls.move_right"] = "Move right",
            ["settings.controls.open_chat"] = "Open chat",
            ["settings.controls.party"] = "Party",
            ["settings.controls.pause"] = "Pause",
            ["settings.controls.space"] = "Space",
            ["settings.controls.sprint"] = "Sprint",
            ["settings.controls.toggle_view"] = "Toggle view",

            ["settings.gameplay.title"] = "Gameplay",
            ["settings.gameplay.description"] = "Hints and diagnostic information on screen.",
            ["settings.gameplay.interaction_hints"] = "Interaction hints",
            ["settings.gameplay.placeholder"] = "These options are shown but cannot be changed yet.",
            ["settings.gameplay.plan"] = "Switches will come with the in-game interface.",
            ["settings.gameplay.show_debug_overlay"] = "Debug overlay",
            ["settings.gameplay.show_fps"] = "Show FPS",

            ["settings.graphics.title"] = "Graphics",
            ["settings.graphics.description"] = "Resolution, quality, screen mode and frame rate.",
            ["settings.graphics.apply_note"] = "Changes take effect when you press Apply.",
            ["settings.graphics.fov"] = "Field of view",
            ["settings.graphics.fps_limit"] = "FPS limit",
            ["settings.graphics.fullscreen"] = "Screen mode",
            ["settings.graphics.image_settings"] = "Image",
            ["settings.graphics.quality"] = "Graphics quality",
            ["settings.graphics.resolution"] = "Resolution",
            ["settings.graphics.save_note"] = "Settings are saved to a file and applied at the next start.",
            ["settings.graphics.saving"] = "Saving",
            ["settings.graphics.vsync"] = "Vertical sync",

            ["settings.language.title"] = "Language",
            ["settings.language.description"] = "The language of the game's interface.",

            ["settings.mobile_controls.title"] = "Touch controls",
            ["settings.mobile_controls.description"] = "Camera and the layout of the on-screen controls.",
            ["settings.mobile_controls.aim_assist"] = "Aim assist",
            ["settings.mobile_controls.camera"] = "Camera",
            ["settings.mobile_controls.camera_distance"] = "Camera distance",
            ["settings.mobile_controls.hint"] = "Press Apply to keep the changes.",
            ["settings.mobile_controls.joystick_size"] = "Joystick size",
            ["settings.mobile_controls.layout"] = "On-screen controls",
            ["settings.mobile_controls.look_sensitivity"] = "Look sensitivity",
            ["settings.mobile_controls.opacity"] = "Opacity",
            ["settings.mobile_controls.vibration"] = "Vibration",

            ["settings.mobile_graphics.title"] = "Device graphics",
            ["settings.mobile_graphics.description"] = "Quality and frame rate change at once.",
            ["settings.mobile_graphics.hint"] = "Lower quality and FPS make the battery last longer.",
        };
    }
}
