/*
 * Builds the window's settings panel and holds the helpers that remember window positions, restart
 * the refresh timer and store provider keys. BuildSettingsPanel makes one control per setting and
 * appends it to a list of blocks in display order. Each control's callback writes to cfg, saves
 * with a debounce, and re-applies what it affects: layout, theme, animation, the refresh timer or
 * provider fetches. In app settings mode the blocks are grouped into cards, starting a new card at
 * each heading item. Otherwise they are spread over one or three columns. The panel is then placed
 * in a scroll viewer that keeps the old scroll offset, swapped into the window's layers, and
 * measured and clamped to a size that is stored in measuredPanel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TokenGlass;

partial class GlassWindow : Window {
    void BuildSettingsPanel() {
        // Order matters here. In app mode it decides which card each block joins, in column mode
        // it decides which column a block lands in, and it also sets the stagger index used at the
        // end.
        List<UIElement> bodies = new List<UIElement>();
        AddAppSettingsSection(bodies, T("窗口与小组件", "Window & widget"), T("选择桌面显示方式和小组件行为。", "Choose how the app and widget appear on your desktop."));
        string[] formKeys = { "widget", "bar", "side", "taskbar" };
        // Maps cfg.form to a segment index, and any unrecognised value falls back to 0, the
        // floating widget. For example "side" gives 2, which matches formKeys[2].
        int fi = cfg.form == "bar" ? 1 : cfg.form == "side" ? 2 : cfg.form == "taskbar" ? 3 : 0;
        SegmentedControl formSeg = new SegmentedControl(new[] { T("浮动", "Floating"), T("顶部条", "Top bar"), T("侧边条", "Side bar"), T("任务栏", "Taskbar") }, fi, brushPrimary, brushSecondary, delegate(int i) {
            // 切换形态时把当前窗口几何存入旧形态的记忆位，供切回时恢复
            if (permShowing) { if (IsBar()) RememberBarGeom(); cfg.permX = permCenterX; }
            else RememberGeom(IsBar());
            // Captured before cfg.form changes, so IsBar still reports the form being left.
            bool wasBar = IsBar();
            cfg.form = formKeys[i];
            if (wasBar) RememberBarGeom();            // BuildSettingsPanel 不经菜单路径
            // An unset permX stays at -1; any stored value is replaced with the current
            // permCenterX.
            cfg.permX = cfg.permX >= 0 ? permCenterX : -1;
            // The layout for the new form is applied before its remembered position is restored,
            // so the restore and the work-area clamp act on the new form's window.
            ApplyLayout();
            RestoreGeomFor(IsBar());
            if (IsBar()) RestoreBarGeom();
            Rebuild();
            // 切到 Token 用量时清除默认聚焦/悬浮，避免经济来源意外高亮。
            clearTokenFocus = true;
            // 延迟首帧，避免和日期分段的悬浮态同时更新触发跨线程 Actions
            panelAnimPending = true;
            RefreshSettingsPanel();
            // The flag is cleared straight after RefreshSettingsPanel, so only that single render sees
            // it. The queued refresh then runs with animation allowed again.
            panelAnimPending = false; QueuePanelRefresh();
            SaveConfigDebounced();
        }, false);
        // Field pairs a caption with a control to make one block.
        AddBlock(bodies, Field(T("形态", "Form"), formSeg));
        if (!appSettingsMode) {
            // Outside app mode the currency settings sit directly under the form choice; in app
            // mode they move under the Display & data section.
            BuildCurrencySettings(bodies);
        }
        // Showing the widget again is followed by ApplyLayout, so it reappears with the geometry
        // of the current form.
        AddBlock(bodies, MakeCheck(T("显示浮动小组件（点击打开应用）", "Show floating widget (click to open app)"), cfg.showWidget, delegate(bool on) { cfg.showWidget = on; SaveConfigDebounced(); if (on) { Show(); ApplyLayout(); } else { Hide(); } }));
        string[] densKeys = { "simple", "normal", "detailed" };
        // Any density other than "simple" or "detailed" selects the middle segment, Normal.
        int di = cfg.density == "simple" ? 0 : cfg.density == "detailed" ? 2 : 1;
        SegmentedControl densSeg = new SegmentedControl(new[] { T("简单", "Simple"), T("正常", "Normal"), T("详细", "Detailed") }, di, brushPrimary, brushSecondary, delegate(int i) {
            cfg.density = densKeys[i]; SaveConfigDebounced();
            // Only the floating widget is re-laid out here; bar and taskbar forms keep their size.
            if (!IsBar() && !IsTaskbarWidget()) ApplyLayout();
            if (settingsOpen) QueuePanelRefresh();
            // When refreshPanelMetrics is set, the panel is refreshed at once in addition to any
            // queued refresh.
            if (refreshPanelMetrics) RefreshSettingsPanel();
        }, false);
        AddBlock(bodies, Field(T("密度", "Density"), densSeg));
        AddAppSettingsSection(bodies, T("显示与数据", "Display & data"), T("主题、币种、周期和语言。", "Theme, currency, reporting period and language."));
        if (appSettingsMode) BuildCurrencySettings(bodies);
        // The data-source section exists only in app settings mode.
        if (appSettingsMode) {
        AddAppSettingsSection(bodies, T("Token 数据来源", "Token data source"), T("自动同步服务商数据；OpenClaw 是可选的本地来源。", "Sync provider usage automatically; OpenClaw is an optional local source."));
        string[] sourceKeys = { "auto", "openclaw" };
        // Any source other than "openclaw" shows as Auto sync.
        int si = cfg.usageSource == "openclaw" ? 1 : 0;
        SegmentedControl srcSeg = new SegmentedControl(new[] { T("自动同步", "Auto sync"), T("OpenClaw 本地", "OpenClaw local") }, si, brushPrimary, brushSecondary, delegate(int i) {
            cfg.usageSource = sourceKeys[i]; SaveConfigDebounced();
            QueuePanelRefresh();
        }, false);
        AddBlock(bodies, Field(T("来源模式", "Source mode"), srcSeg));
        // The note is chosen once from cfg.usageSource when the panel is built. The segment
        // callback only queues a panel refresh and never edits this text.
        TextBlock srcNote = TB(cfg.usageSource == "openclaw" ? T("读取本机 OpenClaw 会话用量，按 provider 拆分。", "Reads local OpenClaw session usage, split by provider.") : T("自动查询 OpenAI / GPT、Claude 组织用量及 OpenRouter 分析数据；OpenRouter 需管理密钥。其他无官方 Token 用量接口的服务商会显示暂无数据。", "Automatically sync OpenAI / GPT and Claude organization usage and OpenRouter analytics. OpenRouter requires a management key; providers without official token usage APIs show no data."), 11, brushSecondary);
        srcNote.TextWrapping = TextWrapping.Wrap; srcNote.MaxWidth = 640;
        AddBlock(bodies, srcNote);
        }
        string[] themeKeys = { "dark", "light", "system" };
        // Any unknown theme shows as Dark.
        int ti = cfg.theme == "light" ? 1 : cfg.theme == "system" ? 2 : 0;
        SegmentedControl themeSeg = new SegmentedControl(new[] { T("深色", "Dark"), T("浅色", "Light"), T("跟随", "System") }, ti, brushPrimary, brushSecondary, delegate(int i) {
            cfg.theme = themeKeys[i]; SaveConfigDebounced(); AnimateThemeChange();
        }, false);
        AddBlock(bodies, Field(T("主题", "Theme"), themeSeg));
        AddAppSettingsSection(bodies, T("个性化", "Personalization"), T("自定义应用背景、色彩和视觉风格。", "Personalize the app background, colors and visual style."));
        string[] styleKeys = { "liquid", "aurora", "minimal" };
        // Any unknown style shows as Liquid glass.
        int styleIndex = cfg.appStyle == "aurora" ? 1 : cfg.appStyle == "minimal" ? 2 : 0;
        SegmentedControl styleSeg = new SegmentedControl(new[] { T("液态玻璃", "Liquid glass"), T("霓虹极光", "Neon aurora"), T("极简", "Minimal") }, styleIndex, brushPrimary, brushSecondary, delegate(int i) {
            cfg.appStyle = styleKeys[i]; SaveConfigDebounced(); ApplyTheme();
            if (appSettingsMode && appWindow != null) appWindow.Repaint();
        }, false);
        AddBlock(bodies, Field(T("风格", "Style"), styleSeg));
        StackPanel imagePanel = new StackPanel();
        // Only the file name is shown. An empty or whitespace path shows the placeholder text.
        TextBlock imageName = TB((string.IsNullOrWhiteSpace(cfg.appBackgroundPath) ? T("未设置背景图片", "No background image") : Path.GetFileName(cfg.appBackgroundPath)), 11, brushSecondary);
        imageName.TextTrimming = TextTrimming.CharacterEllipsis;
        imageName.Margin = new Thickness(0, 0, 0, 8);
        imagePanel.Children.Add(imageName);
        StackPanel imageActions = new StackPanel { Orientation = Orientation.Horizontal };
        Button chooseImage = new Button { Content = T("选择图片…", "Choose image…") };
        StyleSettingsActionButton(chooseImage, true);
        chooseImage.Click += delegate {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*";
            dialog.Title = T("选择应用背景图片", "Choose app background image");
            // ShowDialog returns a nullable bool, so only an explicit true applies the choice;
            // cancelling changes nothing.
            if (dialog.ShowDialog() == true) {
                cfg.appBackgroundPath = dialog.FileName;
                // Choosing an image also switches the style to minimal.
                cfg.appStyle = "minimal";
                imageName.Text = Path.GetFileName(dialog.FileName);
                SaveConfigDebounced(); ApplyTheme();
                if (appWindow != null) appWindow.Repaint();
            }
        };
        Button clearImage = new Button { Content = T("清除", "Clear"), Margin = new Thickness(8, 0, 0, 0) };
        StyleSettingsActionButton(clearImage, false);
        clearImage.Click += delegate {
            cfg.appBackgroundPath = "";
            // Clearing returns only the minimal style to liquid; aurora and liquid stay as they
            // are.
            if (cfg.appStyle == "minimal") cfg.appStyle = "liquid";
            imageName.Text = T("未设置背景图片", "No background image");
            SaveConfigDebounced(); ApplyTheme();
            if (appWindow != null) appWindow.Repaint();
        };
        imageActions.Children.Add(chooseImage);
        imageActions.Children.Add(clearImage);
        imagePanel.Children.Add(imageActions);
        AddBlock(bodies, Field(T("应用背景", "App background"), imagePanel));
        TextBlock bgOpacityValue = TB(cfg.appBackgroundOpacity + "%", 11.5, brushPrimary);
        // The range is 0 to 100 in steps of 1, and the value is stored as a rounded integer
        // percentage.
        Slider bgOpacitySlider = MakeSlider(0, 100, cfg.appBackgroundOpacity, 1, true);
        bgOpacitySlider.ValueChanged += delegate(object sender, RoutedPropertyChangedEventArgs<double> e) {
            cfg.appBackgroundOpacity = (int)Math.Round(bgOpacitySlider.Value);
            bgOpacityValue.Text = cfg.appBackgroundOpacity + "%";
            SaveConfigDebounced();
            if (appWindow != null) appWindow.Repaint();
        };
        AddBlock(bodies, SliderField(T("背景图片强度", "Background image strength"), bgOpacitySlider, bgOpacityValue));
        AddBlock(bodies, Field(T("强调色", "Accent"), AccentSwatches()));
        TextBlock glVal = TB(GlassLabel(cfg.frost), 12.5, brushPrimary);
        // Frost runs from 0 (clear) to 100 (frosted). GlassLabel turns the number into the text
        // shown beside the slider.
        Slider slGlass = MakeSlider(0, 100, cfg.frost, 1, true);
        slGlass.ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e) {
            cfg.frost = (int)Math.Round(slGlass.Value); glVal.Text = GlassLabel(cfg.frost); SaveConfigDebounced(); ApplyTheme();
            if (appWindow != null) appWindow.Repaint();
        };
        AddBlock(bodies, SliderField(T("玻璃：通透 ←→ 磨砂", "Glass: clear <-> frosted"), slGlass, glVal));
        // MakePeriodSeg builds the reporting-period selector for this panel.
        AddBlock(bodies, Field(T("周期", "Period"), MakePeriodSeg(true, false)));
        string[] wmKeys = { "rolling", "monday" };
        int week = cfg.weekMode == "monday" ? 1 : 0;
        SegmentedControl weekSeg = new SegmentedControl(new[] { T("最近7天", "Last 7 days"), T("自然周", "Calendar week") }, week, brushPrimary, brushSecondary, delegate(int i) {
            // The week window changes which data is counted, so a refresh starts immediately.
            cfg.weekMode = wmKeys[i]; SaveConfigDebounced(); RefreshNow();
        }, false);
        AddBlock(bodies, Field(T("周范围", "Week window"), weekSeg));
        string[] langKeys = { "zh", "en" };
        int langIndex = cfg.lang == "en" ? 1 : 0;
        // The panel and layout are refreshed before Rebuild so the new language is applied at
        // once. In tkPanelMode they are refreshed again after Rebuild.
        SegmentedControl langSeg = new SegmentedControl(new[] { "中文", "English" }, langIndex, brushPrimary, brushSecondary, delegate(int i) { cfg.lang = langKeys[i]; SaveConfigDebounced(); RefreshSettingsPanel(); if (!IsBar() && !IsTaskbarWidget()) ApplyLayout(); Rebuild(); if (tkPanelMode) { RefreshSettingsPanel(); if (!IsBar() && !IsTaskbarWidget()) ApplyLayout(); } }, false);
        AddBlock(bodies, Field(T("语言", "Language"), langSeg));
        AddAppSettingsSection(bodies, T("动画与性能", "Motion & performance"), T("调整动画节奏、刷新速度与资源占用。", "Tune motion, refresh rate and resource use."));
        string[] spdKeys = { "calm", "normal", "fast" };
        int spdi = cfg.animSpeed == "calm" ? 0 : cfg.animSpeed == "fast" ? 2 : 1;
        // Only the stored speed changes here; nothing is re-applied immediately.
        SegmentedControl spdSeg = new SegmentedControl(new[] { T("舒缓", "Calm"), T("普通", "Normal"), T("效率", "Fast") }, spdi, brushPrimary, brushSecondary, delegate(int i) { cfg.animSpeed = spdKeys[i]; SaveConfigDebounced(); }, false);
        AddBlock(bodies, Field(T("动画速度", "Animation speed"), spdSeg));
        TextBlock fpsVal = TB(AnimFpsClamped() + " fps", 12.5, brushPrimary);
        // The slider runs from 15 to 60 in steps of 5. The label goes through AnimFpsClamped, so
        // an out-of-range value in the config still shows a clamped rate.
        Slider slFps = MakeSlider(15, 60, AnimFpsClamped(), 5, true);
        slFps.ValueChanged += delegate {
            cfg.animFps = (int)Math.Round(slFps.Value);
            fpsVal.Text = AnimFpsClamped() + " fps"; SaveConfigDebounced(); ApplyAnimFps();
        };
        AddBlock(bodies, SliderField(T("帧率", "Frame rate"), slFps, fpsVal));
        // colorDepth runs from 0 to 3 and is shown one-based; for example, depth 2 is shown as "3
        // / 4".
        TextBlock cdVal = TB((cfg.colorDepth + 1) + " / 4", 12.5, brushPrimary);
        Slider slDepth = MakeSlider(0, 3, cfg.colorDepth, 1, true);
        slDepth.ValueChanged += delegate { cfg.colorDepth = (int)Math.Round(slDepth.Value); cdVal.Text = (cfg.colorDepth + 1) + " / 4"; SaveConfigDebounced(); ApplyTheme(); if (appWindow != null) appWindow.Repaint(); };
        AddBlock(bodies, SliderField(T("颜色深浅", "Colour depth"), slDepth, cdVal));
        TextBlock rfVal = TB(cfg.refreshSec + T(" 秒", " s"), 12.5, brushPrimary);
        // The refresh interval is set between 5 and 120 seconds. ResetTimer restarts the timer so
        // a new value takes effect at once.
        Slider slRef = MakeSlider(5, 120, cfg.refreshSec, 1, true);
        slRef.ValueChanged += delegate { cfg.refreshSec = (int)Math.Round(slRef.Value); rfVal.Text = cfg.refreshSec + T(" 秒", " s"); SaveConfigDebounced(); ResetTimer(); };
        AddBlock(bodies, SliderField(T("刷新间隔", "Refresh"), slRef, rfVal));
        // The Topmost property of the window is set directly, so the change shows without a layout
        // pass.
        AddBlock(bodies, MakeCheck(T("窗口置顶", "Always on top"), cfg.topmost, delegate(bool on) { cfg.topmost = on; Topmost = on; SaveConfigDebounced(); }));
        AddBlock(bodies, MakeCheck(T("全屏游戏时自动隐藏", "Hide in fullscreen games"), cfg.autoHideGames, delegate(bool on) { cfg.autoHideGames = on; SaveConfigDebounced(); }));
        AddBlock(bodies, MakeCheck(T("开机自启", "Start with Windows"), cfg.autostart, delegate(bool on) { cfg.autostart = on; SaveConfigDebounced(); SetAutostart(on); }));
        AddBlock(bodies, MakeCheck(T("液体流动", "Liquid flow"), cfg.liquidFlow, delegate(bool on) {
            cfg.liquidFlow = on;
            // Turning flow on restarts the drift animation.
            if (on) StartBlobDrift();
            else {
                // Turning flow off stops the drift timer and sets both blob offsets back to 0, so
                // the blobs rest at their home positions.
                if (blobTimer != null) blobTimer.Stop();
                if (blobAT != null) { blobAT.X = 0; blobAT.Y = 0; }
                if (blobBT != null) { blobBT.X = 0; blobBT.Y = 0; }
            }
            SaveConfigDebounced();
        }));
        string[] perfKeys = { "auto", "full", "smooth" };
        // Any mode other than "smooth" or "full" shows as Auto.
        int perfIdx = cfg.perfMode == "smooth" ? 2 : cfg.perfMode == "full" ? 1 : 0;
        SegmentedControl perfSeg = new SegmentedControl(new[] { T("自动", "Auto"), T("完整效果", "Full"), T("流畅优先", "Smooth") }, perfIdx, brushPrimary, brushSecondary, delegate(int i) {
            cfg.perfMode = perfKeys[i]; SaveConfigDebounced();
            // 效率/性能档切换需立即生效，且不受面板视觉速率限制
            ApplyEfficiencyMode();
        }, false);
        AddBlock(bodies, Field(T("性能模式", "Performance"), perfSeg));
        AddBlock(bodies, MakeCheck(T("省电优先", "Efficiency first"), cfg.ecoFirst, delegate(bool on) {
            cfg.ecoFirst = on;
            ApplyEfficiencyMode(); SaveConfigDebounced();
        }));
        AddAppSettingsSection(bodies, T("余额提醒", "Balance alerts"), T("设置余额提醒开关和触发金额。", "Set the balance alert and its threshold."));
        // Clearing balanceWarned lets the low-balance warning fire again after the alert is
        // toggled.
        AddBlock(bodies, MakeCheck(T("余额不足提醒", "Warn when the balance is low"), cfg.warnBalance, delegate(bool on) { cfg.warnBalance = on; SaveConfigDebounced(); balanceWarned = false; }));
        // When the display currency is "original", the threshold is shown in the balance's own
        // currency. The label is also kept in warningValueLabel so other code can update its text.
        TextBlock wbVal = TB(MoneyText(cfg.displayCurrency == "original" ? balanceCur : cfg.displayCurrency, cfg.warnBalanceAmount), 12.5, brushPrimary);
        warningValueLabel = wbVal;
        // The threshold slider runs from 1 to 200 whole units. UpdateCurrentBalance checks the
        // current balance against the new value.
        Slider slWarn = MakeSlider(1, 200, cfg.warnBalanceAmount, 1, true);
        slWarn.ValueChanged += delegate (object s, RoutedPropertyChangedEventArgs<double> e) {
            cfg.warnBalanceAmount = (int)Math.Round(slWarn.Value);
            wbVal.Text = MoneyText(cfg.displayCurrency == "original" ? balanceCur : cfg.displayCurrency, cfg.warnBalanceAmount);
            SaveConfigDebounced();
            UpdateCurrentBalance();
        };
        AddBlock(bodies, SliderField(T("提醒阈值", "Warn below"), slWarn, wbVal));
        AddAppSettingsSection(bodies, T("API 服务商", "API providers"), T("管理服务商密钥、接口和当前数据来源。", "Manage provider keys, endpoints and the active data source."));
        // Shown when a stored key could not be read back; see the banner text.
        if (credentialReadError) {
            TextBlock bad = TB(T("有密钥无法由当前 Windows 账户解密，请重新输入并保存对应服务商密钥。", "A saved key could not be decrypted for this Windows account. Re-enter and save that provider key."), 11.5, new SolidColorBrush(Color.FromRgb(255, 190, 120)));
            bad.TextWrapping = TextWrapping.Wrap;
            AddBlock(bodies, bad);
        }
        // The whole provider editor is skipped when there are no providers.
        if (cfg.providers != null && cfg.providers.Count > 0) {
            // An edit index outside the list falls back to the index of the active provider.
            if (editProviderIdx < 0 || editProviderIdx >= cfg.providers.Count)
                editProviderIdx = ProviderIndex(cfg.provider);
            // Tiles wrap within 340 pixels in the compact panel; app mode removes the width limit
            // and aligns them left.
            WrapPanel tiles = new WrapPanel(); tiles.MaxWidth = 340;
            if (appSettingsMode) { tiles.MaxWidth = double.PositiveInfinity; tiles.HorizontalAlignment = HorizontalAlignment.Left; }
            for (int i = 0; i < cfg.providers.Count; i++) {
                // The loop variable is copied into idx so each tile's click handler keeps its own
                // index.
                int idx = i;
                bool eHere = idx == editProviderIdx;
                Border tile = new Border();
                tile.CornerRadius = new CornerRadius(8);
                tile.Padding = new Thickness(10, 5, 10, 5); tile.Margin = new Thickness(0, 0, 8, 8);
                tile.Cursor = Cursors.Hand; tile.BorderThickness = new Thickness(1);
                // The tile being edited gets a brighter fill and rim; all others stay faint.
                tile.Background = new SolidColorBrush(eHere ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(24, 255, 255, 255));
                tile.BorderBrush = new SolidColorBrush(eHere ? Color.FromArgb(92, 255, 255, 255) : Color.FromArgb(26, 255, 255, 255));
                tile.Child = TB(cfg.providers[i].name, 12.5, eHere ? brushPrimary : brushSecondary);
                // Clicking a tile only changes which provider is being edited. The panel is
                // rebuilt to show that provider's fields, and the active provider does not change.
                tile.MouseLeftButtonUp += delegate { editProviderIdx = idx; RefreshSettingsPanel(); if (!IsBar() && !IsTaskbarWidget()) ApplyLayout(); };
                tiles.Children.Add(tile);
            }
            AddBlock(bodies, Field(T("服务商", "Provider"), tiles));
            // ep is the provider being edited, which may not be the active provider.
            ProviderCfg ep = cfg.providers[editProviderIdx];
            bool isActive = ep.id == cfg.provider;
            // The button is disabled, and styled as secondary, when the edited provider is already
            // active.
            Button useBtn = new Button { Content = isActive ? T("当前已启用", "Currently active") : T("设为当前服务商", "Use this provider"), IsEnabled = !isActive };
            StyleSettingsActionButton(useBtn, !isActive);
            if (appSettingsMode) useBtn.HorizontalAlignment = HorizontalAlignment.Left;
            useBtn.Click += delegate {
                // The provider is switched and its spend activated before saving and rebuilding.
                // The panel is then refreshed and a new data fetch starts.
                cfg.provider = ep.id; ActivateProviderSpend(); SaveConfigDebounced(); Rebuild();
                RefreshSettingsPanel(); if (!IsBar() && !IsTaskbarWidget()) ApplyLayout(); RefreshNow();
            };
            AddBlock(bodies, useBtn);
            // Providers supported by BillingApi get the admin-key note, OpenRouter gets the
            // management-key note, and any other provider gets no note.
            if (BillingApi.Supports(ep.kind)) {
                TextBlock billingNote = TB(T("填写组织 Admin API Key，查询整个组织的用量和费用（非余额）。普通模型密钥无查询权限。", "Use an organization Admin API key for organization usage and costs, not balance. Standard model keys cannot read billing."), 11, brushSecondary);
                billingNote.TextWrapping = TextWrapping.Wrap; billingNote.MaxWidth = 340;
                AddBlock(bodies, billingNote);
            } else if (ep.kind == "openrouter") {
                TextBlock orNote = TB(T("自动用量同步需要 OpenRouter 管理密钥；普通推理密钥无 Analytics API 权限。管理密钥仅用于只读分析查询。", "Automatic usage sync requires an OpenRouter management key; standard inference keys cannot access the Analytics API. The management key is used only for read-only analytics."), 11, brushSecondary);
                orNote.TextWrapping = TextWrapping.Wrap; orNote.MaxWidth = 340;
                AddBlock(bodies, orNote);
            }
            // 自定义端点：可改 URL（可指向任意 OpenAI 兼容中转）
            if (ep.id == "compatible") BuildCompatibleSettings(bodies, ep);
            // The budget field appears only in app mode and only for providers that
            // ProviderUsageApi supports.
            if (appSettingsMode && ProviderUsageApi.Supports(ep.kind)) {
                TextBox budgetBox = new TextBox();
                // A budget of 0 or less shows as an empty box. Values are formatted with the
                // invariant culture and up to two decimals, so 12.5 shows as "12.5" and 100 as
                // "100".
                budgetBox.Text = ep.monthlyBudgetUsd > 0 ? ep.monthlyBudgetUsd.ToString("0.##", CultureInfo.InvariantCulture) : "";
                budgetBox.Height = 32; budgetBox.Padding = new Thickness(8, 5, 8, 5); budgetBox.FontSize = 12;
                budgetBox.Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
                budgetBox.BorderBrush = new SolidColorBrush(Color.FromArgb(58, 255, 255, 255)); budgetBox.Foreground = brushPrimary;
                Action saveBudget = delegate {
                    double value;
                    // If parsing fails, value stays at 0. Zero or negative input is stored as 0,
                    // meaning no budget. For example, "abc" gives 0 and "1,234.5" gives 1234.5,
                    // because NumberStyles.Number accepts the thousands comma.
                    double.TryParse(budgetBox.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
                    ep.monthlyBudgetUsd = value > 0 ? value : 0;
                    SaveConfigDebounced();
                    BeginAllBillingReports();
                    UpdateAppWindow();
                };
                // The budget is saved when the box loses focus. Pressing Enter moves focus to the
                // window, which triggers that same save, and the key press is marked handled.
                budgetBox.LostKeyboardFocus += delegate { saveBudget(); };
                budgetBox.KeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; this.Focus(); } };
                AddBlock(bodies, Field(ep.name + T(" 月度预算（USD）", " monthly budget (USD)"), budgetBox));
                TextBlock budgetHint = TB(T("留空表示不设预算；月度用量分析会显示预算进度和临近提示。", "Leave empty for no budget. Monthly analysis shows progress and an approaching-limit notice."), 10.5, brushSecondary);
                budgetHint.TextWrapping = TextWrapping.Wrap; budgetHint.MaxWidth = 640;
                AddBlock(bodies, budgetHint);
            }
            PasswordBox keyBox = new PasswordBox();
            // The box starts filled with the stored key, so saving without edits writes the same
            // key back.
            keyBox.Password = ep.key;
            keyBox.Height = 30; keyBox.FontSize = 13;
            keyBox.Padding = new Thickness(8, 4, 8, 4);
            keyBox.Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
            keyBox.BorderBrush = new SolidColorBrush(Color.FromArgb(58, 255, 255, 255));
            keyBox.Foreground = brushPrimary;
            StylePasswordBox(keyBox);
            Button saveBtn = new Button { Content = T("保存并刷新", "Save and refresh"), ToolTip = T("保存密钥并检查服务商接口", "Save the key and check the provider endpoint") };
            StyleSettingsActionButton(saveBtn, true);
            Grid keyRow = new Grid();
            // The key box takes all the remaining width, and the save button keeps its natural
            // width.
            keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(keyBox, 0); Grid.SetColumn(saveBtn, 1);
            keyRow.Children.Add(keyBox); keyRow.Children.Add(saveBtn);
            saveBtn.Click += delegate {
                // SaveKey clears the provider's cached data and starts its fetch, and RefreshNow
                // then updates the rest of the display.
                SaveKey(ep, keyBox.Password);
                RefreshNow();
            };
            AddBlock(bodies, Field(ep.name + " API Key", keyRow));
            // For billing providers the text is the report status when the provider is active, or
            // a prompt to activate it. For other providers it is the balance text. tEditBalId
            // records which provider this label belongs to, so later updates can target it.
            tEditBal = TB(BillingApi.Supports(ep.kind) ? (ep.id == cfg.provider ? ReportStatus() : T("设为当前服务商后查询组织账单", "Activate to query organization billing")) : T("余额 ", "Balance ") + RowBalText(ep), 12.5, brushSecondary);
            tEditBal.TextWrapping = TextWrapping.Wrap;
            tEditBal.MaxWidth = 340;
            tEditBalId = ep.id;
            Log("editbal build id=" + ep.id + " loaded=" + Bal(ep.id).loaded + " offline=" + Bal(ep.id).offline + " txt=" + tEditBal.Text);
            AddBlock(bodies, Field(ep.name + (BillingApi.Supports(ep.kind) ? T(" 用量与费用", " usage and cost") : T(" 余额", " balance")), tEditBal));
            // A fetch for the edited provider starts every time the panel is built.
            BeginFetch(ep);
        }
        AddAppSettingsSection(bodies, T("更新与关于", "Updates & about"), T("查看版本并管理更新检查。", "Review the version and update preferences."));
        {
            TextBlock ver = TB("Gather Flux " + VERSION, 11.5, brushSecondary);
            ver.Margin = new Thickness(0, 2, 0, 6);
            AddBlock(bodies, ver);
            // updateLine is kept in a field so update checks can change its text; a stored
            // updateStatus replaces the default label.
            updateLine = TB(T("检查更新", "Check for updates"), 12.5, brushSecondary);
            updateLine.Margin = new Thickness(0, 0, 0, 8);
            if (!String.IsNullOrEmpty(updateStatus)) updateLine.Text = updateStatus;
            StackPanel updRow = new StackPanel();
            updRow.Orientation = Orientation.Horizontal; updRow.Cursor = Cursors.Hand;
            updRow.Children.Add(GlyphBlock("\uE72C", 13, brushSecondary));
            // This margin replaces the one set above, because the label now sits to the right of
            // the glyph.
            updateLine.Margin = new Thickness(6, 0, 0, 0);
            updateLine.VerticalAlignment = VerticalAlignment.Center;
            updRow.Children.Add(updateLine);
            updRow.MouseLeftButtonUp += delegate {
                // A click prefers a downloadable asset (self-update), then a release page URL, and
                // otherwise runs a manual update check.
                if (!String.IsNullOrEmpty(updateAssetUrl)) StartSelfUpdate();
                else if (!String.IsNullOrEmpty(updateUrl)) OpenUrl(updateUrl);
                else CheckUpdates(true);
            };
            AddBlock(bodies, updRow);
            // Turning the option on also starts a check right away, passing false rather than the
            // true used for the manual check above.
            AddBlock(bodies, MakeCheck(T("启动时自动检查更新", "Check for updates on startup"), cfg.checkUpdates, delegate(bool on) { cfg.checkUpdates = on; SaveConfigDebounced(); if (on) CheckUpdates(false); }));
        }
        AddAppSettingsSection(bodies, T("应用操作", "App actions"), T("重置桌面位置或退出 Gather Flux。", "Reset desktop placement or quit Gather Flux."));
        {
            Grid bot = new Grid(); bot.Margin = new Thickness(0, 2, 0, 0);
            bot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            StackPanel botReset = new StackPanel();
            botReset.Orientation = Orientation.Horizontal;
            botReset.Cursor = Cursors.Hand;
            botReset.Children.Add(GlyphBlock("\uE777", 13, brushSecondary));
            TextBlock resetLabel = TB(T("位置重置", "Reset position"), 12.5, brushSecondary);
            resetLabel.Margin = new Thickness(6, 0, 0, 0);
            resetLabel.VerticalAlignment = VerticalAlignment.Center;
            botReset.Children.Add(resetLabel);
            // All remembered positions are set to -1, which the restore helpers treat as unset.
            // The config is saved at once instead of debounced. An open panel queues a refresh;
            // otherwise the layout is applied directly.
            botReset.MouseLeftButtonUp += delegate { cfg.widgetX = -1; cfg.widgetY = -1; cfg.barX = -1; cfg.barY = -1; cfg.sideY = -1; SaveConfig(); if (settingsOpen) QueuePanelRefresh(); else ApplyLayout(); };
            StackPanel botQuit = new StackPanel();
            botQuit.Orientation = Orientation.Horizontal;
            botQuit.Cursor = Cursors.Hand;
            botQuit.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            TextBlock quitLabel = TB(T("退出", "Quit"), 12.5, brushSecondary);
            quitLabel.Margin = new Thickness(0, 0, 6, 0);
            quitLabel.VerticalAlignment = VerticalAlignment.Center;
            botQuit.Children.Add(quitLabel);
            botQuit.Children.Add(GlyphBlock("\uE7E8", 13, brushSecondary));
            Grid.SetColumn(botReset, 0); Grid.SetColumn(botQuit, 1);
            bot.Children.Add(botReset); bot.Children.Add(botQuit);
            AddBlock(bodies, bot);
            botQuit.MouseLeftButtonUp += delegate { Close(); };
        }
        // A new Border is created on every build. It starts collapsed, and the old panel is
        // removed from layers further down.
        settingsPanel = new Border();
        settingsPanel.Background = Brushes.Transparent; settingsPanel.BorderThickness = new Thickness(0);
        settingsPanel.CornerRadius = new CornerRadius(10); settingsPanel.Margin = new Thickness(12); settingsPanel.Padding = new Thickness(20, 16, 20, 18);
        settingsPanel.Visibility = Visibility.Collapsed;
        Grid panelStack = new Grid();
        panelStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panelStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid head = new Grid();
        head.Margin = new Thickness(0, 0, 0, 12);
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock sTitle = TB(T("设置", "Settings"), 16, brushPrimary);
        sTitle.FontWeight = FontWeights.SemiBold; sTitle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(sTitle, 0); head.Children.Add(sTitle);
        Button close = IconButton("\uE711", 13, T("关闭", "Close"));
        close.Click += delegate {
            // In app mode, closing leaves settings and sends the app window back to its overview
            // page. Otherwise SetSettings(false) closes the panel.
            if (appSettingsMode) {
                appSettingsMode = false; settingsOpen = false;
                if (appWindow != null) appWindow.SelectPage("overview");
            } else {
                SetSettings(false);
            }
        };
        Grid.SetColumn(close, 1); head.Children.Add(close);
        Grid.SetRow(head, 0); panelStack.Children.Add(head);
        // The title row is hidden in app mode and its row height set to zero, so the scroll area
        // fills the panel.
        if (appSettingsMode) { head.Visibility = Visibility.Collapsed; panelStack.RowDefinitions[0].Height = new GridLength(0); }
        ScrollViewer scroll = new ScrollViewer {
            CanContentScroll = false,
            PanningMode = PanningMode.VerticalOnly,
            VerticalScrollBarVisibility = appSettingsMode ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        FluxSmoothScroll.Attach(scroll);
        // The scrollbar thumb uses the current accent colour, so it follows the accent chosen when
        // the panel is built.
        scroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = FluxGlassControls.ScrollBarStyle(
            new SolidColorBrush(Color.FromArgb(210, accentColor.R, accentColor.G, accentColor.B)),
            new SolidColorBrush(Color.FromArgb(90, 205, 228, 255)),
            new SolidColorBrush(Color.FromArgb(30, 180, 205, 236)));
        // The previous scroll offset is read before panelScroll is replaced further down.
        if (panelScroll != null) panelScrollY = panelScroll.VerticalOffset;
        if (appSettingsMode) {
            StackPanel categoryPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 16) };
            StackPanel currentCategory = null;
            // Each heading item opens a new card with its title, note and a divider. The blocks
            // after it go into that card, and any block that comes before the first heading is not
            // added.
            foreach (UIElement body in bodies) {
                AppSettingsHeading heading = body as AppSettingsHeading;
                if (heading != null) {
                    Border category = new Border { Background = AppSettingsSurface(), BorderBrush = AppSettingsRim(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(17), Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 14) };
                    currentCategory = new StackPanel();
                    currentCategory.Children.Add(TB(heading.title, 15, brushPrimary));
                    TextBlock categoryNote = TB(heading.description, 10.5, brushSecondary); categoryNote.Margin = new Thickness(0, 4, 0, 13); categoryNote.TextWrapping = TextWrapping.Wrap;
                    currentCategory.Children.Add(categoryNote);
                    Border categoryRule = new Border { Height = 1, Background = new SolidColorBrush(EffectiveTheme() == "light" ? Color.FromArgb(70, 100, 120, 150) : Color.FromArgb(45, 190, 210, 235)), Margin = new Thickness(0, 0, 0, 14) };
                    currentCategory.Children.Add(categoryRule);
                    category.Child = currentCategory;
                    categoryPanel.Children.Add(category);
                } else if (currentCategory != null) currentCategory.Children.Add(body);
            }
            scroll.Content = categoryPanel;
        } else {
            Grid cols = new Grid();
            // Bar and taskbar forms use three columns; the floating widget uses one.
            int colCount = IsBar() || IsTaskbarWidget() ? 3 : 1;
            StackPanel[] panels = new StackPanel[colCount];
            for (int c = 0; c < colCount; c++) {
                cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                panels[c] = new StackPanel();
                panels[c].Margin = new Thickness(c == 0 ? 0 : 8, 0, c == colCount - 1 ? 0 : 8, 0);
                Grid.SetColumn(panels[c], c);
                cols.Children.Add(panels[c]);
            }
            for (int j = 0; j < bodies.Count; j++) {
                // Blocks are dealt out round-robin. With three columns, block 4 goes to column 1
                // and block 5 to column 2.
                int col = colCount == 1 ? 0 : (j % colCount);
                panels[col].Children.Add(bodies[j]);
            }
            scroll.Content = cols;
        }
        Grid.SetRow(scroll, 1); panelStack.Children.Add(scroll);
        settingsPanel.Child = panelStack;
        panelScroll = scroll;
        // The old offset is restored at Loaded priority, after the new content has been laid out
        // and has a scrollable height.
        if (panelScrollY > 0) Dispatcher.BeginInvoke(new Action(delegate { if (panelScroll != null) panelScroll.ScrollToVerticalOffset(panelScrollY); }), DispatcherPriority.Loaded);
        // The loop runs backwards so RemoveAt does not shift the children not yet visited. It
        // removes every Border child except card, which includes the previous settings panel.
        for (int li = layers.Children.Count - 1; li >= 0; li--) {
            Border b = layers.Children[li] as Border;
            if (b != null && b != card) layers.Children.RemoveAt(li);
        }
        layers.Children.Add(settingsPanel);
        settingsPanel.Visibility = Visibility.Visible;   // 须可见才能测量
        // The panel is measured with unlimited space to get its natural size, then collapsed again
        // until it is opened.
        settingsPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size t = settingsPanel.DesiredSize;
        settingsPanel.Visibility = Visibility.Collapsed;
        Rect wa = SystemParameters.WorkArea;
        // The size is capped at 92% of the work area and held to at least 320 by 240. On a 1920 by
        // 1040 work area the cap is 1766.4 by 956.8.
        double maxW = wa.Width * 0.92, maxH = wa.Height * 0.92;
        if (t.Width > maxW) t.Width = maxW;
        if (t.Height > maxH) t.Height = maxH;
        if (t.Width < 320) t.Width = 320;
        if (t.Height < 240) t.Height = 240;
        measuredPanel = t;
        Log("panel size " + (int)t.Width + "x" + (int)t.Height);

        if (!suppressStagger) {
        // Each block gets its position index, so the entrance animation runs in display order.
        for (int j = 0; j < bodies.Count; j++) Stagger(bodies[j], j);
        }
    }

    /// <summary>
    /// Called after the refresh slider changes.
    /// </summary>
    void ResetTimer() {
        // The refresh interval is floored at 5 seconds, whatever the config holds; restarting
        // applies a new interval at once.
        refreshTimer.Interval = TimeSpan.FromSeconds(Math.Max(5, cfg.refreshSec));
        refreshTimer.Stop(); refreshTimer.Start();
    }

    /// <summary>
    /// Stores the key, drops the provider's cached reports and balance so the next fetch uses it,
    /// and saves (WriteCredential encrypts it). cfg.key mirrors the deepseek key as in EnsureProviders.
    /// </summary>
    void SaveKey(ProviderCfg provider, string key) {
        // Surrounding whitespace is trimmed from the key before it is stored.
        provider.key = key.Trim();
        ProviderCfg ds = ProviderById("deepseek");
        // If there is no deepseek provider, cfg.key is left unchanged.
        if (ds != null) cfg.key = ds.key;
        InvalidateReports(provider.id);
        bals.Remove(provider.id);
        SaveConfig();
        BeginFetch(provider);
    }

    // Each form keeps its own place: the floating widget in widgetX/widgetY, the bar in barX/barY.
    void RememberGeom(bool bar) { if (bar) RememberBarGeom(); else if (cfg.form == "widget") { cfg.widgetX = Left; cfg.widgetY = Top; } }
    /// <summary>
    /// Stores the window's current top-left corner as the bar position.
    /// </summary>
    void RememberBarGeom() { cfg.barX = Left; cfg.barY = Top; }
    /// <summary>
    /// The floating widget's position is restored only when both coordinates are 0 or more, so a
    /// reset value of -1 keeps the current placement. For bar forms the work is passed to
    /// RestoreBarGeom.
    /// </summary>
    void RestoreGeomFor(bool bar) {
        if (bar) RestoreBarGeom();
        else if (cfg.form == "widget" && cfg.widgetX >= 0 && cfg.widgetY >= 0) { Left = cfg.widgetX; Top = cfg.widgetY; ClampToWorkArea(); }
    }
    /// <summary>
    /// As with the widget, -1 in either coordinate leaves the bar where it is, and a restored
    /// position is clamped to the work area.
    /// </summary>
    void RestoreBarGeom() { if (cfg.barX >= 0 && cfg.barY >= 0) { Left = cfg.barX; Top = cfg.barY; ClampToWorkArea(); } }
}
