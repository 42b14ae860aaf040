/*
 * Holds the Russian text for the plugin's user interface in one static lookup table, keyed by
 * fixed identifiers. Key prefixes group the entries: tab and panel names, button captions, window
 * titles and field labels, selection prompts, status messages, and transaction names that begin
 * with "Tx_". Several button captions contain "\n", which splits the caption over two lines. A few
 * messages contain composite-format slots such as "{0}" and "{1}", which must be filled with
 * matching arguments before the text is shown. The table is built once and then shared by every
 * reader.
 */
using System.Collections.Generic;

namespace RalnoVan.Localization;

/// <summary>
/// A static class has no instances, and its only member is the table. The static property
/// initializer runs once, before the class is first used in the application domain, so every caller
/// reads the same dictionary object.
/// </summary>
public static class LangRu
{
    /// <summary>
    /// Entries are written with indexer-style initializers, so each one is an assignment. A key
    /// written twice would keep its later value without any error, whereas Add-style initializers
    /// would throw. Keys use the default ordinal comparer, so "Btn_BBS" and "btn_bbs" are different
    /// keys. Reading a missing key through the indexer throws KeyNotFoundException, while
    /// TryGetValue returns false instead. Some keys hold the same text, such as "Sel_Footings" and
    /// "View_SelFootings", so changing one value leaves the other as it was.
    /// </summary>
    public static Dictionary<string, string> Strings { get; } = new()
    {
        ["Tab_Name"] = "RalnoVan",

        // Основные панели вкладки
        ["Panel_GenerateRebar"] = "Создание арматуры",
        ["Panel_ModifyRebar"] = "Изменение арматуры",
        ["Panel_RebarVisibility"] = "Видимость арматуры",
        ["Panel_RebarAnalysis"] = "Анализ арматуры",
        ["Panel_AboutLicense"] = "О программе/Лицензия",

        // Кнопки Создание арматуры
        ["Btn_FootingRebar"] = "Фундамент\nАрматура",
        ["Btn_ComplexFooting"] = "Сложный фунд.\nАрматура",
        ["Btn_ColumnRebar"] = "Колонна\nАрматура",
        ["Btn_BeamRebar"] = "Балка\nАрматура",
        ["Btn_SlabRebar"] = "Плита\nАрматура",
        ["Btn_WallRebar"] = "Стена\nАрматура",
        ["Btn_EndWallRebar"] = "Торец стены\nАрматура",
        ["Btn_CornerWallRebar"] = "Угол стены\nАрматура",
        ["Btn_CrankLap"] = "Изогнутый\nНахлёст",
        ["Btn_PointLap"] = "Точечный\nНахлёст",
        ["Btn_PinRebar"] = "Шпилька\nАрматура",

        // Кнопки Изменение арматуры
        ["Btn_SplitRebar"] = "Разделение\nАрматуры",
        ["Btn_RebarColor"] = "Цвет\nАрматуры",
        ["Btn_ShowHide3D"] = "3D Арматура\nПоказать/Скрыть",
        ["Btn_ShowHide"] = "Арматура\nПоказать/Скрыть",
        ["Btn_CutRebar"] = "Раскрой\nАрматуры",
        ["Btn_RatioRebar"] = "Процент\nАрмирования",
        ["Btn_RebarWeight"] = "Масса\nАрматуры",
        ["Btn_About"] = "О программе\nRalnoVan",
        ["Btn_Validate"] = "Проверка\nЛицензии",

        // Кнопки Создание арматуры (дополнительные)
        ["Btn_BorePileRebar"] = "Буронабивная\nсвая",
        ["Btn_RoundColumnRebar"] = "Круглая кол.\nАрматура",
        ["Btn_CurveBeamRebar"] = "Криволин. балка\nАрматура",
        ["Btn_QuickRebar"] = "Быстрое\nАрмирование",
        ["Btn_RecPinRebar"] = "Прямоуг.\nХомут",

        // Кнопки Вид и Типовой
        ["Btn_FootingView"] = "Фундамент\nВид",
        ["Btn_BeamView"] = "Балка\nВид",
        ["Btn_ColumnView"] = "Колонна\nВид",
        ["Btn_BeamTypical"] = "Балка\nТиповой",
        ["Btn_ColumnTypical"] = "Колонна\nТиповой",
        ["Btn_RColumnTypical"] = "Кр. колонна\nТиповой",

        // Кнопки Визуализация и Ведомость
        ["Btn_RebarSelection"] = "Выбор\nАрматуры",
        ["Btn_BBS"] = "BBS",
        ["Btn_LoadRebar"] = "Загрузка\nАрматуры",

        // Панели новых кнопок
        ["Panel_ViewGenerator"] = "Генератор видов",
        ["Panel_TypicalGenerator"] = "Генератор типовых",

        // Окно фундамента
        ["Footing_Title"] = "Генератор армирования фундамента",
        ["Footing_GeneralSettings"] = "Общие настройки",
        ["Footing_TopMm"] = "Сверху (мм)",
        ["Footing_SideMm"] = "Сбоку (мм)",
        ["Footing_BottomMm"] = "Снизу (мм)",
        ["Footing_Partition"] = "Раздел:",
        ["Footing_TabTopLayer"] = "Верхний слой",
        ["Footing_TabBottomLayer"] = "Нижний слой",
        ["Footing_TabSideRebar"] = "Боковая арматура",
        ["Footing_TabColumnRebar"] = "Арматура колонны",
        ["Footing_EnableTopLayer"] = "Включить верхний слой",
        ["Footing_EnableBottomLayer"] = "Включить нижний слой",
        ["Footing_EnableSideRebar"] = "Включить боковую арматуру",
        ["Footing_EnableColumnRebar"] = "Включить арматуру колонны",
        ["Footing_BarDiameter"] = "Диаметр стержня:",
        ["Footing_Shape"] = "Форма:",
        ["Footing_SpacingMm"] = "Шаг (мм):",
        ["Footing_CustomLeg"] = "Произв. загиб (мм):",
        ["Footing_NumberOfBars"] = "Количество стержней:",
        ["Footing_CoverMm"] = "Защитный слой (мм):",
        ["Footing_MainBarDia"] = "Диаметр основной арм.:",
        ["Footing_TotalBars"] = "Всего стержней:",
        ["Footing_StirrupDia"] = "Диаметр хомута:",
        ["Footing_StirrupSpc"] = "Шаг хомутов (мм):",
        ["Btn_Generate"] = "Создать",
        ["Btn_Cancel"] = "Отмена",
        ["Stirrup_Spacing"] = "Шаг:",
        ["Stirrup_BothSides"] = "Обе стороны",
        ["Stirrup_Hint"] = "Формат: кол@шаг(м), R@шаг(м)",
        ["Stirrup_Example"] = "Пр: 4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20",

        // Выбор и сообщения фундамента
        ["Sel_Footings"] = "Выберите фундаменты и нажмите Готово",
        ["Tx_FootingRebar"] = "RalnoVan: Армирование фундамента",

        // Окно сложного фундамента
        ["CxFooting_Title"] = "Генератор армирования сложного фундамента",
        ["Sel_CxFootings"] = "Выберите сложные фундаменты и нажмите Готово",
        ["Tx_CxFootingRebar"] = "RalnoVan: Армирование сложного фундамента",

        // Окно колонны
        ["ColRebar_Title"] = "Генератор армирования колонны",
        ["ColRebar_Partition"] = "Раздел:",
        ["ColRebar_Cover"] = "Защитный слой (мм):",
        ["ColRebar_TabMainBars"] = "Основная арматура",
        ["ColRebar_BarType"] = "Тип арматуры:",
        ["ColRebar_Shape"] = "Форма:",
        ["ColRebar_NumBars"] = "Количество:",
        ["ColRebar_TabStirrups"] = "Хомуты",
        ["ColRebar_SupportSpacing"] = "Шаг у опоры (мм):",
        ["ColRebar_MidSpacing"] = "Шаг в середине (мм):",
        ["ColRebar_TabEnding"] = "Окончание",
        ["ColRebar_IsTopColumn"] = "Верхняя/кровельная колонна",
        ["ColRebar_Description"] = "Описание:",
        ["ColRebar_DescSplice"] = "Удлинить арматуру для нахлёста (40×диаметр).",
        ["ColRebar_DescTop"] = "Создать отгиб 90° внутри бетона.",

        // Выбор и сообщения колонны
        ["Sel_Columns"] = "Выберите колонны и нажмите Готово",
        ["Tx_ColumnRebar"] = "RalnoVan: Армирование колонны",

        // Окно балки
        ["Beam_Title"] = "Генератор армирования балки",
        ["Beam_GeneralSettings"] = "Общие настройки",
        ["Beam_Partition"] = "Раздел:",
        ["Beam_Cover"] = "Защитный слой (мм):",
        ["Beam_TabTopBars"] = "Верхняя арматура",
        ["Beam_TabBotBars"] = "Нижняя арматура",
        ["Beam_TabStirrups"] = "Хомуты",
        ["Beam_TopMain"] = "Верхняя основная (U-обр.)",
        ["Beam_TopAdd"] = "Верхняя доп. (у опоры)",
        ["Beam_BotMain"] = "Нижняя основная (U-обр.)",
        ["Beam_BotAdd"] = "Нижняя доп. (в пролёте)",
        ["Beam_StirrupConfig"] = "Конфигурация хомутов",
        ["Beam_Diameter"] = "Диаметр:",
        ["Beam_Shape"] = "Форма:",
        ["Beam_Count"] = "Количество:",
        ["Beam_SupSpacing"] = "Шаг у опоры (мм):",
        ["Beam_MidSpacing"] = "Шаг в пролёте (мм):",
        ["Beam_ZonesInfo"] = "Зоны: Опора (L/4) - Пролёт (L/2) - Опора (L/4)",

        // Выбор и сообщения балки
        ["Sel_Beams"] = "Выберите балки и нажмите Готово",
        ["Tx_BeamRebar"] = "RalnoVan: Армирование балки",

        // Окно плиты
        ["Slab_Title"] = "Генератор армирования плиты",
        ["Slab_CoverSection"] = "A. Защитный слой бетона (мм)",
        ["Slab_CoverValue"] = "Значение:",
        ["Slab_TabTopLayer"] = "Верхний слой (сетка)",
        ["Slab_TabBotLayer"] = "Нижний слой (сетка)",
        ["Slab_EnableTop"] = "Включить верхний слой",
        ["Slab_EnableBot"] = "Включить нижний слой",
        ["Slab_Diameter"] = "Диаметр:",
        ["Slab_Shape"] = "Форма:",
        ["Slab_Spacing"] = "Шаг (мм):",
        ["Slab_Note"] = "* Включает направления X и Y.",

        // Выбор и сообщения плиты
        ["Sel_Slabs"] = "Выберите плиты и нажмите Готово",
        ["Tx_SlabRebar"] = "RalnoVan: Армирование плиты",

        // Окно стены
        ["Wall_Title"] = "Генератор армирования стены",
        ["Wall_GeneralSettings"] = "Раздел 1 – Общие настройки",
        ["Wall_Partition"] = "Раздел:",
        ["Wall_Cover"] = "Защитный слой (мм):",
        ["Wall_Layers"] = "Слои",
        ["Wall_1Layer"] = "1 слой (центр)",
        ["Wall_2Layers"] = "2 слоя (обе стороны)",
        ["Wall_RebarDetails"] = "Раздел 2 – Детали армирования",
        ["Wall_Diameter"] = "Диаметр:",
        ["Wall_Shape"] = "Форма:",
        ["Wall_Spacing"] = "Шаг (мм):",

        // Выбор и сообщения стены
        ["Sel_Walls"] = "Выберите стены и нажмите Готово",
        ["Tx_WallRebar"] = "RalnoVan: Армирование стены",

        // Окно торца стены
        ["EndWall_Title"] = "Настройка арматуры торца стены",
        ["EndWall_RebarType"] = "Тип арматуры:",
        ["EndWall_RebarShape"] = "Форма арматуры:",
        ["EndWall_Partition"] = "Раздел:",
        ["EndWall_Cover"] = "Защитный слой (мм):",
        ["EndWall_Spacing"] = "Шаг (мм):",
        ["EndWall_BendLength"] = "Длина загиба (мм):",
        ["EndWall_Auto40D"] = "Авто (40D)",
        ["EndWall_CreationMode"] = "Режим создания:",
        ["EndWall_BothSides"] = "Обе стороны",
        ["EndWall_OneSide"] = "Одна сторона (выбрать)",
        ["EndWall_BtnCreate"] = "Создать",

        // Выбор и сообщения торца стены
        ["Sel_EndWalls"] = "Выберите стены для армирования торцов и нажмите Готово",
        ["Tx_EndWallRebar"] = "RalnoVan: Арматура торца стены",

        // Окно угла стены
        ["CornerWall_Title"] = "Настройка арматуры угла стены",
        ["CornerWall_RebarType"] = "Тип арматуры:",
        ["CornerWall_Partition"] = "Раздел:",
        ["CornerWall_Cover"] = "Защитный слой (мм):",
        ["CornerWall_Spacing"] = "Шаг (мм):",
        ["CornerWall_LegLength"] = "Длина загиба (мм):",
        ["CornerWall_Auto40D"] = "Авто (40D)",
        ["CornerWall_BtnCreate"] = "Создать",
        ["CornerWall_Need2Walls"] = "Выберите ровно 2 стены, образующие угол.",

        // Выбор и сообщения угла стены
        ["Sel_CornerWalls"] = "Выберите 2 стены, образующие угол",
        ["Tx_CornerWallRebar"] = "RalnoVan: Арматура угла стены",

        // Окно изогнутого нахлёста
        ["CrankLap_Title"] = "Настройка изогнутого нахлёста",
        ["CrankLap_LapLength"] = "Длина нахлёста (×диаметр):",
        ["CrankLap_CrankSlope"] = "Уклон излома (1:N):",
        ["CrankLap_BtnCreate"] = "Создать",
        ["CrankLap_BtnCancel"] = "Отмена",

        // Выбор и сообщения нахлёста
        ["CrankLap_SelBars"] = "Выберите стержни для нахлёста и нажмите Готово",
        ["CrankLap_SelBottom"] = "Выберите нижний стержень",
        ["CrankLap_SelTop"] = "Выберите верхний стержень",
        ["CrankLap_InvalidSelection"] = "Неверный выбор арматуры. Выберите действительные стержни.",
        ["Tx_CrankLap"] = "RalnoVan: Изогнутый нахлёст",

        // Окно шпилек
        ["PinRebar_Title"] = "Создание шпилек",
        ["PinRebar_BarDiameter"] = "Диаметр стержня:",
        ["PinRebar_RebarShape"] = "Форма арматуры:",
        ["PinRebar_Spacing"] = "Шаг (мм):",
        ["PinRebar_BtnCreate"] = "Создать",
        ["PinRebar_BtnCancel"] = "Отмена",

        // Выбор и сообщения шпилек
        ["PinRebar_SelFirst"] = "Выберите первый стержень",
        ["PinRebar_SelSecond"] = "Выберите второй стержень",
        ["Tx_PinRebar"] = "RalnoVan: Шпильки",

        // Выбор и сообщения разделения арматуры
        ["SplitRebar_SelRebar"] = "Выберите набор стержней для разделения",
        ["SplitRebar_PickPoint"] = "Укажите точку разделения",
        ["SplitRebar_NeedMultiple"] = "Для разделения необходимо минимум 3 стержня.",
        ["SplitRebar_Failed"] = "Не удалось разделить арматуру.",
        ["Tx_SplitRebar"] = "RalnoVan: Разделение арматуры",

        // Окно цвета арматуры
        ["RebarColor_Title"] = "Цвет арматуры по диаметру",
        ["RebarColor_Partition"] = "Выбрать раздел:",
        ["RebarColor_ColDiameter"] = "Наименование диаметра",
        ["RebarColor_ColColor"] = "Цвет",
        ["RebarColor_Hint"] = "* Дважды щёлкните строку для выбора цвета.",
        ["RebarColor_BtnRandom"] = "Случайные цвета",
        ["RebarColor_BtnReset"] = "Сброс",
        ["RebarColor_BtnApply"] = "Применить",
        ["RebarColor_BtnClose"] = "Закрыть",
        ["Tx_RebarColor"] = "RalnoVan: Цвет арматуры",

        // Сообщения ShowHide
        ["Tx_ShowHide3D"] = "RalnoVan: 3D Арматура Показать/Скрыть",
        ["Tx_ShowHideRebar"] = "RalnoVan: Арматура Показать/Скрыть",

        // Окно раскроя арматуры
        ["CutRebar_SelectPrompt"] = "Выберите элементы арматуры и нажмите Готово",
        ["CutRebar_NoRebar"] = "Арматура не найдена в выборке.",
        ["CutRebar_Title"] = "Экономичный раскрой (12 м + авт. нахлёст)",
        ["CutRebar_Header"] = "Отчёт по оптимизации раскроя арматуры",
        ["CutRebar_BtnCopy"] = "Копировать в буфер",
        ["CutRebar_BtnClose"] = "Закрыть",
        ["CutRebar_CopiedMsg"] = "Отчёт скопирован в буфер обмена.",
        ["CutRebar_TabPatterns"] = "Карты раскроя",
        ["CutRebar_TabStock"] = "Общий расход",
        ["CutRebar_TabWaste"] = "Анализ отходов",
        ["CutRebar_TabInput"] = "Входные данные",
        ["CutRebar_ColRebarType"] = "Тип арматуры",
        ["CutRebar_ColPatternId"] = "ID карты",
        ["CutRebar_ColQtyBars"] = "Кол-во (шт.)",
        ["CutRebar_ColCuttingPattern"] = "Карта раскроя (м)",
        ["CutRebar_ColUsed"] = "Использовано (м)",
        ["CutRebar_ColWaste"] = "Отходы (м)",
        ["CutRebar_ColEfficiency"] = "Эффективность",
        ["CutRebar_ColDiameter"] = "Диаметр (мм)",
        ["CutRebar_ColTotalBars"] = "Итого стержней 12 м",
        ["CutRebar_ColTotalWaste"] = "Общие отходы (м)",
        ["CutRebar_ColWastePct"] = "Отходы %",
        ["CutRebar_ColType"] = "Тип",
        ["CutRebar_ColOrigLen"] = "Исх. длина (м)",
        ["CutRebar_ColQty"] = "Кол-во",
        ["Tx_CutRebar"] = "RalnoVan: Раскрой арматуры",

        // Окно процента армирования
        ["RatioRebar_SelectPrompt"] = "Выберите конструкции и арматуру, затем нажмите Готово",
        ["RatioRebar_NoData"] = "Данные о конструкциях или арматуре не найдены.",
        ["RatioRebar_Title"] = "Калькулятор процента армирования",
        ["RatioRebar_Header"] = "Отчёт о проценте армирования",
        ["RatioRebar_LblVolume"] = "Общий объём бетона:",
        ["RatioRebar_LblMass"] = "Общая масса арматуры:",
        ["RatioRebar_LblRatio"] = "Процент армирования:",
        ["RatioRebar_LblDetail"] = "Подробный список по элементам",
        ["RatioRebar_BtnClose"] = "Закрыть",
        ["RatioRebar_ColCategory"] = "Категория",
        ["RatioRebar_ColTypeName"] = "Тип / Имя",
        ["RatioRebar_ColValue"] = "Значение",
        ["RatioRebar_ColUnit"] = "Единица",
        ["RatioRebar_CatRebar"] = "Арматура",
        ["Tx_RatioRebar"] = "RalnoVan: Процент армирования",

        // Окно массы арматуры
        ["RebarWeight_SelectPrompt"] = "Выберите элементы арматуры и нажмите Готово",
        ["RebarWeight_Title"] = "Калькулятор массы арматуры",
        ["RebarWeight_Header"] = "Общая масса арматуры",
        ["RebarWeight_LblWeightKg"] = "Общая масса (кг)",
        ["RebarWeight_BtnAdd"] = "+ Добавить выбор",
        ["RebarWeight_BtnReSelect"] = "Выбрать заново",
        ["RebarWeight_BtnCopy"] = "Копировать результат",
        ["RebarWeight_BtnClose"] = "Закрыть",
        ["RebarWeight_CopiedMsg"] = "Результат скопирован в буфер обмена.",
        ["Tx_RebarWeight"] = "RalnoVan: Масса арматуры",

        // Окно быстрого армирования
        ["QuickRebar_SelHost"] = "Выберите несущий элемент",
        ["QuickRebar_PickStart"] = "Укажите начальную точку",
        ["QuickRebar_PickEnd"] = "Укажите конечную точку",
        ["Tx_QuickRebar"] = "RalnoVan: Быстрое армирование",

        // Окно точечного нахлёста
        ["PointLap_Title"] = "Точечный нахлёст",
        ["PointLap_BarType"] = "Тип арматуры:",
        ["PointLap_LapMultiplier"] = "Длина нахлёста (×диаметр):",
        ["PointLap_Offset"] = "Смещение (мм):",
        ["PointLap_BtnCreate"] = "Создать",
        ["PointLap_BtnCancel"] = "Отмена",
        ["PointLap_SelRebar"] = "Выберите арматуру для нахлёста",
        ["PointLap_PickPoint"] = "Укажите точку нахлёста на стержне",
        ["Tx_PointLap"] = "RalnoVan: Точечный нахлёст",

        // Окно прямоугольного хомута
        ["RecPin_Title"] = "Прямоугольный хомут",
        ["RecPin_BarType"] = "Тип арматуры:",
        ["RecPin_Shape"] = "Форма:",
        ["RecPin_Spacing"] = "Шаг (мм):",
        ["RecPin_BtnCreate"] = "Создать",
        ["RecPin_BtnCancel"] = "Отмена",
        ["RecPin_SelBars"] = "Выберите стержни для хомута и нажмите Готово",
        ["Tx_RecPinRebar"] = "RalnoVan: Прямоугольный хомут",

        // Окно ведомости BBS
        ["BBS_Title"] = "Ведомость расхода арматуры",
        ["BBS_Header"] = "Ведомость расхода арматуры",
        ["BBS_SelectPrompt"] = "Выберите арматуру для BBS (или Esc для всего вида)",
        ["BBS_NoRebar"] = "Арматура не найдена.",
        ["BBS_LblTotalWeight"] = "Общая масса: ",
        ["BBS_LblTotalBars"] = "    Всего стержней: ",
        ["BBS_BtnCopy"] = "Копировать в буфер",
        ["BBS_BtnClose"] = "Закрыть",
        ["BBS_CopiedMsg"] = "Отчёт скопирован в буфер обмена.",

        // Окно фильтра выбора арматуры
        ["RebarSel_Title"] = "Фильтр выбора арматуры",
        ["RebarSel_Header"] = "Фильтрация арматуры в активном виде",
        ["RebarSel_BarTypes"] = "Типы арматуры:",
        ["RebarSel_Diameters"] = "Диаметры:",
        ["RebarSel_Partitions"] = "Разделы:",
        ["RebarSel_HostCats"] = "Категории основ:",
        ["RebarSel_BtnSelect"] = "Выбрать",
        ["RebarSel_BtnCancel"] = "Отмена",
        ["RebarSel_NoRebar"] = "Арматура не найдена в активном виде.",
        ["RebarSel_NoMatch"] = "Нет арматуры, соответствующей фильтру.",
        ["RebarSel_Selected"] = "Выбрано {0} элементов арматуры.",

        // Окно загрузки арматуры
        ["LoadRebar_Title"] = "Загрузка арматуры из файла",
        ["LoadRebar_Header"] = "Импорт позиций арматуры из CSV/JSON",
        ["LoadRebar_Browse"] = "Обзор...",
        ["LoadRebar_FileTitle"] = "Выберите файл данных арматуры",
        ["LoadRebar_BtnLoad"] = "Загрузить и разместить",
        ["LoadRebar_BtnCancel"] = "Отмена",
        ["LoadRebar_PickHost"] = "Выберите основу для арматуры",
        ["LoadRebar_Result"] = "Успешно размещено {0} из {1} стержней.",
        ["Tx_LoadRebar"] = "RalnoVan: Загрузка арматуры",

        // Прочие сообщения генераторов видов и типовых
        ["View_FootingTitle"] = "Генератор видов фундамента",
        ["View_FootingHeader"] = "Создание сечений фундамента",
        ["View_BeamTitle"] = "Генератор видов балки",
        ["View_BeamHeader"] = "Создание сечений балки",
        ["View_ColumnTitle"] = "Генератор видов колонны",
        ["View_ColumnHeader"] = "Создание сечений колонны",
        ["View_LongSection"] = "Продольное сечение",
        ["View_CrossSection"] = "Поперечное сечение",
        ["View_PlanSection"] = "Сечение в плане",
        ["View_Offset"] = "Отступ (мм):",
        ["View_SelFootings"] = "Выберите фундаменты и нажмите Готово",
        ["View_SelBeams"] = "Выберите балки и нажмите Готово",
        ["View_SelColumns"] = "Выберите колонны и нажмите Готово",
        ["View_Created"] = "Создано {0} видов-сечений.",
        ["Tx_FootingView"] = "RalnoVan: Вид фундамента",
        ["Tx_BeamView"] = "RalnoVan: Вид балки",
        ["Tx_ColumnView"] = "RalnoVan: Вид колонны",

        ["Typical_BeamTitle"] = "Типовой узел балки",
        ["Typical_BeamHeader"] = "Типовое поперечное сечение балки",
        ["Typical_ColumnTitle"] = "Типовой узел колонны",
        ["Typical_ColumnHeader"] = "Типовое поперечное сечение колонны",
        ["Typical_RColumnTitle"] = "Типовой узел кр. колонны",
        ["Typical_RColumnHeader"] = "Типовое сечение круглой колонны",
        ["Typical_Width"] = "Ширина (мм):",
        ["Typical_Height"] = "Высота (мм):",
        ["Typical_Depth"] = "Глубина (мм):",
        ["Typical_Diameter"] = "Диаметр (мм):",
        ["Typical_TopBars"] = "Верхняя арматура:",
        ["Typical_BotBars"] = "Нижняя арматура:",
        ["Typical_TotalBars"] = "Всего стержней:",
        ["Typical_StirrupSpacing"] = "Шаг хомутов (мм):",
        ["Typical_Cover"] = "Защитный слой (мм):",
        ["Tx_BeamTypical"] = "RalnoVan: Типовой балки",
        ["Tx_ColumnTypical"] = "RalnoVan: Типовой колонны",
        ["Tx_RColumnTypical"] = "RalnoVan: Типовой кр. колонны",

        // Лицензия / О программе
        ["About_Title"] = "О программе RalnoVan",
        ["About_Version"] = "Версия:",
        ["About_Description"] = "Профессиональный плагин автоматизации армирования для Revit.",
        ["About_Company"] = "Компания:",
        ["About_Platform"] = "Платформа:",
        ["About_Framework"] = "Фреймворк:",
        ["About_Copyright"] = "© 2025 Evvilin. All rights reserved.",
        ["About_Close"] = "Закрыть",
        ["License_Title"] = "Проверка лицензии",
        ["License_Key"] = "Лицензионный ключ:",
        ["License_Validate"] = "Проверить",
        ["License_Close"] = "Закрыть",
        ["License_StatusValid"] = "Лицензия действительна.",
        ["License_StatusInvalid"] = "Недействительный лицензионный ключ.",
        ["License_StatusEmpty"] = "Введите лицензионный ключ.",
    };
}
