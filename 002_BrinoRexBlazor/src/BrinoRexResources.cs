/*
 * Registers a fixed table of user-interface texts with BrinoRexLocalizer in five cultures: en-US,
 * zh-CN, zh-TW, ja-JP and ar. Initialize is the only public entry point. It is guarded by a static
 * flag, so the table is loaded by the first call that finds the flag false. Each registration goes
 * through AddTranslation, which turns one key and its five texts into five BrinoRexLocalizer.Add
 * calls. Keys take the form "Area.Name", grouped by the component that shows them.
 */
using BrinoRex.Core;

namespace BrinoRex.Blazor
{
    /// <summary>
    /// Static and stateless apart from the flag, so every caller shares the same single
    /// registration pass.
    /// </summary>
    public static class BrinoRexResources
    {
        /// <summary>
        /// Starts false and is only ever set to true, never reset. Any call that reads it as true
        /// returns without touching BrinoRexLocalizer.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            // A repeated Initialize call ends here, so the same keys are not passed to
            // BrinoRexLocalizer.Add a second time.
            if (_initialized)
            {
                return;
            }

            // The flag is set before any AddTranslation call runs. If a registration throws
            // partway through, later calls still return early and do not retry the remaining keys.
            _initialized = true;

            // Arguments after the key follow AddTranslation's parameter order: en-US, zh-CN,
            // zh-TW, ja-JP, ar. For example, the Common.Loading call registers "Loading..." under
            // en-US and "加载中..." under zh-CN for the same key.
            AddTranslation("Common.Loading", "Loading...", "加载中...", "載入中...", "読み込み中...", "جار التحميل...");
            AddTranslation("Common.NoData", "No data", "无数据", "無資料", "データなし", "لا توجد بيانات");
            AddTranslation("Common.PleaseSelect", "Please select...", "请选择...", "請選擇...", "選択してください...", "الرجاء الاختيار...");
            AddTranslation("Common.Copied", "Copied", "已复制", "已複製", "コピーしました", "تم النسخ");
            AddTranslation("Common.CopyErrorInfo", "Copy error info", "复制错误信息", "複製錯誤資訊", "エラー情報をコピー", "نسخ معلومات الخطأ");
            AddTranslation("Error.TryRecover", "Try to recover", "尝试恢复", "嘗試恢復", "復旧を試みる", "محاولة الاستعادة");
            AddTranslation("Error.Reload", "Reload", "重新加载", "重新載入", "再読み込み", "إعادة تحميل");
            // The Select.* entries repeat the Common.* texts under their own keys, so editing one
            // set leaves the other unchanged.
            AddTranslation("Select.Loading", "Loading...", "加载中...", "載入中...", "読み込み中...", "جار التحميل...");
            AddTranslation("Select.NoData", "No data", "无数据", "無資料", "データなし", "لا توجد بيانات");
            AddTranslation("Select.Placeholder", "Please select...", "请选择...", "請選擇...", "選択してください...", "الرجاء الاختيار...");
            // The DataGrid.* block holds labels for loading, filtering, sorting and column-width
            // controls, plus placeholders and hints for the filter input.
            AddTranslation("DataGrid.Loading", "Loading...", "加载中...", "載入中...", "読み込み中...", "جار التحميل...");
            AddTranslation("DataGrid.ErrorLoading", "Error loading data:", "加载数据出错:", "載入資料錯誤:", "データ読み込みエラー:", "خطأ في تحميل البيانات:");
            AddTranslation("DataGrid.EnableFilter", "Enable filter", "启用筛选", "啟用篩選", "フィルターを有効にする", "تفعيل الفلتر");
            AddTranslation("DataGrid.DisableFilter", "Disable filter", "禁用筛选", "停用篩選", "フィルターを無効にする", "تعطيل الفلتر");
            AddTranslation("DataGrid.Column", "Column", "列", "欄", "列", "عمود");
            AddTranslation("DataGrid.Close", "Close", "关闭", "關閉", "閉じる", "إغلاق");
            AddTranslation("DataGrid.ApplyFilter", "Apply filter", "应用筛选", "套用篩選", "フィルターを適用", "تطبيق الفلتر");
            AddTranslation("DataGrid.ClearFilter", "Clear filter", "清除筛选", "清除篩選", "フィルターをクリア", "مسح الفلتر");
            AddTranslation("DataGrid.SortAscending", "Sort ascending", "升序排列", "升序排列", "昇順でソート", "ترتيب تصاعدي");
            AddTranslation("DataGrid.SortDescending", "Sort descending", "降序排列", "降序排列", "降順でソート", "ترتيب تنازلي");
            AddTranslation("DataGrid.ClearSort", "Clear sort", "清除排序", "清除排序", "ソートをクリア", "مسح الترتيب");
            AddTranslation("DataGrid.Filter", "Filter", "筛选", "篩選", "フィルター", "تصفية");
            AddTranslation("DataGrid.Sort", "Sort", "排序", "排序", "ソート", "ترتيب");
            AddTranslation("DataGrid.ColumnWidth", "Column width", "列宽", "欄寬", "列幅", "عرض العمود");
            AddTranslation("DataGrid.IncreaseWidth", "Increase width", "增加宽度", "增加寬度", "幅を広げる", "زيادة العرض");
            AddTranslation("DataGrid.DecreaseWidth", "Decrease width", "减少宽度", "減少寬度", "幅を狭める", "تقليل العرض");
            AddTranslation("DataGrid.ResetWidth", "Reset width", "重置宽度", "重設寬度", "幅をリセット", "إعادة تعيين العرض");
            AddTranslation("DataGrid.FilterPlaceholder", "Enter filter...", "输入筛选条件...", "輸入篩選條件...", "フィルターを入力...", "أدخل الفلتر...");
            AddTranslation("DataGrid.EnumPlaceholder", "Enum value...", "枚举值...", "列舉值...", "列挙値...", "قيمة التعداد...");
            AddTranslation("DataGrid.TextPlaceholder", "Contains text...", "包含文本...", "包含文字...", "テキストを含む...", "يحتوي على نص...");
            // These four hint entries are display text only. Nothing in this class reads or checks
            // the filter syntax they describe, so editing a hint does not change how filters
            // behave.
            AddTranslation("DataGrid.BoolHint", "Enter true/yes/1 or false/no/0", "输入 true/yes/1 或 false/no/0", "輸入 true/yes/1 或 false/no/0", "true/yes/1 または false/no/0 を入力", "أدخل true/yes/1 أو false/no/0");
            AddTranslation("DataGrid.EnumHint", "Enter enum name or number", "输入枚举名称或数字", "輸入列舉名稱或數字", "列挙名または数字を入力", "أدخل اسم التعداد أو الرقم");
            AddTranslation("DataGrid.NumberHint", ">greater <less 10-20 range", ">大于 <小于 10-20范围", ">大於 <小於 10-20範圍", ">より大きい <より小さい 10-20範囲", "<أكبر >أصغر 10-20 نطاق");
            AddTranslation("DataGrid.StringHint", "=exact *starts ends*", "=精确 *开头 结尾*", "=精確 *開頭 結尾*", "=完全一致 *先頭 末尾*", "=تطابق *يبدأ ينتهي*");
            // The NavMenu, NavBar, UserBar and QuickSettings groups label navigation, account
            // actions and the theme, style and language choices.
            AddTranslation("NavMenu.Filter", "Filter", "筛选", "篩選", "フィルター", "فلتر");
            AddTranslation("NavMenu.FilterNavigation", "Filter navigation", "筛选导航", "篩選導航", "ナビゲーションをフィルター", "تصفية التنقل");
            AddTranslation("NavBar.Home", "Home", "首页", "首頁", "ホーム", "الرئيسية");
            AddTranslation("NavBar.Back", "Back", "返回", "返回", "戻る", "رجوع");
            AddTranslation("UserBar.Settings", "Settings", "设置", "設定", "設定", "الإعدادات");
            AddTranslation("UserBar.Logout", "Logout", "退出登录", "登出", "ログアウト", "تسجيل الخروج");
            AddTranslation("QuickSettings.Theme", "Theme", "主题", "主題", "テーマ", "السمة");
            AddTranslation("QuickSettings.Light", "Light", "浅色", "淺色", "ライト", "فاتح");
            AddTranslation("QuickSettings.Dark", "Dark", "深色", "深色", "ダーク", "داكن");
            AddTranslation("QuickSettings.System", "System", "跟随系统", "跟隨系統", "システム", "النظام");
            AddTranslation("QuickSettings.Style", "Style", "风格", "風格", "スタイル", "النمط");
            AddTranslation("QuickSettings.Language", "Language", "语言", "語言", "言語", "اللغة");
            // IconGallery.Style and IconGallery.SystemSettings reuse texts from
            // QuickSettings.Style and QuickSettings.System, but as separate keys they can differ
            // per culture.
            AddTranslation("IconGallery.IconSet", "Icon Set", "图标集", "圖示集", "アイコンセット", "مجموعة الأيقونات");
            AddTranslation("IconGallery.Style", "Style", "风格", "風格", "スタイル", "النمط");
            AddTranslation("IconGallery.Categories", "Categories", "分类", "分類", "カテゴリー", "الفئات");
            AddTranslation("IconGallery.AllIcons", "All Icons", "全部图标", "全部圖示", "すべてのアイコン", "جميع الأيقونات");
            AddTranslation("IconGallery.Showing", "Showing", "已展示", "已展示", "表示中", "عرض");
            AddTranslation("IconGallery.SearchPlaceholder", "Search in current filter...", "在当前筛选下搜索...", "在目前篩選下搜尋...", "現在のフィルターで検索...", "البحث في الفلتر الحالي...");
            AddTranslation("IconGallery.ClickToCopy", "Click to copy name", "点击复制名称", "點擊複製名稱", "クリックして名前をコピー", "انقر لنسخ الاسم");
            AddTranslation("IconGallery.Arrows", "Arrows", "箭头类", "箭頭類", "矢印", "الأسهم");
            AddTranslation("IconGallery.Brand", "Brand/Social", "品牌/社交", "品牌/社交", "ブランド/ソーシャル", "العلامات التجارية");
            AddTranslation("IconGallery.Commerce", "Commerce/Finance", "商务/财务", "商務/財務", "コマース/ファイナンス", "التجارة");
            AddTranslation("IconGallery.Communication", "Communication", "通讯/对话", "通訊/對話", "コミュニケーション", "التواصل");
            AddTranslation("IconGallery.Design", "Design/Edit", "设计/编辑", "設計/編輯", "デザイン/編集", "التصميم");
            AddTranslation("IconGallery.Files", "Files/Folders", "文件/目录", "檔案/目錄", "ファイル/フォルダー", "الملفات");
            AddTranslation("IconGallery.Media", "Media/Audio", "多媒体/音频", "多媒體/音訊", "メディア/オーディオ", "الوسائط");
            AddTranslation("IconGallery.Status", "Status/Alert", "状态/提醒", "狀態/提醒", "ステータス/アラート", "الحالة");
            AddTranslation("IconGallery.Users", "Users/Roles", "用户/角色", "使用者/角色", "ユーザー/ロール", "المستخدمين");
            AddTranslation("IconGallery.SystemSettings", "System/Settings", "系统/设置", "系統/設定", "システム/設定", "النظام");
            AddTranslation("Settings.AllSettings", "All Settings", "全部设置", "全部設定", "すべての設定", "جميع الإعدادات");
            // The day keys use full English day names, while the en-US texts are three-letter
            // abbreviations. The Japanese texts are single characters, and the Arabic texts are
            // full names.
            AddTranslation("Chart.Monday", "Mon", "周一", "週一", "月", "الاثنين");
            AddTranslation("Chart.Tuesday", "Tue", "周二", "週二", "火", "الثلاثاء");
            AddTranslation("Chart.Wednesday", "Wed", "周三", "週三", "水", "الأربعاء");
            AddTranslation("Chart.Thursday", "Thu", "周四", "週四", "木", "الخميس");
            AddTranslation("Chart.Friday", "Fri", "周五", "週五", "金", "الجمعة");
            AddTranslation("Chart.Saturday", "Sat", "周六", "週六", "土", "السبت");
            AddTranslation("Chart.Sunday", "Sun", "周日", "週日", "日", "الأحد");
        }

        /// <summary>
        /// Adding a culture means adding a parameter here, a matching Add line below, and an extra
        /// argument to every call in Initialize. Otherwise the new culture gets none of these keys.
        /// </summary>
        private static void AddTranslation(string key, string enUS, string zhCN, string zhTW, string jaJP, string ar)
        {
            // Culture codes are passed as literal strings. "ar" has no region part, unlike the
            // other four, so a lookup must use exactly these codes for BrinoRexLocalizer to match
            // them as stored.
            BrinoRexLocalizer.Add("en-US", key, enUS);
            BrinoRexLocalizer.Add("zh-CN", key, zhCN);
            BrinoRexLocalizer.Add("zh-TW", key, zhTW);
            BrinoRexLocalizer.Add("ja-JP", key, jaJP);
            BrinoRexLocalizer.Add("ar", key, ar);
        }
    }
}
