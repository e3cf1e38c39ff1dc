/*
 * Holds the mod's bilingual release history as a static table in code, with no file or network
 * loading. Each entry is a ReleaseNote built from a three-part version string and three arrays of
 * ChangeLine. Each ChangeLine pairs a Russian sentence with its English counterpart, always in
 * that order. Entries run from the newest version at index 0 down to the oldest at the end.
 * Readers get the whole history by reading the single static array; nothing in this file changes
 * it after type initialization.
 */
namespace Hackheim.Shared
{
    /// <summary>
    /// Internal and static, so the table is visible only inside this assembly and is never
    /// instantiated. Its only member is the Releases array, and nothing here performs formatting or
    /// lookup. Keeping the data apart from any display code means a new release needs only one edit
    /// here. Read by their text, the three arrays hold additions first, then fixes or changes, then
    /// removals. For example, 1.2.0's third array holds only the dropped Ctrl+F3 terrain binding.
    /// </summary>
    internal static class VersionHistory
    {
        /// <summary>
        /// Entries are ordered newest to oldest, so a new release goes above the "1.4.7" entry. It
        /// needs the version string, then the first, second and third ChangeLine arrays, and the
        /// Russian text comes before the English in every ChangeLine. A category with nothing to
        /// report is passed as a zero-length array (new ChangeLine[0]) and never as null. Every
        /// entry passes all three arrays, and the first two are non-empty throughout. Readonly only
        /// keeps the field from being reassigned after static initialization.
        /// </summary>
        internal static readonly ReleaseNote[] Releases =
        {
            new ReleaseNote("1.4.7",
                new[]
                {
                    new ChangeLine("При первом запуске мод автоматически выбирает русский для русскоязычного Valheim, а для остальных языков — английский. Если язык игры недоступен, используется язык Windows.", "On first launch, Hackheim selects Russian for Russian Valheim and English for all other game languages, with Windows UI language as a fallback.")
                },
                new[]
                {
                    new ChangeLine("Личный выбор RU/EN сохраняется в BepInEx и не сбрасывается при обновлениях или смене языка игры.", "Existing RU/EN preferences are preserved across updates and later game-language changes.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.6",
                new[]
                {
                    new ChangeLine("Тестировщики Ylva, Brann, Keld и Asta2048 добавлены в раздел благодарностей.", "Ylva, Brann, Keld and Asta2048 added to the contributor credits."),
                    new ChangeLine("Горячая клавиша Shift+ПКМ сбрасывает выделенную область удаления объектов.", "Shift+RMB now resets the current object-deletion region.")
                },
                new[]
                {
                    new ChangeLine("В приветственной карточке теперь общая благодарность тестировщикам без персональных ников.", "Main-menu welcome card thanks all testers without displaying individual nicknames."),
                    new ChangeLine("Согласованы ограничения серверного удаления области до 100 м и пакетной посадки до 400 растений.", "Host deletion region validation matches the 100m editor; batch planting supports up to 400 plants."),
                    new ChangeLine("Исправлено сканирование времени роста растений, включая модифицированные культуры.", "Improved growing-crop scanning and growth-time checks, including modded crops."),
                    new ChangeLine("Зона копирования следует плоскости пола дома. Гости с правами чертежей могут останавливать вставку и отменять детали своей последней постройки; массовая отмена повторяет сетевое владение.", "Capture volume follows the house floor. Authorized guests can stop a paste and undo their own latest placed pieces, while mass-build undo retries network ownership.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.5",
                new[]
                {
                    new ChangeLine("Автоматическое выравнивание грунта по наклонённой нижней плоскости пола чертежа.", "Automatic terrain foundation follows the actual rotated floor underside plane.")
                },
                new[]
                {
                    new ChangeLine("Опора чертежа больше не смещается при наклоне X/Z и повороте Y; голубая точка привязки соответствует построенным деталям.", "Blueprint support point stays at the floor centre under X/Z tilt and Y rotation; cyan anchor matches placed pieces."),
                    new ChangeLine("Устранён двойной поворот направления фундамента и улучшен порядок установки опорных деталей.", "Removed doubled foundation yaw and placed load-bearing floor pieces first."),
                    new ChangeLine("Слишком крутые и большие автофундаменты отменяются до строительства вместо размещения неподдерживаемых деталей.", "Unsafe steep or oversized auto foundations cancel placement before changing terrain.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.4",
                new[]
                {
                    new ChangeLine("Уведомления об обновлениях мода и лаунчера в главном меню Valheim рядом с приветствием и во время игры.", "Mod and launcher update notices on Valheim's startup menu beside the greeting and during gameplay."),
                    new ChangeLine("При автоматическом обновлении лаунчера игра показывает отдельное сообщение о начале обновления.", "Automatic launcher self-updates send an independent in-game start notification.")
                },
                new[]
                {
                    new ChangeLine("Номера версий в уведомлениях и манифестах ограничены тремя компонентами; 1.4.3 и 1.4.3.0 считаются одной версией.", "Update checks normalize optional .0 suffixes and all public manifests use three-part version numbers."),
                    new ChangeLine("Проверка обновлений не создаёт ложных предупреждений при совпадении версии установленного мода.", "Matching installed and published builds no longer generate false update alerts.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.3",
                new[]
                {
                    new ChangeLine("Кнопки выдачи всех сетевых прав хостом и запроса всех прав гостем.", "Host grant-all and guest request-all permission controls."),
                    new ChangeLine("Оповещения только о новых Live-версиях с жёлтой лампочкой возле разработчика.", "Live-only update notifications with the yellow update indicator.")
                },
                new[]
                {
                    new ChangeLine("Временная карта без изменения сохранения и стандартный радиус боевых команд 50 м.", "Reversible map fog display and default 50m hostile radius."),
                    new ChangeLine("Исправлены повторные KILL, телепорт гостя, корона хоста и лимиты массовой стройки.", "Fixed KILL throttle, authorized force teleport, host crown and mass-build limits."),
                    new ChangeLine("Согласован радиус удаления выпавших предметов до 100 м и исправлена подпись Live.", "Aligned ground-drop cleanup radius and corrected Live menu label.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.2",
                new[]
                {
                    new ChangeLine("Добавлено отдельное разрешение хоста «Удаление объектов» с серверной обработкой удаления по прицелу, области и выпавших предметов.", "Added separate host-granted Object deletion permission with server-side handling for aimed objects, areas and ground drops."),
                    new ChangeLine("Гости с разрешением на создание существ могут задавать параметры поведения ИИ при спавне и изменять их для существ по прицелу и в радиусе.", "Guests with creature permissions can configure AI on spawn and apply behaviour settings to aimed or nearby NPCs.")
                },
                new[]
                {
                    new ChangeLine("Убрана надпись [RELEASE] рядом с названием Hackheim Menu.", "Removed the [RELEASE] label next to the Hackheim Menu title."),
                    new ChangeLine("Клавиша F8 включает копирование чертежей; старая комбинация Ctrl+Shift+C переносится на F8, если не переназначена.", "F8 now toggles blueprint copying; the old Ctrl+Shift+C binding migrates to F8 unless customized."),
                    new ChangeLine("Телепорт может использовать публичные координаты карты при отсутствии свежих координат Hackheim, предупреждая о возможной задержке.", "Teleport can use public map coordinates when fresh Hackheim coordinates are unavailable, with a stale-position warning."),
                    new ChangeLine("Исправлена геометрия горизонтального автофундамента для повёрнутых и наклонённых построек, включая вращение вокруг осей Y и Z.", "Fixed horizontal auto-foundation geometry for rotated and tilted structures, including Y- and Z-axis rotation."),
                    new ChangeLine("Уменьшена задержка между последовательными действиями создания NPC и волн A/B арены при сохранении защитной квоты.", "Reduced the delay between sequential NPC spawns and arena A/B waves while keeping a safety quota.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.1",
                new[]
                {
                    new ChangeLine("Локальное отключение свечения предметов высокого качества из Кузницы потенциала с восстановлением по переключателю.", "Client-only toggle for Forge of Potential high-quality item glow, with instant restore."),
                    new ChangeLine("Новая страница Предметы → Сундуки: поиск в доступных загруженных контейнерах.", "New Items → Storage page: search nearby loaded accessible chests."),
                    new ChangeLine("Быстрый перенос повторов в сундуки по двойному подтверждению (хост, с проверкой прав и владения).", "Host-only quick stack with double confirmation and ownership/access checks."),
                    new ChangeLine("Настройка свечения в редакторе предметов и настройках; переназначаемые хоткеи свечения и работы с сундуками.", "Glow setting in item editor and settings; rebindable glow and storage hotkeys.")
                },
                new[]
                {
                    new ChangeLine("POI: новый префикс [HackHeim POI], существующие сохранённые метки переименовываются без дублей.", "POI: new [HackHeim POI] prefix; existing saved pins migrate without duplicates."),
                    new ChangeLine("Тестовая версия синхронизирована в DLL, установщике и упаковочных скриптах.", "Aligned test version in DLL, installer and packaging scripts.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.4.0",
                new[]
                {
                    new ChangeLine("Сняты фиксированные лимиты 700 деталей и 50×50×40 м для копирования построек.", "Removed fixed 700-piece and 50×50×40m blueprint capture limits."),
                    new ChangeLine("Предупреждение при копировании более 700 деталей, а также постоянное предупреждение в меню.", "Warnings for blueprints above 700 pieces, including a persistent menu notice."),
                    new ChangeLine("Потоковое чтение/запись чертежей, индексация префабов и облегчённый 3D-предпросмотр крупных зданий.", "Streaming blueprint I/O, indexed prefabs and scalable large-build previews."),
                    new ChangeLine("Точные смещения вставки по X/Z без изменения сохранённой геометрии.", "Precise non-destructive placement offsets on X/Z.")
                },
                new[]
                {
                    new ChangeLine("Исправлена проверка номера DLL в тестовом Windows-скрипте, прежде ошибочно ожидавшая 1.3.8.", "Fixed outdated 1.3.8 DLL checks in test packaging scripts.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.3.9",
                new[]
                {
                    new ChangeLine("Арена: 3 слота пресетов сложности и ИИ с импортом/экспортом кода, без мировых координат.", "Arena: three AI/difficulty preset slots with import/export; world coordinates are never stored."),
                    new ChangeLine("Арена: ожидание зачистки врагов перед следующей волной, пауза и продолжение.", "Arena: optional clear-before-next-wave rule, pause and resume."),
                    new ChangeLine("Арена: интервал повышения уровня, расчёт ожидаемого количества NPC, положение панели и статистика побед.", "Arena: level progression cadence, estimated NPC load, HUD position and victory statistics.")
                },
                new[]
                {
                    new ChangeLine("Новые экспериментальные функции отделены от публичной v1.3.8.", "Experimental tools remain separate from the public v1.3.8 branch.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.3.8",
                new[]
                {
                    new ChangeLine("Арена: граница по четырём углам Alt+ЛКМ или круг Alt+Shift+ЛКМ; контур, заливка и отдельные цвета.", "Arena: four-corner Alt+LMB or circular Alt+Shift+LMB boundaries with independent outline and fill colours."),
                    new ChangeLine("Арена: серии волн с одной стороной A или B; лимит существ учитывает активные стороны.", "Arena: solo-side A or B wave series; the alive cap now counts active sides."),
                    new ChangeLine("Награда: сундук исчезает с коротким звуком после полного опустошения и закрытия.", "Reward chest disappears with a short poof after it is emptied and closed."),
                    new ChangeLine("HOTFIX 1: Арена — компактная панель с таймером волны, количеством оставшихся волн и живыми существами A/B.", "HOTFIX 1: arena overlay shows the next-wave timer, waves left and living A/B creature counts."),
                    new ChangeLine("Арена: победа после убийства всех враждебных существ серии; одна наградная сундук-награда живому участнику, с настройкой приза или расчётом по сложности и здоровью NPC.", "Arena: victory only after all hostile staged NPCs die; one chest for a surviving participant, with configurable or difficulty/health-scaled rewards."),
                    new ChangeLine("Существа: задаваемые при создании ИИ и отношение к игрокам; только локальный владелец NPC.", "Creatures: spawn-time AI and player friendliness options for locally owned NPCs."),
                    new ChangeLine("Чертежи: отмена последней вставки за 5 минут, с проверкой конкретных созданных объектов и прав хоста; двойное подтверждение 10 секунд.", "Blueprints: undo last paste within 5 minutes, using tracked created objects and host ownership checks, with 10-second confirmation."),
                    new ChangeLine("Чертежи: повтор вставки только после полной успешной отмены, без повторного изменения фундамента.", "Blueprints: redo only after a complete undo, without reapplying terrain foundation changes."),
                    new ChangeLine("Планирование: оценка базовых ресурсов по реальным загруженным рецептам деталей, экспорт TSV и отображение неизвестных требований.", "Planning: level-one resource estimates read from loaded piece recipes, TSV export and disclosure of missing requirements."),
                    new ChangeLine("Новые переназначаемые сочетания Ctrl+Shift+Z и Ctrl+Shift+Y для отмены и повтора вставки чертежа.", "New rebindable Ctrl+Shift+Z / Ctrl+Shift+Y shortcuts for blueprint undo and redo.")
                },
                new[]
                {
                    new ChangeLine("Уведомления: обычные информационные и ошибки отображаются 5 секунд, подтверждения сохраняют 10 секунд.", "Notifications: informational and failure toasts display for 5 seconds; confirmations retain 10 seconds."),
                    new ChangeLine("Изменения чертежей не удаляют чужие или защищённые объекты; частичный откат блокирует Redo.", "Blueprint history cannot delete unowned or protected objects; partial undo disables redo."),
                    new ChangeLine("Локализация RU/EN: названия существ, предметов, построек, растений и рецептов получают перевод из реальных таблиц Valheim для языка мод-меню, независимо от языка игры.", "RU/EN localization: creature, item, building, crop and recipe names use the game translation tables for the mod language, independently from Valheim's UI language."),
                    new ChangeLine("Устранены ошибочные соответствия Gold/GoldOre, смешение языков, сырые названия в 3D-каталоге и устаревшие подписи после загрузки локализации.", "Removed incorrect Gold/GoldOre mappings, mixed-language names, raw 3D catalogue labels and stale names after game language data becomes available.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.3.7",
                new[]
                {
                    new ChangeLine("Переключение режимов: единое уведомление о новом инструменте, без сообщения о автоматически выключенном предыдущем.", "Mode transitions: one notice about the newly enabled tool, without a second notice for the displaced tool."),
                    new ChangeLine("Деревья: до 16 облегчённых полупрозрачных 3D-проекций выбранного дерева с отдельной палитрой и прозрачностью.", "Trees: up to 16 non-networked translucent tree model previews with independent colour and alpha."),
                    new ChangeLine("Полёт: переназначаемые PageUp/PageDown для изменения скорости полёта и существующий F5 для включения.", "Flight: rebindable PageUp/PageDown speed adjustments and the existing F5 mode toggle."),
                    new ChangeLine("Режимы ландшафта/фермерства/массовой стройки/чертежей/деревьев: F3/F4/F9/F11/F12, перенос только старых стандартных клавиш.", "Terrain/farming/mass build/blueprint/tree tools default to F3/F4/F9/F11/F12, migrating only old defaults."),
                    new ChangeLine("Перехват ударов и блокирования при использовании инструментов ЛКМ/ПКМ; управление возвращается после выключения инструмента.", "Attack/block input is consumed only by the active mouse-bound tool; normal controls return when it closes."),
                    new ChangeLine("Фермерство: отдельный творческий режим пакетной посадки, ЛКМ фиксирует сетку, Shift+ЛКМ выполняет посадку с подтверждением; лёгкие 3D-силуэты будущих растений.", "Farming: independent creative batch planting mode, LMB anchors, Shift+LMB confirms planting, low-cost grown-plant 3D proxies."),
                    new ChangeLine("Метки и зоны: вложенная навигация по инструментам и отдельная прозрачность каждого цвета.", "Markers and zones: nested per-tool navigation and independently adjustable opacity for each colour."),
                    new ChangeLine("Существа: экспериментальное управление фракциями и ИИ отдельных NPC и NPC в радиусе; независимое поведение сторон A/B арены на локальном хосте.", "Creatures: experimental faction/AI controls for target/radius and independent arena A/B settings on local host."),
                    new ChangeLine("Массовая стройка: безопасный повтор после полной отмены без пропущенных деталей. Ландшафт: новая кисть склона.", "Mass building: redo after fully successful undo. Terrain: new gradient slope brush."),
                    new ChangeLine("Чертежи: отражение схемы X/Z, экспериментальный наклон по X/Z, планирование без строительства и экспорт списка деталей.", "Blueprints: X/Z reflection, experimental X/Z tilt, ghost-only planning and TSV piece-count export."),
                    new ChangeLine("Свободная камера: запись и воспроизведение локальной траектории до 3 минут, экспорт TSV.", "Free camera: record/replay a local 3-minute camera path and export TSV.")
                },
                new[]
                {
                    new ChangeLine("Массовая стройка: новая протяжка всегда сбрасывает A/B, в полу доступна ручная корректировка шага, ориентирование стен учитывает ось префаба.", "Mass building: each drag starts a fresh region; host can override floor pitch and wall facing follows prefab geometry."),
                    new ChangeLine("Чертежи: плоская зона вращается вместе с исходными углами здания, а не строится как AABB повёрнутых центров.", "Blueprints: footprint rotates with the original structure instead of rebuilding an axis-aligned box around rotated pivots."),
                    new ChangeLine("Удаление объектов: слайдер вместо чекбокса. Всплывашки: заголовок «Уведомление» вместо «Приглашение».", "Object removal: branded on/off switch. Toast title is now Notification instead of Invitation."),
                    new ChangeLine("Установщик: затухание главного окна до всплывашки r2modman и плавное закрытие завершающего окна.", "Installer: wizard fades before showing the r2modman completion dialog; the dialog fades out on Finish."),
                    new ChangeLine("Исправлены проверки версии DLL в обоих Windows-скриптах сборки (1.3.7).", "Corrected both Windows packaging scripts' DLL version checks to 1.3.7."),
                    new ChangeLine("Повторное подтверждение прицельного удаления требуется после 30 секунд бездействия вместо 60.", "Aim-delete confirmation expires after 30 seconds of inactivity rather than 60."),
                    new ChangeLine("Горячие клавиши новых операций добавлены в настройки, пользовательские назначения сохраняются.", "Newly added operations appear under rebind settings, preserving customized bindings.")
                },
                new[]
                {
                    new ChangeLine("Удалён прежний глобальный ползунок прозрачности заливки из интерфейса в пользу независимых ползунков.", "Replaced the UI's single fill opacity slider with per-element opacity sliders.")
                }),
            new ReleaseNote("1.3.5",
                new[]
                {
                    new ChangeLine("HOTFIX 14: отдельная вкладка удаления объектов; Alt+Shift+ЛКМ выделяет область A/B/C/высота, полупрозрачная зона и скандинавские руны; массовое удаление с подтверждением.", "HOTFIX 14: dedicated object removal page; Alt+Shift+LMB marks A/B/C/height, translucent volume and Norse runes; confirmed batch cleanup."),
                    new ChangeLine("Чертежи: контекстная вставка Shift+ЛКМ и плавный поворот удержанием Shift+ПКМ с движением мыши.", "Blueprints: contextual Shift+LMB placement and smooth Shift+RMB drag-to-rotate."),
                    new ChangeLine("Метки и зоны: тёмно-коричневая заливка чертежей #663C00 и отдельные цвета удаления.", "Markers and zones: dark brown blueprint fill #663C00 and separate deletion colours."),
                    new ChangeLine("HOTFIX 12: плавный запуск установщика, анимация переходов и кнопок; отдельная завершающая всплывашка r2modman без лишнего шага.", "HOTFIX 12: smooth installer startup, animated page/button transitions and immediate standalone r2modman completion popup."),
                    new ChangeLine("Клавиши → раздел → инструмент → действия: трёхуровневая навигация без сброса существующих переназначений.", "Hotkeys → category → tool → actions: three-level navigation retaining existing user shortcuts."),
                    new ChangeLine("HOTFIX 9: удаление предметов на земле по L с выбором радиуса; удаление вещи из инвентаря только кнопкой; дерево сажается Shift+ЛКМ без двойного подтверждения.", "HOTFIX 9: L clears dropped ground items in a selected radius; inventory-item removal is button-only; Shift+LMB plants trees without double confirmation."),
                    new ChangeLine("Для массового пола: пакетные полупрозрачные зелёные 3D-модели ячеек с красным контуром и отдельными настройками цветов.", "Mass floors: pooled translucent green 3D piece ghosts with red outlines and independent palette controls."),
                    new ChangeLine("Отдельные цвета скандинавских рун фермерства, деревьев и копирования в настройках меток.", "Separate rune colours for farming, trees and copy capture in marker settings."),
                    new ChangeLine("HOTFIX 7: реальные ID существ Глубокого севера, все аспекты боссов и три фазы Калла, фильтр по биомам.", "HOTFIX 7: verified Deep North creature IDs, all boss aspects, Kall's three stages and a biome filter."),
                    new ChangeLine("Режим точной массовой стройки: вращение выделения движением мыши с Shift+ПКМ, отдельная ориентация деталей и подвижная точка B.", "Precise mass building: Shift+RMB drag-to-rotate, independent piece orientation and live endpoint B."),
                    new ChangeLine("Дополнительные RU/EN-названия предметов 1.0, цветовое выделение по ступеням прогресса и сохранение админ-листа хоста.", "More 1.0 RU/EN item names, progression-based colours and local host adminlist persistence."),
                    new ChangeLine("HOTFIX 6: локализованный спавнер NPC (RU/EN), выделение боссов, элиты и союзников цветом, отдельная категория элитных врагов.", "HOTFIX 6: bilingual NPC spawner, colour-coded bosses, elites and friendlies, with a separate Elite filter."),
                    new ChangeLine("Разные объёмные скандинавские руны для посадки, строительства, чертежей, деревьев и арен; анимация рун фермерской сетки.", "Distinct extruded Norse runes for farming, building, blueprints, trees and arenas; animated farming grid runes."),
                    new ChangeLine("Массовая стройка: автоматическое заполнение площади полами по габаритам префаба, поворот области Shift+ПКМ.", "Mass building: 2D floor tiling from prefab mesh dimensions; Shift+RMB region rotation."),
                    new ChangeLine("Золотая корона рядом с ником хоста; экспериментальная выдача админ-прав подключённым игрокам с подтверждением.", "Gold host crown in player lists; experimental host-side live administrator grants with confirmation."),
                    new ChangeLine("HOTFIX 13: копирование построек по трём точкам A/B/C и высоте за четыре Shift+ЛКМ; повёрнутое основание охватывает дом без привязки к осям X/Z.", "HOTFIX 13: copy buildings using three ground corners A/B/C and height with four Shift+LMB presses; rotated footprint is not world-axis aligned."),
                    new ChangeLine("После точки B плоский прямоугольник с заливкой следует за прицелом; после C высота прозрачных вертикальных граней следует за наведением. Доступны ползунок и ввод числа.", "After B, a flat shaded rectangle follows the aim; after C, translucent vertical faces grow with aimed height. Slider and numeric input remain available."),
                    new ChangeLine("Выделение использует те же повёрнутые границы для 3D-предпросмотра и захвата деталей; метки A/B/C/H, отдельный цвет зоны, настройки и бинды сохраняются.", "The same rotated bounds drive both the 3D preview and piece capture; A/B/C/H runes, palette and rebindable hotkeys are preserved."),
                    new ChangeLine("Звёздочка ★/☆ рядом с заголовком каждой страницы для быстрого добавления в избранное.", "★/☆ star near every page title for instant favorites."),
                    new ChangeLine("Единый включатель 3D-просмотра фермерской сетки и переназначаемый хоткей.", "Unified farming 3D preview toggle with rebindable hotkey."),
                    new ChangeLine("Контекстные переназначаемые Shift+ЛКМ/ПКМ/СКМ для точек A/B/центра в чертежах, массовой стройке и аренах.", "Contextual rebindable Shift+LMB/RMB/MMB for A/B/center points across blueprint, mass-building and arena modes."),
                    new ChangeLine("Массовая стройка: переназначаемые клавиши подтверждения строительства, отмены и удержания перетаскивания.", "Mass building: rebindable build-confirm, undo and drag-hold shortcuts."),
                    new ChangeLine("Рецепты и добыча: категории, фильтр по биомам и 3D-предпросмотр выбранного объекта.", "Recipes & loot: category/biome filters and 3D preview for the selected item or creature."),
                    new ChangeLine("Цвета меток сгруппированы по функциям, для заливки чертежей и массовой стройки отдельные настройки.", "Marker colours grouped by feature, with separate blueprint and mass-build fill colours.")
                },
                new[]
                {
                    new ChangeLine("HOTFIX 14: переключатель удаления перенесён из обслуживания в отдельный инструмент, остальные режимы предпросмотра отключаются автоматически.", "HOTFIX 14: object removal toggle moved from Maintenance to its own tool; conflicting preview modes are turned off automatically."),
                    new ChangeLine("HOTFIX 12: реальное 10-секундное время всплывающих предупреждений и подтверждений, исправлены повторные подтверждения удаления по L/Shift+ЛКМ.", "HOTFIX 12: consistent 10-second toast and confirmation timing, corrected confirmation prompts for L/Shift+LMB deletion."),
                    new ChangeLine("HOTFIX 12: после установки в r2modman мастер закрывается; программа запускается только нажатием «Завершить» во всплывашке.", "HOTFIX 12: wizard closes after r2modman installation; manager starts only after Finish in the popup."),
                    new ChangeLine("HOTFIX 9: руны A/B поворачиваются вокруг общего центра вместе с областью; перетаскивание всегда фиксирует точку B при отпускании ЛКМ.", "HOTFIX 9: A/B rune markers rotate with the selection; releasing LMB commits point B during drag planning."),
                    new ChangeLine("Фермерство больше не рисует старые статические стойки и двойные руны поверх нового 3D-предпросмотра.", "Farming no longer renders obsolete static stakes and duplicate runes atop animated rune previews."),
                    new ChangeLine("Контекстные бинды Shift+ЛКМ разделены между инструментами: дерево, земля и выделение не вызываются вместе.", "Contextual Shift+LMB actions are isolated between tree planting, terrain and selection tools."),
                    new ChangeLine("HOTFIX 7: исключены стены и жаровни из полов, использован модульный шаг 1×1/2×2, исправлена геометрия повёрнутой зоны.", "HOTFIX 7: removed walls/braziers from floors, added 1x1/2x2 module pitch and corrected rotated region geometry."),
                    new ChangeLine("Проверка скелета 3D-модели предотвращает вытягивание вершин из-за отсутствующих костей, фермерские руны обновляются из пула.", "Skinned previews avoid stretching missing bones; farm runes reuse a fixed animated pool."),
                    new ChangeLine("Всплывающие ошибки биндов и инвентаря, горячая клавиша ландшафта Shift+ЛКМ с управлением высотой колёсиком, стабильное изменение размера окна.", "Hotkey/inventory errors now toast, terrain Shift+LMB plus wheel height and robust window resize capture."),
                    new ChangeLine("Яркая золотая корона хоста и руна Ингуз для деревьев; предпросмотр NPC окрашен по категории.", "Bright gold host crown and Ingwaz tree rune; NPC model titles follow category colours."),
                    new ChangeLine("HOTFIX 6: смена погоды и времени сопровождается уведомлением после применения/подтверждения хостом.", "HOTFIX 6: weather and time changes show a toast after local application or host acknowledgement."),
                    new ChangeLine("Переход «Деревья» → «Грунт» закрывает модель дерева; включение другого инструмента отключает конфликтующие режимы и метки.", "Trees-to-Ground transition closes the tree preview; activating a new tool disables conflicting marker modes."),
                    new ChangeLine("План размещения пола больше не строится лишь одной линией: расчёт шага учитывает видимую геометрию выбранного префаба.", "Floor pieces no longer preview as a single line; pitch derives from selected prefab geometry."),
                    new ChangeLine("Копирование: зона и объёмные маяки скрываются при выключении режима; прозрачная заливка не появляется непрозрачно-белой на первом кадре.", "Copy capture volume and 3D markers fade out when disabled; the fill no longer starts with an opaque-white frame."),
                    new ChangeLine("Плавное появление и исчезновение рунических маяков и 3D-заливки без резкого включения/выключения.", "Smooth fading of rune beacons and transparent 3D zone fills."),
                    new ChangeLine("Подпрыгивание рунических маркеров сглажено; стойка и руна движутся одним узлом.", "Smoothed runic-marker bobbing: rune and stem move as one unit."),
                    new ChangeLine("Непрозрачные белые зоны: исправлена инициализация компонента прозрачности после рендерера, а отключение режима гасит предпросмотр.", "Fixed opaque white zone fills by initializing fade after the renderer; mode-off now fades previews out."),
                    new ChangeLine("3D-руны: объёмная руна Альгиз, плавное вращение стойки и надписи без зеркального отражения.", "3D runes: extruded Algiz rune, smooth support rotation and non-mirrored captions."),
                    new ChangeLine("Переход из первого уведомления теперь открывает Профили, а колесо мыши в меню не меняет зум камеры.", "First-world reminder now opens Profiles; scrolling the menu no longer changes game camera zoom."),
                    new ChangeLine("Английский предпросмотр установщика и выключенная зачёркнутая установка BepInEx для r2modman.", "Installer English preview headings and grey struck-through BepInEx install option for r2modman."),
                    new ChangeLine("Избранное: золотые крупные звёзды перед названиями, без повторов в левой панели и без второй верхней кнопки.", "Favorites: larger gold stars before page names, no duplicate pinned rows or extra header shortcut."),
                    new ChangeLine("Массовая стройка: восстановлена недоступная ветка геометрии кольца.", "Mass building: fixed unreachable ring layout branch.")
                },
                new[]
                {
                    new ChangeLine("HOTFIX 14: удалено прежнее стандартное F11 для вставки чертежей, сохраняется ручное переназначение.", "HOTFIX 14: retired default F11 for blueprint placement; manual rebinding remains available."),
                    new ChangeLine("HOTFIX 9: удалены старые визуальные точки пола и статические метки фермерства; заменены облегчённым рендерингом.", "HOTFIX 9: removed old floor pixel markers and static farming markers from preview rendering."),
                    new ChangeLine("Убраны отдельные кнопки Alt+↑/Alt+↓ и старый переключатель зелёного контура: теперь один режим и один последовательный бинд.", "Removed separate Alt+Up/Down corner buttons and the old green-outline toggle; one mode and one sequential shortcut replace them."),
                    new ChangeLine("Убран плоский знак ᚱ, напоминавший букву Я, и дублирующая кнопка избранного в заголовке.", "Removed the flat Я-like rune glyph and the duplicate favorites header button.")
                }),
            new ReleaseNote("1.3.4",
                new[]
                {
                    new ChangeLine("ТЕСТ: единые объёмные рунические маркеры деревьев, точек арены и A/B массовой стройки: подпрыгивает вся руна вместе со стойкой.", "TEST: animated 3D runic beacons for trees, arena and mass-build A/B points; the rune and stem bob together."),
                    new ChangeLine("Настройки → Метки и зоны: раздельный выбор цветов для 11 типов маркеров и предпросмотра зон, регулировка прозрачности заливки.", "Settings → Markers & zones: individual colours for 11 marker/preview types and adjustable transparent zone opacity."),
                    new ChangeLine("Полупрозрачная 3D-заливка с отдельным контуром для ландшафта, чертежей и зон массового строительства.", "Semi-transparent 3D fill and independent outline for terrain, blueprints and mass building regions.")
                },
                new[]
                {
                    new ChangeLine("ESC закрывает только Hackheim, без одновременного открытия паузы Valheim; следующий ESC снова работает в игре.", "ESC closes Hackheim without opening the Valheim pause menu in the same frame; a later ESC works normally."),
                    new ChangeLine("Камера продолжает обновляться с нулевым вводом обзора, а движение персонажа блокируется во время открытого интерфейса.", "Camera state continues to update with zero look input; character control is blocked while Hackheim is open."),
                    new ChangeLine("Английская локализация установщика и мод-меню, автоматический выбор языка Windows и передача языка в конфигурацию установленного мода.", "Installer and menu English localization, Windows-language default and saving the chosen language into installed mod config."),
                    new ChangeLine("r2modman: опция установки BepInEx отключена и указано, что менеджер устанавливает его отдельно.", "r2modman: BepInEx install option disabled with an explanatory hint.")
                },
                new[]
                {
                    new ChangeLine("Старые кубы, неподвижные стойки и отдельные сферические метки заменены руническими маркерами.", "Replaced old cube, static-stem and sphere markers with runic beacons.")
                }),
            new ReleaseNote("1.3.3",
                new[]
                {
                    new ChangeLine("ТЕСТ: для гостей с индивидуальным разрешением хоста добавлены серверные очереди массового урожая, обслуживания участка, пакетной посадки и автоматических серий арены.", "TEST: authenticated server-side jobs for guest harvest, area maintenance, crop planting and staged arena waves with explicit host grants."),
                    new ChangeLine("Посадка деревьев: локальные 3D-маркеры с круговым контуром, световым столбиком и парящим ромбом без коллизий.", "Trees: local world-space 3D planting beacons with ring, glow column and floating rune diamond, no colliders."),
                    new ChangeLine("Горячие клавиши сгруппированы по категориям, добавлено возвращение к списку разделов.", "Hotkeys now have navigable category pages with a back button."),
                    new ChangeLine("Серверная отмена последней своей массовой стройки для гостей с выданным правом.", "Server-scoped undo of the guest's own latest mass-build batch, requiring a host grant.")
                },
                new[]
                {
                    new ChangeLine("ESC закрывает открытое меню; при назначении клавиши ESC отменяет только захват ввода.", "ESC closes the open menu; during rebinding it cancels key capture."),
                    new ChangeLine("Сохранение позиции прокрутки в разделах между закрытием меню и повторным открытием.", "Per-page scroll positions persist across menu open/close."),
                    new ChangeLine("Кнопки избранного используют анимацию наведения и нажатия; переключатель массовой стройки перемещён наверх.", "Favorites have animated hover/click states; mass-build toggle moved to the top.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.3.2",
                new[]
                {
                    new ChangeLine("ТЕСТ: массовая стройка — фильтрация префабов по стенам, полам, балкам, крышам, периметрам и кольцам; 3D-просмотр выбранной детали.", "TEST: mass construction category-filtered pieces (wall/floor/beam/roof/perimeter/ring) with selectable 3D previews."),
                    new ChangeLine("Массовая стройка: единый переключатель с предпросмотром, понятный сценарий точек A/B и переназначаемое перетаскивание.", "Mass construction: linked mode and preview, guided A/B workflow and rebindable drag planning."),
                    new ChangeLine("Деревья: контрастные маркеры точек посадки, включение режима вместе с предпросмотром и горячая клавиша.", "Trees: high-contrast planting markers, preview-linked mode and rebindable toggle."),
                    new ChangeLine("Боевые арены: переключатель режима и горячие клавиши для точек A, B и центра.", "Combat arenas: enable switch and rebindable hotkeys for A, B and arena center."),
                    new ChangeLine("Избранное: постоянная кнопка в шапке, закреплённые маршруты над списком вкладок и звёздочки прямо в навигации.", "Favorites: persistent top shortcut, pinned routes above category tabs and inline navigation stars."),
                    new ChangeLine("Мультиплеер (тест): серверные разрешения и проверяемые очереди для массовой стройки и посадки деревьев.", "Multiplayer (experimental): explicit host permissions and validated, bounded queues for mass building and trees.")
                },
                new[]
                {
                    new ChangeLine("Рецепты и добыча: русская локализация названий из игровых ключей, русские подписи и отдельный скролл подробностей.", "Recipes and loot: localized game names, Russian labels and a dedicated details scroll view."),
                    new ChangeLine("Подтверждения: в пакетных инструментах единое окно 10 секунд и очистка уведомления сразу после принятия второй команды.", "Confirmations: unified ten-second window and immediate dismissal after accepted second press."),
                    new ChangeLine("Маркеры планирования показываются только при включённом режиме, дополнительные операции не выполняются по одиночному клику.", "Planning markers only show while enabled; no world action is initiated by a single click.")
                },
                new[]
                {
                    new ChangeLine("Устаревшее обязательное сочетание Ctrl+Alt+ЛКМ для массового планирования заменено переназначаемым удержанием клавиши + ЛКМ.", "Removed mandatory Ctrl+Alt+LMB; planning modifier is now rebindable.")
                }),
            new ReleaseNote("1.3.1",
                new[]
                {
                    new ChangeLine("ТЕСТ: массовая стройка — периметры и кольца по двум точкам, с предпросмотром и лимитом 256 деталей.", "TEST: mass-building perimeter and ring plans with preview and 256-piece cap."),
                    new ChangeLine("Массовая стройка: расчёт материалов из таблицы префаба и сравнение с запасами инвентаря (без списания).", "Mass building: prefab-material estimate compared with inventory (read only)."),
                    new ChangeLine("Массовая стройка: экспериментальная отмена последнего размещения только собственных созданных деталей.", "Mass building: experimental undo of last placement, scoped to this planner's creations."),
                    new ChangeLine("Обслуживание участка: сканирование повреждённых построек, пакетный ремонт и контролируемая очистка старого дропа (только хост).", "Area maintenance: scan and batch repair, plus opt-in aged ground-drop cleanup (host only)."),
                    new ChangeLine("Мастерская: ограниченный массовый ремонт через штатный интерфейс верстака/кузни без изменения правил Valheim.", "Workshop: bounded repair through vanilla crafting-station UI; no bypasses.")
                },
                new[]
                {
                    new ChangeLine("Тестовые операции требуют повторного подтверждения и проверяют права владельца сетевого объекта непосредственно перед действием.", "Batch operations require double confirmation and recheck network ownership immediately before editing."),
                    new ChangeLine("Разделы массовой стройки обновляют план при смене геометрии; релизный заголовок показывается для 1.2.0, а не тестовых версий.", "Mass plan regenerates when shape changes; the release banner remains exclusive to v1.2.0.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.3.0",
                new[]
                {
                    new ChangeLine("ТЕСТ: массовая стройка — стены, полы и балки по двум точкам либо Ctrl+Alt+ЛКМ, сетка до 256 деталей и двойное подтверждение.", "TEST: mass wall/floor/beam planning by corners or Ctrl+Alt+LMB, 256-piece bound and two-step confirmation."),
                    new ChangeLine("Фермерство: творческая посадка по сетке до 100 растений, поиск доступного урожая, пакетный сбор через игровое взаимодействие, монитор роста с честными ETA.", "Farming: up to 100 creative grid plants, bounded harvest via vanilla interaction, growth monitor with honest ETAs."),
                    new ChangeLine("Боевые арены: серии волн с интервалом, нарастающим числом существ и лимитом активных NPC.", "Combat arenas: staged waves with intervals, escalating enemies and an active NPC cap."),
                    new ChangeLine("Каталог рецептов и добычи существ (только чтение), экспорт в текстовый файл.", "Read-only recipe and creature-loot browser with text export."),
                    new ChangeLine("Поиск по вкладкам и избранные разделы без автоматического включения игровых функций.", "Feature/page search and favourites, without automatically enabling cheats.")
                },
                new[]
                {
                    new ChangeLine("Все массовые операции ограничены числом объектов, доступны лишь хосту и требуют отдельного подтверждения.", "Mass actions are bounded, host-only, and require explicit confirmation.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.2.0",
                new[]
                {
                    new ChangeLine("РЕЛИЗ HackHeim menu — первая публичная версия!", "HackHeim menu RELEASE — first public version!"),
                    new ChangeLine("Единый переключатель ландшафта Ctrl+F4 и чертежей Ctrl+F11; предпросмотр и действие по прицелу включаются вместе.", "Unified Ctrl+F4 terrain and Ctrl+F11 blueprint modes, each enabling preview and crosshair operation together.")
                },
                new[]
                {
                    new ChangeLine("Удалён дублирующий хоткей Ctrl+F3 для ландшафта; активен только Ctrl+F4.", "Removed redundant Ctrl+F3 terrain shortcut; Ctrl+F4 remains the sole toggle."),
                    new ChangeLine("Если чертёж не захвачен и не открыт, появляется красное уведомление «Сначала захвати или открой чертёж».", "If no blueprint is captured or loaded, a red error notification explains what to do.")
                },
                new[]
                {
                    new ChangeLine("Старая привязка «Включить/выключить ландшафт (Ctrl+F3)».", "The redundant Toggle terrain (Ctrl+F3) binding.")
                }),
            new ReleaseNote("1.1.23",
                new[]
                {
                    new ChangeLine("Ландшафт и чертежи: единый переключатель «Включить» (Ctrl+F4 / Ctrl+F11), синхронизирующий предпросмотр и применение по прицелу.", "Terrain and Blueprints: unified Enable toggle (Ctrl+F4 / Ctrl+F11), linking preview and crosshair action."),
                    new ChangeLine("Каталог деревьев показывает все найденные варианты с прокруткой; добавлены префабы растительности ZoneSystem.", "Tree catalog now lists all eligible trees in a scroll view, including ZoneSystem vegetation prefabs.")
                },
                new[]
                {
                    new ChangeLine("Серверные разрешения: строка хозяина отображается фирменной красной V, как в списке телепортации.", "Server permissions: host appears with the same branded red V row as in the teleport list."),
                    new ChangeLine("Для магического оружия ошибочный баллистический маркер скрывается и явно отмечен как временно недоступный.", "Magic weapons hide unreliable impact predictions and are explicitly marked temporarily unavailable.")
                },
                new[]
                {
                    new ChangeLine("Ограничение списка деревьев первыми 22 префабами.", "The old first-22-tree list restriction.")
                }),
            new ReleaseNote("1.1.22",
                new[]
                {
                    new ChangeLine("«Ландшафт → Деревья»: выбранные взрослые деревья показываются в 3D-окне справа; повторное нажатие снимает выбор.", "Landscape → Trees now opens the selected full-grown tree in the right-side 3D viewer; selecting it again closes the viewer."),
                    new ChangeLine("Плавное раскрытие и сворачивание версий патчноута непосредственно во внутриигровом меню F1.", "Animated expanding and collapsing release details inside the in-game F1 changelog.")
                },
                new[]
                {
                    new ChangeLine("Исправлен выбор снаряда: посохи и метательное оружие больше не используют случайно сохранённую стрелу; бросок копья привязывается ко вторичной атаке.", "Staves and thrown weapons no longer inherit a stale arrow; spear throws now pair the secondary attack with its projectile."),
                    new ChangeLine("Для расчёта магии и бросков используется точка выпуска активной атаки, где доступна; иначе читаются доступные точки запуска персонажа. Сложная магия требует игрового теста.", "Magic and throws use an attack launch point where exposed, otherwise a player muzzle/aim fallback; complex spells still need live validation."),
                    new ChangeLine("Предпросмотр ландшафта и чертежей обновляется до 10 раз/с, без ускорения обработки мира; большие участки используют щадящий режим.", "Terrain and blueprint preview updates run at up to 10 Hz without speeding up world edits; large plots remain throttled."),
                    new ChangeLine("В 3D-просмотрщике деревьев скрыты дублирующие LOD-уровни, которые раньше могли накладываться друг на друга.", "Tree 3D previews filter duplicate LOD renderers that could otherwise overlap."),
                    new ChangeLine("Разработчик указан как EvroNex, отдельная благодарность адресована только тестировщикам.", "EvroNex is credited as developer; thanks are reserved for testers.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.21",
                new[]
                {
                    new ChangeLine("Вместо лавровых венков у автора и тестировщиков — симметричные рунические орнаменты Hackheim: золото у EvroNex, серебро у Halvard.", "Replaced laurels with symmetric Hackheim runic filigree: gold for EvroNex and silver for Halvard.")
                },
                new[]
                {
                    new ChangeLine("Приветствие, «Помогли с проектом» и Credits используют общий рисунок без листьев; удалена процедурная текстура венков.", "Welcome, Contributors and Credits use the same non-botanical ornament; removed the procedural laurel texture."),
                    new ChangeLine("Сохранена предыдущая компактная разметка мастера установки без блока благодарностей.", "Retained the compact installer layout without the tester acknowledgement panel.")
                },
                new[]
                {
                    new ChangeLine("Лавровые венки в текущем интерфейсе.", "Laurel wreaths in the current interface.")
                }),
            new ReleaseNote("1.1.20",
                new[]
                {
                    new ChangeLine("В мастере установки появились интерактивные флаги России/США для выбора языка интерфейса.", "The installer now offers Russian and US flag buttons to switch its interface language."),
                    new ChangeLine("В установщике добавлены благодарности разработчику EvroNex и тестировщику Halvard с лавровым оформлением.", "Installer credits now thank EvroNex and Halvard with gold and silver laurel emblems."),
                    new ChangeLine("Траектория баллистического маркера отображается красным пунктиром от расчётной точки выпуска.", "The ballistic path is now drawn as a red dashed line from the estimated muzzle.")
                },
                new[]
                {
                    new ChangeLine("Баллистика: шаг физики Time.fixedDeltaTime, попытка получить реальную точку выпуска из Attack.GetProjectileSpawnPoint, проверка коллизий с радиусом снаряда и поиск вторичной атаки/боеприпасов. Точность остаётся экспериментальной.", "Ballistics now use the engine physics step, attempt to read the actual projectile launch position, account for ray radius and resolve alternate attacks/ammo. Accuracy is still experimental."),
                    new ChangeLine("Патчноут установщика плавно раскрывает выбранную версию вместо мгновенной смены текста.", "Changing the selected release in installer changelog now fades and slides its details into view."),
                    new ChangeLine("Венки для автора и тестировщиков стали полноценными U-образными лавровыми ветвями, сохраняющими золотое и серебряное оформление.", "Contributor laurels now form complete U-shaped leaf branches, gold for the developer and silver for testers.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.19",
                new[]
                {
                    new ChangeLine("Добавлен локальный баллистический маркер: зелёная расчётная точка попадания, опциональная линия полёта и расстояние. Для неизвестной физики метка не показывается.", "Client-side ballistic impact estimate with green marker, optional arc and range; unknown projectile physics remains hidden."),
                    new ChangeLine("В разделе «Игрок → Бой» появились настройки маркера и экспериментального учёта скорости игрока.", "Impact marker options in Player → Combat, including experimental shooter movement.")
                },
                new[]
                {
                    new ChangeLine("Напоминание о профилях показывается только при ПЕРВОМ входе в мир за запуск игры; закрывается крестиком или через 10 секунд.", "Profiles reminder appears only on FIRST world entry per game launch; X close and 10s auto-dismiss remain."),
                    new ChangeLine("3D-просмотр: плавное появление и затухание, закрытие при снятии выделения или смене вкладки, при ручном вращении автовращение временно останавливается.", "3D inspector fades in/out, closes when selection is cleared or tab changes, auto-spin pauses during manual drag."),
                    new ChangeLine("Исправлено кадрирование небольших предметов; скрытые визуальные варианты больше не активируются при копировании модели (аспекты боссов и экипировка).", "Better framing for tiny items; hidden visual variants remain disabled when cloning boss aspects and equipment."),
                    new ChangeLine("3D-просмотр использует общий тёмный фон, красную рамку и угловые орнаменты Hackheim; отсутствие мешей сообщается лишь в журнале.", "3D panel now reuses Hackheim's dark panel, red border and ornaments; missing meshes are logged silently."),
                    new ChangeLine("Округлённые золотые и серебряные венки, более плавное приветствие с паузой 1,5 секунды после завершения заставки.", "Rounder gold and silver laurels; smoother welcome with 1.5s post-cinematic delay."),
                    new ChangeLine("Списки игроков доступны в «Администрировании» без включения админ-режима. При попытке пригласить или принудительно переместить себя выводится красное уведомление.", "Admin player list visible without admin mode; inviting or force-summoning oneself raises a red error toast.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.18",
                new[]
                {
                    new ChangeLine("Интерактивная отдельная 3D-панель справа: визуальный просмотр NPC, боссов, еды, предметов и строительных деталей без спавна.", "Independent visual-only 3D inspector for NPCs, bosses, foods, items and building parts."),
                    new ChangeLine("Вращение ЛКМ, масштаб колёсиком, автоматическое вращение и пауза. Скорость анимации по умолчанию ×1.2.", "Drag to rotate, wheel to zoom, auto-spin and pause; default animation speed x1.2."),
                    new ChangeLine("Независимый переключатель «Разрушать постройки одним ударом» рядом с убийством с одного удара (соло/хост).", "Host/solo one-hit destruction of constructed pieces, separate from one-hit creature kills."),
                    new ChangeLine("Отдельный каталог 3D-деталей во вкладке «Строительство».", "3D building-piece catalogue under Building.")
                },
                new[]
                {
                    new ChangeLine("«Убрать щиты» снимает и магический барьер Staff_shield, и Сферу мести Staff_FrostOrbs.", "Remove Shields now covers Staff_shield and Vengeance Sphere (Staff_FrostOrbs)."),
                    new ChangeLine("Сообщение «Телепортация к себе невозможна» теперь всегда вызывает красную всплывашку.", "Teleport-to-self rejection now displays a red toast."),
                    new ChangeLine("Напоминание о профилях закрывается автоматически через 10 секунд; красный X как в приветствии.", "Profile reminder auto-dismisses after 10 seconds and uses the welcome card's red X."),
                    new ChangeLine("В администрировании отображается собственный персонаж [ВЫ], запрещены кик, бан и принудительная телепортация себя.", "Admin player list includes [YOU], with self-kick, self-ban and self-summon disabled."),
                    new ChangeLine("Перерисованы золотые и серебряные венки; оформление и шрифт ников приближены к стилю Hackheim Menu.", "More detailed silver/gold laurel artwork and refined fantasy-style contributor names.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.17",
                new[]
                {
                    new ChangeLine("Плавные подсветки навигационных кнопок и переходы между разделами.", "Animated navigation hover and subtle transitions between pages."),
                    new ChangeLine("В «Прочее → Помогли с проектом» указаны разработчик EvroNex и тестировщик Halvard с лавровым оформлением.", "Added Misc → Contributors with laurel-styled developer EvroNex and tester Halvard."),
                    new ChangeLine("Приветствие благодарит тестировщика Halvard за помощь проекту.", "Welcome thanks tester Halvard for helping the project."),
                    new ChangeLine("В списке телепорта отображается и сам игрок, отмеченный [ВЫ].", "Local player appears in the teleport list, marked [YOU]."),
                    new ChangeLine("При входе в мир появляется напоминание о профилях с кнопкой перехода к ним.", "Entering a world shows a profile reminder with an Open Profiles action.")
                },
                new[]
                {
                    new ChangeLine("Активные переключатели сбрасываются при каждом запуске; профили и хоткеи остаются, серверные права не перезаписываются загрузкой профиля.", "Gameplay switches reset on every game launch; profiles, hotkeys and server grants persist."),
                    new ChangeLine("Отмена операции и ошибки показывают причину во всплывающем уведомлении.", "Cancellation reasons and errors display in HUD notifications."),
                    new ChangeLine("Сохранение серверных разрешений выдаёт сообщение об успехе или ошибке.", "Saving server permissions reports success or failure."),
                    new ChangeLine("Кнопка снятия магического щита поддерживает внутреннее имя эффекта Staff_shield и RemoveStatusEffect(int,bool).", "Magic shield removal recognizes Staff_shield and the SEMan hash overload."),
                    new ChangeLine("Телепортация к самому себе запрещена с явным уведомлением.", "Self-teleport is blocked with an explicit notification.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.16",
                new[]
                {
                    new ChangeLine("Приветствие: крупнее, ниже и ближе к центру; красный крестик без серого фона, подсветка при наведении и закрытие нажатием.", "Welcome: slightly larger, lower and nearer the center; a brightening red X without the gray button background."),
                    new ChangeLine("Двойное нажатие на строке отметки карты выполняет телепорт, однократное — выбирает отметку.", "Double-click a map pin to teleport, single-click to select it."),
                    new ChangeLine("Хост передаёт сведения о подтверждённом Hackheim Menu и разрешённых позициях игроков другим участникам с модом.", "Host distributes verified Hackheim Menu player presence and public live positions to modded peers."),
                    new ChangeLine("Логотип Hackheim Menu отображается рядом с именем подтверждённого игрока, включая гостей.", "Hackheim Menu badge appears beside verified player names, including guests.")
                },
                new[]
                {
                    new ChangeLine("Убрана искусственная задержка приветствия в 3 секунды: показ начинается сразу после проверки окончания катсцены и доступности стартового интерфейса.", "Removed the three-second artificial welcome delay after cinematic and menu readiness checks."),
                    new ChangeLine("Приветствие сохраняется при быстром переходе с главного меню к выбору персонажа/мира.", "Welcome remains available if Start Game is clicked immediately."),
                    new ChangeLine("Ошибки действий и отклонённые запросы сопровождаются красным уведомлением, а не только текстом состояния.", "Action failures and rejected requests display red toasts, not only status text."),
                    new ChangeLine("Телепортация к игрокам требует свежих публичных координат, чтобы не перемещаться на устаревшую позицию.", "Player teleport requires a fresh public position instead of an outdated snapshot."),
                    new ChangeLine("Две волны арены создаются одной запросной операцией; удаление отслеживаемых существ учитывает сетевое владение.", "Arena dual waves use one request; tracked creature cleanup considers network ownership."),
                    new ChangeLine("Принудительный телепорт хоста использует локального персонажа напрямую, когда его идентификатор отсутствует в сетевом списке.", "Host force teleport resolves the local player directly when it has no network character ID.")
                },
                new[]
                {
                    new ChangeLine("Убран серый фон кнопки закрытия приветствия и длительное ожидание перед первым показом.", "Removed the grey welcome close-button background and long initial wait.")
                }),
            new ReleaseNote("1.1.15",
                new[]
                {
                    new ChangeLine("Новая компактная приветственная карточка справа сверху: иконка V, заголовок, читабельное описание и кнопка поддержки.", "New compact upper-right welcome card with V badge, clear copy and support action.")
                },
                new[]
                {
                    new ChangeLine("Показ заблокирован во время воспроизведения кинематографического интро CinematicsManager, включая случай, когда меню уже активно на заднем плане.", "Welcome is blocked during CinematicsManager playback, even when the main menu is active behind the film."),
                    new ChangeLine("Карточка показывается после окончания заставки и устойчивого отображения интерактивного меню; старые центральные координаты не используются.", "Card appears after the cinematic ends and the interactive menu stabilizes; old centered layout is gone."),
                    new ChangeLine("Сборщик отклоняет устаревшую DLL и проверяет версию 1.1.15 в инсталляционном пакете.", "Release builder rejects stale DLLs and validates v1.1.15 payload.")
                },
                new[]
                {
                    new ChangeLine("Удалено крупное приветственное модальное окно, закрывавшее заставку и центр экрана.", "Removed the oversized centered welcome modal obstructing the opening film.")
                }),
            new ReleaseNote("1.1.14",
                new[]
                {
                    new ChangeLine("В мастере установки кнопка «Предпросмотр функций» заменена на «Поддержать проект», ведущую на DonatePay EvroNex.", "Replaced the installer demo button with a Support the project button linking to EvroNex's DonatePay."),
                    new ChangeLine("В Credits установщика и мода добавлена кнопка поддержки проекта.", "Added a project support button to both installer and in-game Credits."),
                    new ChangeLine("При первом появлении главного меню Valheim за запуск показывается приветственное окно с фирменной эмблемой и добровольной поддержкой.", "A branded welcome and optional support prompt is shown once per launch on the Valheim main menu.")
                },
                new[]
                {
                    new ChangeLine("Приветственное окно появляется только после загрузки интерактивного главного меню и завершения вступительного видео.", "The welcome waits for the interactive main menu and the end of the startup cinematic."),
                    new ChangeLine("Приветствие уменьшено и перенесено вправо вверх; добавлены плавные появление и закрытие и более удобочитаемый текст.", "Welcome is smaller and placed at the upper right, with smooth entrance/exit and more readable text."),
                    new ChangeLine("При полёте голубой крест основания следует за прицелом по точному лучу камеры без вертикального пересчёта на грунт.", "The cyan foundation cross follows the actual central camera ray in flight without a separate vertical terrain snap."),
                    new ChangeLine("Если луч не пересёк землю, предпросмотр не уезжает вниз; для вставки нужно навести прицел на грунт.", "If the ray misses terrain, preview is hidden instead of drifting downward; aim at ground to paste."),
                    new ChangeLine("Приветствие не появляется в игровом мире и не открывает браузер без нажатия пользователем кнопки.", "The welcome does not appear in gameplay and never opens a browser without a user click.")
                },
                new[]
                {
                    new ChangeLine("Убрана кнопка «Предпросмотр функций» с главной страницы мастера установки (панель справа сохранена).", "Removed the preview button from the installer landing page (right-side preview remains).")
                }),
            new ReleaseNote("1.1.13",
                new[]
                {
                    new ChangeLine("Красная V возле игрока с подтверждённым сетевым присутствием Hackheim Menu (хост).", "Red V badge for players whose Hackheim Menu presence is verified by the host."),
                    new ChangeLine("Красные галочки возле уже полученных разрешений на кнопках запросов гостя.", "Red checkmarks on guest permission buttons when grants are confirmed.")
                },
                new[]
                {
                    new ChangeLine("Статус значков обновляется по сетевым CHECK/ASK и сбрасывается при отсутствии сигнала.", "Presence badges follow authenticated CHECK/ASK RPCs and expire on timeout."),
                    new ChangeLine("Голубой крест основания чертежа теперь привязан к прицелу; фундамент и вставляемые детали используют одну точку размещения.", "The blueprint's cyan floor cross now follows the crosshair; foundation and pieces share one placement anchor."),
                    new ChangeLine("В установщике списки версий патчноута и резервных копий имеют чёрный фон и читаемые красные надписи.", "Installer changelog and backup selectors now use black backgrounds and legible red text.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.12",
                new[]
                {
                    new ChangeLine("Раздельные разрешения гостей: приручение, арены, администрирование, время, погода, события и принудительный телепорт.", "Separate guest permissions: tame, arenas, administration, clock, weather, events and force teleport."),
                    new ChangeLine("Гостевые команды выполняются через RPC с проверкой прав на стороне сервера.", "Guest world actions now use server-validated RPC requests."),
                    new ChangeLine("Режимы ландшафта и чертежей переключаются Ctrl+F4 и Ctrl+F11 без взаимного наложения.", "Terrain and blueprint modes toggle via Ctrl+F4 and Ctrl+F11 without overlap."),
                    new ChangeLine("Предпросмотр чертежа отображает объёмные контуры деталей, двери и голубой якорь у прицела.", "Blueprint preview uses volumetric piece outlines, door markers and a cyan aim anchor.")
                },
                new[]
                {
                    new ChangeLine("Повторный запрос уже выданных прав показывает уведомление гостю.", "Already-granted permission requests notify the guest."),
                    new ChangeLine("Слева остаётся единственная навигация по существам и аренам; внутренний дубль удалён.", "Creature and arena navigation now uses only the left sidebar."),
                    new ChangeLine("Предметы по умолчанию сортируются по названию; количество равно размеру стака либо одной вещи.", "Items sort by name by default; quantity follows item stack size or one for gear.")
                },
                new[]
                {
                    new ChangeLine("Удалён дублирующий переключатель «Создание существ / Боевые арены» внутри раздела.", "Removed duplicated creature/arena switch inside the section.")
                }),
            new ReleaseNote("1.1.11",
                new[]
                {
                    new ChangeLine("В фермерстве красные 2D-точки заменены яркими 3D-маркерами: стойка и парящий маяк над каждой посадкой.", "Farming red 2D dots replaced by visible 3D planting markers: posts and floating beacons.")
                },
                new[]
                {
                    new ChangeLine("Контрастная тёмная окантовка делает места посадки различимыми при дневном свете.", "High-contrast dark silhouettes keep planting spots visible in daylight."),
                    new ChangeLine("До 400 маркеров объединены в одну геометрию с двумя материалами; точки пересчитываются только при изменении сетки.", "Up to 400 markers are batched into one mesh with two materials; geometry refreshes only when the grid changes.")
                },
                new[]
                {
                    new ChangeLine("Удалена старая отрисовка сетки как экранных красных квадратиков 4×4 пикселя.", "Removed old screen-space 4×4-pixel red-dot farming preview.")
                }),
            new ReleaseNote("1.1.10",
                new[]
                {
                    new ChangeLine("История версий доступна в «Прочее → Патчноут» внутри игры.", "Version history is now available under Misc → Changelog in the game."),
                    new ChangeLine("Единый источник патчноута для игрового мода и установщика WPF.", "A single changelog source is shared by the game mod and WPF installer."),
                    new ChangeLine("Категории изменений: «Добавлено», «Исправлено», «Удалено».", "Changes are grouped as Added, Fixed and Removed.")
                },
                new[]
                {
                    new ChangeLine("Установщик больше не показывает устаревший список изменений под новой версией.", "The installer no longer shows an outdated change list under the newest version."),
                    new ChangeLine("Номер версии для проверки DLL в сборщике обновлён.", "The release builder now checks the correct DLL version.")
                },
                new[]
                {
                    new ChangeLine("Удалён дублирующий вручную составленный патчноут установщика.", "Removed the installer’s separately hardcoded change list.")
                }),
            new ReleaseNote("1.1.9",
                new[]
                {
                    new ChangeLine("Шкалы прогресса изменения грунта и вставки чертежей с реальными счётчиками.", "Progress bars with real counters for terrain editing and blueprint placement."),
                    new ChangeLine("Снятие щитов, еды и положительных эффектов у персонажа.", "Controls to remove shields, food bonuses and positive effects from the player."),
                    new ChangeLine("Отдельные разрешения игрокам на мир, чертежи и NPC; фильтр строительных предметов.", "Per-player permissions for world actions, blueprints and NPCs; building-item filter.")
                },
                new[]
                {
                    new ChangeLine("Пресет «Обычная игра» отключает больше локальных модификаторов.", "The Normal Play preset disables more local gameplay modifiers."),
                    new ChangeLine("Прогресс долгих операций показывается в HUD вместо условного таймера.", "Long-running actions report actual work progress instead of simulated timing.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.8",
                new[]
                {
                    new ChangeLine("Запрос разрешений у хоста: ландшафт, чертежи, NPC, разведка и бой (тестовые сетевые функции).", "Host-permission requests for terrain, blueprints, NPCs, reconnaissance and combat (experimental network features)."),
                    new ChangeLine("Предупреждения при недостатке прав и приглашения на телепортацию.", "Permission-denied alerts and teleport invitation notifications."),
                    new ChangeLine("Хоткеи Ctrl+F4, Ctrl+F11, ], K по умолчанию для новых установок.", "Default Ctrl+F4, Ctrl+F11, ] and K hotkeys on fresh installations.")
                },
                new[]
                {
                    new ChangeLine("Максимальное качество предметов в инвентаре и редакторе согласовано на 34 464.", "Maximum item quality in inventory and item editor unified at 34,464."),
                    new ChangeLine("Пакет не должен включать личные настройки и сохранения пользователя.", "The package is designed to exclude personal configuration files and saves.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.7",
                new[]
                {
                    new ChangeLine("Скандинавские орнаменты и анимация появления уведомлений под компасом.", "Norse ornaments and entrance animation for notifications under the compass.")
                },
                new[]
                {
                    new ChangeLine("Переведены на English верхние категории, боковые разделы и их заголовки.", "English localization added for top categories, side navigation and section titles.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.6",
                new[]
                {
                    new ChangeLine("HUD-уведомление подтверждения под компасом, таймер 10 секунд и красная полоса.", "Confirmation toast beneath the compass with a 10-second countdown and red progress bar.")
                },
                new[]
                {
                    new ChangeLine("Уведомления позиционируются независимо от окна F1.", "Notifications are positioned independently of the F1 menu.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.5",
                new[]
                {
                    new ChangeLine("Расширенная диагностика распознавания личных призывов.", "Extended diagnostics for recognizing the player’s own summons.")
                },
                new[]
                {
                    new ChangeLine("Администрирование перенесено в «Прочее».", "Administration moved to Misc."),
                    new ChangeLine("Расширен поиск EXE r2modman и обработка нестандартного расположения.", "Broader r2modman executable discovery and support for custom paths."),
                    new ChangeLine("Исправлена ориентация графических орнаментов углов.", "Corrected the orientation of decorative corner assets.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.4",
                new[]
                {
                    new ChangeLine("Красное предупреждение о FPS при зоне ландшафта больше 20 × 20 м.", "Red FPS warning for terrain preview areas larger than 20 × 20 m."),
                    new ChangeLine("Отдельная функция бесконечного Эйтра; поиск ресурсов по доступным данным мира.", "Separate infinite Eitr control; resource search across available world data."),
                    new ChangeLine("Опциональное открытие r2modman или Valheim после установки.", "Optional launch of r2modman or Valheim after installation.")
                },
                new[]
                {
                    new ChangeLine("Оптимизирован предпросмотр больших зон ландшафта без изменения точности обработки.", "Optimized previews of large terrain areas without changing editing accuracy."),
                    new ChangeLine("Расширена логика распознавания призывов и приручения животных.", "Extended summon recognition and animal-taming logic.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.1.3",
                new[]
                {
                    new ChangeLine("Управление призванными существами с радиусом 5–200 м и повторным подтверждением.", "Summon management with 5–200 m radius and two-step confirmation."),
                    new ChangeLine("Приручение животного по прицелу; маркеры A/B и центра боевой арены.", "Animal taming by aim; combat-arena A/B and center markers.")
                },
                new[]
                {
                    new ChangeLine("Кнопка «Завершить» после установки.", "Finish button after installation.")
                },
                new[]
                {
                    new ChangeLine("Убрана служебная зелёная надпись на финальном экране установщика.", "Removed the green diagnostic notice on the installer finish page.")
                }),
            new ReleaseNote("1.1.2",
                new[]
                {
                    new ChangeLine("Пошаговый WPF-мастер с кнопкой «Назад».", "WPF wizard with a Back button."),
                    new ChangeLine("Единичное применение изменения времени мира хостом.", "One-click game-time change for the host.")
                },
                new[]
                {
                    new ChangeLine("Разделены характеристики/навыки и дублирующиеся эффекты/перемещение.", "Separated attributes/skills and duplicate effects/movement controls."),
                    new ChangeLine("ESP перенесён в «Игрок», камера — в «Прочее», профили и резерв — в «Настройки».", "ESP moved to Player, camera to Misc, profiles and backups to Settings.")
                },
                new[]
                {
                    new ChangeLine("Убраны лишние вкладки «Внешний вид» и «Бессмертие».", "Removed redundant Appearance and Immortality sections."),
                    new ChangeLine("В установщике вкладка «Обновление» заменена на «Патчноут».", "Replaced the installer’s Update tab with Changelog.")
                }),
            new ReleaseNote("1.1.1",
                new[]
                {
                    new ChangeLine("Единый интерфейс установщика со встроенным интерактивным предпросмотром.", "Unified installer UI with embedded interactive feature preview.")
                },
                new[]
                {
                    new ChangeLine("Переходы мастера больше не должны открывать второй установщик.", "Wizard navigation no longer opens a second installer window.")
                },
                new[]
                {
                    new ChangeLine("Старые классы отдельных окон исключены из активной сборки.", "Legacy stand-alone window classes excluded from the active build.")
                }),
            new ReleaseNote("1.1.0",
                new[]
                {
                    new ChangeLine("Новая навигация игрового меню: семь категорий и боковые разделы.", "New in-game menu navigation with seven categories and side sections."),
                    new ChangeLine("WPF-установщик с собственным заголовком, адаптивным масштабированием и музыкой.", "WPF installer with custom chrome, scaling and music."),
                    new ChangeLine("Автопоиск Steam/r2modman и установка BepInEx при необходимости.", "Steam/r2modman discovery and optional BepInEx installation.")
                },
                new[]
                {
                    new ChangeLine("Установка с готовой DLL вместо компиляции на ПК конечного пользователя.", "Installer packages a prebuilt DLL rather than compiling on the end user’s PC.")
                },
                new ChangeLine[0]),
            new ReleaseNote("1.0.0",
                new[]
                {
                    new ChangeLine("Переименование проекта в Hackheim Menu; разработчик EvroNex указан в Credits.", "Project renamed Hackheim Menu; EvroNex credited as developer."),
                    new ChangeLine("Графический установщик, резервное копирование и музыка Gjallar.", "Graphical installer, backups and Gjallar music.")
                },
                new[]
                {
                    new ChangeLine("Сохранены чертежи и данные предыдущих версий EvroNex Mod Menu.", "Preserved older EvroNex Mod Menu blueprints and data.")
                },
                new ChangeLine[0])
        };
    }
}
