/*
 * Keeps per-provider usage reports and spend ledgers for the widget window, and builds two of its
 * settings blocks. Reports are cached under a slot key made of provider, period, week mode and
 * local day. They are fetched on background threads and applied on the dispatcher only if a
 * per-provider revision counter and the provider's key, endpoint and kind are still the same.
 * Spend is inferred from drops between successive balances and stored per provider in a JSON
 * ledger file. The active provider's ledger is mirrored into spendDays, spendLast and lastBalCur,
 * which ActivateProviderSpend and TrackProviderSpend keep in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TokenGlass;

internal partial class GlassWindow : Window
{
    /// <summary>
    /// Win32 message codes for power, display and desktop composition changes, plus the two resume
    /// events carried by WM_POWERBROADCAST.
    /// </summary>
    private const int WM_POWERBROADCAST = 0x0218;
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
    private const int WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;
    private const int PBT_APMRESUMEAUTOMATIC = 0x12;
    private const int PBT_APMRESUMESUSPEND = 0x07;

    /// <summary>
    /// Fixed layout sizes in WPF device-independent units; the _SIMPLE and _DETAILED values are
    /// alternates of the same measure.
    /// </summary>
    private const double WIDGET_W = 330;
    private const double WIDGET_H = 200;
    private const double BAR_H = 56;
    private const double BAR_H_SIMPLE = 42;
    private const double SIDE_W = 96;
    private const double SIDE_W_SIMPLE = 74;
    private const double SIDE_W_DETAILED = 110;
    private const double SIDE_H = 470;
    private const double SIDE_H_SIMPLE = 276;

    private const string VERSION = "v0.1.3Revise2";
    private const string REPO = "teldebex-create/Tokenglass";
    private const string RELEASES_API = "https://downloads.example/updates/flux/windows/latest.json";
    private const string RELEASES_PAGE = "https://downloads.example/downloads/flux/";
    /// <summary>
    /// Seconds between update checks, so 3600 is one hour.
    /// </summary>
    private const double UPDATE_EVERY_SEC = 3600;
    private const string UPDATE_ASSET_EXT = ".zip";
    private const string UIFONT = "Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI";
    private const string GLYPHFONT = "Segoe MDL2 Assets, Segoe UI Symbol, Segoe UI, Microsoft YaHei UI";
    /// <summary>
    /// Marker prefix placed in front of stored credential text.
    /// </summary>
    private const string CredentialPrefix = "dpapi:v1:";

    /// <summary>
    /// PowerShell helper run with the app's process id, the downloaded zip, the app folder and a
    /// launcher path. It waits for the process to exit, polling up to 1200 times at 300 ms (six
    /// minutes). It then expands the zip into a timestamped temp folder and takes the folder
    /// holding the first TokenGlass.ps1, exiting with 1 if there is none. A fixed list of current
    /// files is backed up under old\backup-&lt;timestamp&gt;, every file from that folder is copied
    /// over the app folder, and the temp folder is removed. Finally it starts the exe if present,
    /// otherwise the launcher through headless conhost and powershell -File.
    /// </summary>
    private const string UpdateHelperScript = "\r\nparam([int]$AppPid, [string]$Zip, [string]$AppDir, [string]$Launcher)\r\n$ErrorActionPreference = 'Stop'\r\nfor ($i = 0; $i -lt 1200; $i++) {\r\n    if (-not (Get-Process -Id $AppPid -ErrorAction SilentlyContinue)) { break }\r\n    Start-Sleep -Milliseconds 300\r\n}\r\n$ts = Get-Date -Format 'yyyyMMdd-HHmmss'\r\n$tmp = Join-Path ([IO.Path]::GetTempPath()) ('tg-extract-' + $ts)\r\nExpand-Archive -LiteralPath $Zip -DestinationPath $tmp -Force\r\n$ps1 = Get-ChildItem -LiteralPath $tmp -Recurse -Filter 'TokenGlass.ps1' -File | Select-Object -First 1\r\nif (-not $ps1) { exit 1 }\r\n$src = Split-Path -Parent $ps1.FullName\r\n$bak = Join-Path $AppDir ('old\\backup-' + $ts)\r\nNew-Item -ItemType Directory -Force -Path $bak | Out-Null\r\nforeach ($f in @('TokenGlass.exe','TokenGlass.cs','TokenGlass.ps1','TokenGlass.ico','stats.py','README.txt')) {\r\n    $p = Join-Path $AppDir $f\r\n    if (Test-Path -LiteralPath $p) { Copy-Item -LiteralPath $p -Destination $bak -Force }\r\n}\r\nGet-ChildItem -LiteralPath $src -File | ForEach-Object {\r\n    Copy-Item -LiteralPath $_.FullName -Destination (Join-Path $AppDir $_.Name) -Force\r\n}\r\nRemove-Item -LiteralPath $tmp -Recurse -Force -ErrorAction SilentlyContinue\r\n$exe = Join-Path $AppDir 'TokenGlass.exe'\r\nif (Test-Path -LiteralPath $exe) {\r\n    # exe install: relaunch it directly\r\n    Start-Process -FilePath $exe -WorkingDirectory $AppDir\r\n} else {\r\n    # Start the widget the same way the app restarts itself: a .ps1 is NOT directly\r\n    # executable, so Start-Process on the launcher alone would silently do nothing\r\n    # (or open it in an editor). Go through the signed host with -File instead.\r\n    $psi = New-Object System.Diagnostics.ProcessStartInfo\r\n    $psi.FileName = Join-Path $env:SystemRoot 'System32\\conhost.exe'\r\n    $psi.Arguments = '--headless powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"' + $Launcher + '\"'\r\n    $psi.CreateNoWindow = $true\r\n    $psi.UseShellExecute = $false\r\n    [System.Diagnostics.Process]::Start($psi) | Out-Null\r\n}\r\n";

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);
    /// <summary>
    /// SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE combined make SetWindowPos change only the
    /// position, without resizing, restacking or focusing the window.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;


    /// <summary>
    /// Per non-OpenClaw provider report cache. A slot is the provider id plus the period,
    /// week mode and local calendar day. A report older than a minute is fetched again.
    /// </summary>
    private Dictionary<string, ProviderReport> reports = new Dictionary<string, ProviderReport>();

    /// <summary>Reports currently in flight, preventing duplicate official API requests.</summary>
    private HashSet<string> reportFetching = new HashSet<string>();

    /// <summary>Native notification-area icon.</summary>
    private System.Windows.Forms.NotifyIcon trayIcon;

    /// <summary>Low-balance threshold value label refreshed when the display currency changes.</summary>
    private TextBlock warningValueLabel;

    /// <summary>Management window.</summary>
    private FluxAppWindow appWindow;

    private bool appSettingsMode;

    /// <summary>Set before quitting so in-flight background reports are dropped.</summary>
    private bool closingFlux;

    /// <summary>Generation token for provider reports. A key change advances it and
    /// prevents an older request from repopulating the key cache.</summary>
    private Dictionary<string, int> reportRevision = new Dictionary<string, int>();

    // Per-provider spend ledgers. Selecting a different provider activates its own ledger,
    // instead of reporting the delta from another account as new usage.
    private Dictionary<string, SpendLedger> ledgers = new Dictionary<string, SpendLedger>();

    // State
    private Config cfg = new Config();
    private bool credentialMigrationPending;
    private bool credentialReadError;
    private StatsData stats = new StatsData();
    private bool offline;

    // Balance
    private string balanceText;
    private bool balanceOffline;

    // Low-balance alert
    private double balanceNum;
    private string balanceCur;
    /// <summary>
    /// Cleared by RefreshMoney and ActivateProviderSpend so the low-balance alert can fire again
    /// after a currency or provider switch.
    /// </summary>
    private bool balanceWarned;

    // Active provider's spend ledger (mirrored from ledgers)
    private string lastBalCur;
    private Dictionary<string, double> spendDays = new Dictionary<string, double>();
    /// <summary>
    /// -1 means no balance has been recorded yet; TrackProviderSpend treats that as "set a
    /// baseline, record no spend".
    /// </summary>
    private double spendLast = -1;
    private Dictionary<string, BalInfo> bals = new Dictionary<string, BalInfo>();          // id -> last result
    private HashSet<string> fetching = new HashSet<string>();                  // ids with a request in flight
    /// <summary>
    /// -1 means no provider is being edited.
    /// </summary>
    private int editProviderIdx = -1;                  // which provider the editor shows
    // Form, density and language switch state of the settings panel
    private bool permShowing, clearTokenFocus, panelAnimPending, refreshPanelMetrics, tkPanelMode;
    private double permCenterX;
    private JavaScriptSerializer js = new JavaScriptSerializer();

    // Update check
    private bool updateBusy;
    private string updateStatus;
    private string updateUrl;
    private TextBlock updateLine;
    private string updateTag;
    private string updateAssetUrl;
    private string updateAssetName;
    private string updateAssetSha256;
    private bool updateInstalling;

    private Border card;
    private Grid root;
    private Grid layers;
    private Grid contentGrid;

    private Ellipse blobA;
    private Ellipse blobB;
    private Border rimOuter;
    private Border rimInner;
    private Rectangle sheen;
    private Border settingsPanel;
    private bool settingsOpen;
    private ScrollViewer panelScroll;
    private double panelScrollY;

    private bool layeredWindow;
    private bool noFrameExtend;
    private bool softForced;
    private bool frameProbe;
    private bool probePassive;
    private int renderTier;
    private bool perfSmooth;
    private bool forceAcrylic;
    private bool keepLayered;
    private List<double> probeDeltas;
    private DateTime probeLast;
    private DateTime probeStart;
    private double probeCpuStart;
    private TextBlock tCaption, tNumber, tBalance, tInput, tOutput, tCacheRead, tCacheWrite, tMsgs, tModels, tCost;
    private ProgressBar pInput, pOutput, pCacheRead, pCacheWrite;
    private Ellipse offlineDot;

    private HourChart chart;

    // Drag + click state
    private bool dragCandidate, appClickCandidate, dragging, dragMoved;
    private Point pressPoint;
    private double dragScreenX, dragScreenY;
    private double dragWinX, dragWinY;
    private double dragDesiredX, dragDesiredY;

    private bool dragTickOn;

    // Recurring timers
    private DispatcherTimer refreshTimer;
    private DispatcherTimer gameTimer;
    private DispatcherTimer saveTimer;
    private DispatcherTimer panelRefreshTimer;
    private DispatcherTimer repaintTimer;
    private DispatcherTimer watchTimer;
    private DispatcherTimer blobTimer;
    private TranslateTransform blobAT, blobBT;
    private double blobPhase;
    private DateTime blobLast;
    private bool rectBusy;
    private bool suppressStagger;
    private bool animateContentAfterRebuild;
    private long shownTokens;
    private double numBaseSize;
    private DispatcherTimer rollTimer;
    private long rollFrom, rollTo;
    private double rollDur;
    private DateTime rollStart;
    private List<LabelRoll> activeRolls = new List<LabelRoll>();
    private Dictionary<string, double[]> lastVals = new Dictionary<string, double[]>();
    private DispatcherTimer labelTimer;
    private bool pendingReveal;
    private bool dragBusy;
    private bool rectAnimOn;
    private double raOl, raOt, raOw, raOh;       // origin rect
    private double raNl, raNt, raNw, raNh;       // target rect
    private double raMs;
    private bool raSpring;
    private DateTime raStart;
    private Stopwatch rectClock = new Stopwatch();

    private int repaintTicks;
    private int watchTicks;
    private int settleNudges;
    private Size measuredPanel;

    private double lastOx, lastOy;

    private System.Windows.Controls.Primitives.Popup tip;
    private Border tipBorder;
    private StackPanel tipStack;

    private System.Windows.Controls.Primitives.Popup updateTip;
    private Border updateTipBorder;
    private StackPanel updateTipStack;
    private DispatcherTimer updateTipTimer;
    private DispatcherTimer updateCheckTimer;

    private TextBlock tEditBal;
    private string tEditBalId = "";

    private Brush brushPrimary;
    private Brush brushSecondary;
    private Brush accentBrush; private Color accentColor;
    private Color lavenderColor;
    private IntPtr hwndCache = IntPtr.Zero;
    private bool restarting;
    private DispatcherTimer resumeTimer;
    private string pendingResumeWhy;
    private bool argTouched;
    private bool argAutoSettings;
    private bool argInspect;
    private bool panelBoost;
    private double lastRgnW, lastRgnH, lastRgnR;
    private static bool haloIsLight;
    private bool hiddenByGame;

    private List<string> wslDistros;
    private string wslDistroWorked;

    /// <summary>
    /// Bumps the provider's revision so any fetch already running for it is discarded when it
    /// returns and restarted. It also drops every cached report for the id. Matching on "id|"
    /// rather than the bare id keeps a provider "glm" from clearing slots of "glm2". reportFetching
    /// is left alone, so a new fetch for the same slot waits until the old one comes back and
    /// triggers the refetch itself.
    /// </summary>
    private void InvalidateReports(string id)
    {
        int revision;
        // A missing entry leaves revision at 0, so the first invalidation stores 1.
        reportRevision.TryGetValue(id, out revision);
        reportRevision[id] = revision + 1;
        foreach (string slot in new List<string>(reports.Keys))
        {
            if (slot.StartsWith(id + "|"))
                reports.Remove(slot);
        }
    }

    private bool IsBilling()
    {
        ProviderCfg provider = CurrentProvider();
        return provider != null && BillingApi.Supports(provider.kind);
    }

    private string ReportSlot(string providerId)
    {
        // Because the local day is part of the key, a report cached yesterday is simply not found
        // today and a fresh one is fetched. Changing period or week mode likewise moves to a new
        // slot without any explicit invalidation.
        return providerId + "|" + cfg.period + "|" + cfg.weekMode + "|" + DateTime.Now.ToString("yyyy-MM-dd");
    }

    private string ReportSlot()
    {
        return ReportSlot(cfg.provider);
    }

    private ProviderReport ActiveReport()
    {
        ProviderReport report;
        return reports.TryGetValue(ReportSlot(), out report) ? report : null;
    }

    private ProviderReport ReportForProvider(string providerId)
    {
        ProviderReport report;
        return reports.TryGetValue(ReportSlot(providerId), out report) ? report : null;
    }

    private bool IsProviderUsageSource()
    {
        ProviderCfg provider = CurrentProvider();
        return cfg.usageSource == "auto" && provider != null && ProviderUsageApi.Supports(provider.kind);
    }

    /// <summary>
    /// Only "openclaw" and "auto" can report usage; any other usageSource value yields false.
    /// </summary>
    private bool AppUsageAvailable()
    {
        if (cfg.usageSource == "openclaw")
            return stats != null && stats.ok && !offline;
        ProviderReport report = ActiveReport();
        return IsProviderUsageSource() && report != null && report.usageOk;
    }

    /// <summary>
    /// Starts at most one background usage fetch per slot. It returns early when the provider kind
    /// is unsupported, or when any report for the slot, including a failed one, is under 60 seconds
    /// old. It also returns early when no key is set or a fetch for the slot is already in flight.
    /// </summary>
    private void BeginReport(ProviderCfg p)
    {
        if (p == null || !ProviderUsageApi.Supports(p.kind)) return;
        string slot = ReportSlot(p.id);
        ProviderReport cached;
        reports.TryGetValue(slot, out cached);
        if (cached != null && (DateTime.UtcNow - cached.fetchedAt).TotalSeconds < 60) return;
        if (string.IsNullOrWhiteSpace(p.key) || reportFetching.Contains(slot)) return;

        reportFetching.Add(slot);
        // Key, endpoint, kind and revision are captured on the UI thread. The worker only sees the
        // copy, so edits made to p during the request neither change it nor go unnoticed: the
        // callback compares them against the current provider.
        string key = p.key;
        string endpoint = p.baseUrl;
        string kind = p.kind;
        int revision;
        reportRevision.TryGetValue(p.id, out revision);
        // The period window is fixed when the request starts, not when it completes.
        DateTime end = DateTime.Now;
        DateTime start = BillingApi.PeriodStart(cfg.period, cfg.weekMode, end);
        ProviderCfg copy = new ProviderCfg();
        copy.key = key;
        copy.baseUrl = endpoint;
        copy.kind = kind;

        // A background thread, so a slow request does not keep the process alive at exit.
        new Thread(() =>
        {
            ProviderReport result = ProviderUsageApi.Fetch(copy, start, end);
            // During shutdown the result is dropped without touching the dispatcher.
            if (closingFlux || Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The in-flight mark is cleared first so the refetch below is not blocked by the
                // slot's own entry.
                reportFetching.Remove(slot);
                ProviderCfg current = ProviderById(p.id);
                // The provider was removed or its key, endpoint or kind changed while the request
                // ran; the result is discarded and nothing is cached.
                if (current == null || current.key != key || current.baseUrl != endpoint || current.kind != kind)
                    return;
                int latest;
                reportRevision.TryGetValue(p.id, out latest);
                // An InvalidateReports call happened during the request, so this result is stale.
                // A new fetch is started with the current settings; the cache check will not block
                // it because invalidation removed the slot.
                if (latest != revision)
                {
                    BeginReport(current);
                    return;
                }
                // Failed reports are cached too, so an error is shown for up to 60 seconds before
                // another attempt.
                reports[slot] = result;
                // The visible UI is refreshed only if this provider is still selected and the slot
                // still matches; a period change or midnight during the request leaves the result
                // cached but unshown.
                if (cfg.provider == p.id && ReportSlot() == slot)
                {
                    UpdateCurrentBalance();
                    UpdateUI();
                    UpdateChart();
                    if (BillingApi.Supports(p.kind) && tEditBal != null && tEditBalId == p.id)
                        tEditBal.Text = ReportStatus();
                }
                // The management window lists all providers, so it is updated for any provider's
                // result.
                UpdateAppWindow();
            }));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Each BeginReport call applies its own cache, key and in-flight checks, so calling this often
    /// causes no duplicate requests.
    /// </summary>
    private void BeginAllBillingReports()
    {
        if (cfg.providers == null) return;
        foreach (ProviderCfg provider in cfg.providers)
        {
            if (provider != null && ProviderUsageApi.Supports(provider.kind))
                BeginReport(provider);
        }
    }

    /// <summary>
    /// Any period other than "month" or "week" falls back to today's figures.
    /// </summary>
    private UsageData ProviderUsageForPeriod(ProviderUsageStat provider)
    {
        if (provider == null) return null;
        if (cfg.period == "month") return provider.month;
        if (cfg.period == "week") return provider.week;
        return provider.today;
    }

    /// <summary>
    /// Resolves a usage-statistics provider name to a configured provider. It tries a
    /// case-insensitive id match first, then the "zai" alias, then the first provider whose kind
    /// equals the name. For "zai" the result of ProviderById("glm") is returned as is, even null,
    /// so kind matching is never tried for that name.
    /// </summary>
    private ProviderCfg MatchUsageProvider(string id)
    {
        if (cfg.providers == null) return null;
        foreach (ProviderCfg provider in cfg.providers)
        {
            if (provider != null && string.Equals(provider.id, id, StringComparison.OrdinalIgnoreCase))
                return provider;
        }
        if (string.Equals(id, "zai", StringComparison.OrdinalIgnoreCase))
            return ProviderById("glm");
        foreach (ProviderCfg provider in cfg.providers)
        {
            if (provider != null && string.Equals(provider.kind, id, StringComparison.OrdinalIgnoreCase))
                return provider;
        }
        return null;
    }

    /// <summary>
    /// In "auto" mode it returns one item per configured provider, each marked available only if
    /// its cached report has usage. Otherwise it sums local statistics per resolved provider, so
    /// entries "zai" and "glm" both add to the glm item. It then appends configured providers
    /// without statistics as unavailable. Ids are compared case-insensitively.
    /// </summary>
    internal List<ProviderUsageItem> AppProviderUsageItems()
    {
        List<ProviderUsageItem> items = new List<ProviderUsageItem>();
        Dictionary<string, ProviderUsageItem> byId = new Dictionary<string, ProviderUsageItem>(StringComparer.OrdinalIgnoreCase);

        if (cfg.usageSource == "auto")
        {
            if (cfg.providers != null)
            {
                foreach (ProviderCfg provider in cfg.providers)
                {
                    if (provider == null || byId.ContainsKey(provider.id)) continue;
                    ProviderUsageItem item = new ProviderUsageItem { id = provider.id, name = provider.name, available = false };
                    if (ProviderUsageApi.Supports(provider.kind))
                    {
                        ProviderReport report = ReportForProvider(provider.id);
                        if (report != null && report.usageOk)
                        {
                            item.tokens = report.usage.tokens;
                            item.available = true;
                        }
                    }
                    byId[provider.id] = item;
                    items.Add(item);
                }
            }
            return items;
        }

        if (stats != null && stats.providers != null)
        {
            foreach (ProviderUsageStat stat in stats.providers)
            {
                UsageData usage = ProviderUsageForPeriod(stat);
                if (usage == null) continue;
                // A null provider name is matched as "" but shown and keyed as "unknown", so all
                // unnamed entries fold into one item.
                ProviderCfg match = MatchUsageProvider(stat.provider ?? "");
                string id = match != null ? match.id : (stat.provider ?? "unknown");
                string name = match != null ? match.name : (stat.provider ?? "unknown");
                ProviderUsageItem item;
                if (!byId.TryGetValue(id, out item))
                {
                    item = new ProviderUsageItem { id = id, name = name, available = true };
                    byId[id] = item;
                    items.Add(item);
                }
                item.tokens += usage.tokens;
            }
        }
        if (cfg.providers != null)
        {
            foreach (ProviderCfg provider in cfg.providers)
            {
                if (provider == null || byId.ContainsKey(provider.id)) continue;
                ProviderUsageItem item = new ProviderUsageItem { id = provider.id, name = provider.name, available = false };
                byId[provider.id] = item;
                items.Add(item);
            }
        }
        return items;
    }

    internal string AppProviderUsageNote()
    {
        if (cfg.usageSource == "auto")
            return T("自动同步官方用量 API；OpenRouter 需要管理密钥。暂不支持的服务商显示 —。", "Sync official usage APIs; OpenRouter requires a management key. Unsupported providers show —.");
        return T("按本机 OpenClaw provider 统计；未匹配项显示原始 ID。", "Grouped by local OpenClaw provider; unmatched entries show their raw ID.");
    }

    /// <summary>
    /// Checks run in this order: missing key (with a kind-specific message), no cached report yet,
    /// report error, and only then the USD cost line.
    /// </summary>
    private string ReportStatus()
    {
        ProviderCfg provider = CurrentProvider();
        if (provider == null || string.IsNullOrWhiteSpace(provider.key))
        {
            if (provider != null && provider.kind == "openrouter")
                return T("未设置 OpenRouter 管理密钥", "OpenRouter management key not set");
            return T("未设置 Admin API Key", "Admin API key not set");
        }
        ProviderReport report = ActiveReport();
        if (report == null)
            return T("正在查询组织用量…", "Loading organization usage…");
        if (!string.IsNullOrEmpty(report.error))
            return report.error;
        return T("组织用量 · 费用 ", "Organization usage · Cost ") + MoneyText("USD", report.usage.cost) + T(" · 账单可能延迟", " · Billing may be delayed");
    }

    /// <summary>
    /// Without a provider usage API the spend comes from the balance ledger in its own currency;
    /// with one it is the report's USD cost, or a dash while cost is unavailable.
    /// </summary>
    private string DisplaySpend()
    {
        if (!IsProviderUsageSource())
            return MoneyText(lastBalCur, PeriodSpend());
        ProviderReport report = ActiveReport();
        if (report == null || !report.costOk)
            return T("费用 —", "Cost —");
        return MoneyText("USD", report.usage.cost);
    }

    /// <summary>
    /// Clears the roll animations and last values so amounts redraw directly in the new currency
    /// instead of animating from old-currency numbers, and re-arms the low-balance alert.
    /// </summary>
    private void RefreshMoney()
    {
        activeRolls.Clear();
        lastVals.Clear();
        balanceWarned = false;
        UpdateCurrentBalance();
        UpdateChart();
        UpdateTrayText();
        if (warningValueLabel != null)
            warningValueLabel.Text = MoneyText(cfg.displayCurrency == "original" ? balanceCur : cfg.displayCurrency, cfg.warnBalanceAmount);
    }

    private void BuildCurrencySettings(List<UIElement> items)
    {
        string[] options = { "original", "USD", "CNY" };
        // Any unrecognised displayCurrency value selects index 0, "original".
        int selected = cfg.displayCurrency == "USD" ? 1 : cfg.displayCurrency == "CNY" ? 2 : 0;
        string[] labels = { T("原币种", "Original"), "USD $", "CNY ¥" };
        AddBlock(items, Field(T("显示币种", "Display currency"), new SegmentedControl(labels, selected, brushPrimary, brushSecondary, i =>
        {
            cfg.displayCurrency = options[i];
            SaveConfigDebounced();
            RefreshMoney();
        }, false)));

        TextBox rate = new TextBox();
        rate.Text = cfg.usdCnyRate.ToString("0.####", CultureInfo.InvariantCulture);
        rate.Foreground = brushPrimary;
        rate.Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
        rate.Padding = new Thickness(8, 5, 8, 5);

        TextBlock hint = TB(T("手动参考汇率；换算金额仅供参考", "Manual reference rate; converted amounts are estimates"), 11, brushSecondary);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.MaxWidth = 340;

        // Accepts invariant-culture numbers in (0, 1000]. For example "7.2" is saved, while "7,2"
        // or "0" fail and the box reverts to the stored rate. The box shows the rate to four
        // decimals, but a revert writes the full stored value.
        Action commit = () =>
        {
            double value;
            if (double.TryParse(rate.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value) && value > 0 && value <= 1000)
            {
                cfg.usdCnyRate = value;
                SaveConfigDebounced();
                RefreshMoney();
                hint.Text = T("汇率已保存（手动参考值）", "Manual reference rate saved");
                return;
            }
            rate.Text = cfg.usdCnyRate.ToString(CultureInfo.InvariantCulture);
            hint.Text = T("请输入大于 0 的有效汇率", "Enter a valid positive rate");
        };
        // Both leaving the box and pressing Enter commit; Enter followed by a focus change just
        // saves the same value twice.
        rate.LostKeyboardFocus += (s, e) => commit();
        rate.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Return)
            {
                commit();
                e.Handled = true;
            }
        };

        AddBlock(items, Field(T("1 美元 = 人民币", "1 USD = CNY"), rate));
        AddBlock(items, hint);
    }

    private void BuildCompatibleSettings(List<UIElement> items, ProviderCfg provider)
    {
        TextBox endpoint = new TextBox { Text = provider.baseUrl, Padding = new Thickness(6) };
        TextBox path = new TextBox { Text = provider.balancePath, Padding = new Thickness(6) };
        string[] schemas = { "siliconflow", "deepseek", "moonshot", "openrouter", "openai", "anthropic" };
        // If the provider's current kind is not in the list, nothing is selected and saving is
        // refused until a schema is chosen.
        ComboBox schema = new ComboBox { ItemsSource = schemas, SelectedItem = provider.kind };
        TextBlock message = TB(T("兼容模型协议不等于兼容余额接口；请选择账单响应格式。", "Select the billing response schema supported by your service."), 11, brushSecondary);
        message.TextWrapping = TextWrapping.Wrap;
        message.MaxWidth = 340;

        Button save = new Button { Content = T("保存接口配置", "Save endpoint") };
        StyleSettingsActionButton(save, true);
        save.Click += (s, e) =>
        {
            Uri uri;
            // Only a bare HTTPS origin passes: no user info, query, fragment or path. A base
            // address ending in /v1 fails because its trimmed AbsolutePath is "v1".
            if (!Uri.TryCreate(endpoint.Text.Trim(), UriKind.Absolute, out uri) || uri.Scheme != "https"
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath.Trim('/') != "")
            {
                message.Text = T("填写 HTTPS 服务根地址，例如 https://api.example.com，不包含 /v1", "Enter the HTTPS service origin without /v1");
                return;
            }
            // The balance path must start with "/" after trimming and may not contain "#".
            if (schema.SelectedItem == null || !path.Text.Trim().StartsWith("/") || path.Text.Contains("#"))
            {
                message.Text = T("选择格式，并填写以 / 开头的查询路径", "Select a schema and a path beginning with /");
                return;
            }
            // A trailing slash is dropped so the path can be appended directly.
            provider.baseUrl = endpoint.Text.Trim().TrimEnd('/');
            provider.balancePath = path.Text.Trim();
            provider.kind = (string)schema.SelectedItem;
            // Invalidation comes before the refetch so any report request still running with the
            // old endpoint is discarded. The cached balance is removed so the old endpoint's value
            // is not shown.
            InvalidateReports(provider.id);
            bals.Remove(provider.id);
            SaveConfig();
            BeginFetch(provider);
            RefreshMoney();
            message.Text = T("已保存", "Saved");
        };

        AddBlock(items, Field("Base URL", endpoint));
        AddBlock(items, Field(T("余额路径", "Balance path"), path));
        AddBlock(items, Field(T("响应格式", "Response schema"), schema));
        AddBlock(items, message);
        AddBlock(items, save);
    }

    private string LedgerPath()
    {
        return System.IO.Path.Combine(ConfigDir(), "provider-spend.json");
    }

    /// <summary>
    /// Loads all ledgers from the JSON file. If there is no file but the single-ledger fields
    /// already hold values, those are moved into a "deepseek" ledger; the days dictionary is
    /// copied. A read or parse failure, or a null result, leaves an empty set. The migrated ledger
    /// is only written on the next TrackProviderSpend.
    /// </summary>
    private void LoadProviderSpend()
    {
        try
        {
            if (File.Exists(LedgerPath()))
            {
                ledgers = new JavaScriptSerializer().Deserialize<Dictionary<string, SpendLedger>>(File.ReadAllText(LedgerPath()));
            }
            else if (spendDays.Count > 0 || spendLast >= 0)
            {
                SpendLedger legacy = new SpendLedger();
                legacy.last = spendLast;
                legacy.currency = lastBalCur;
                legacy.days = new Dictionary<string, double>(spendDays);
                ledgers["deepseek"] = legacy;
            }
        }
        catch
        {
            ledgers = new Dictionary<string, SpendLedger>();
        }
        if (ledgers == null)
            ledgers = new Dictionary<string, SpendLedger>();
        ActivateProviderSpend();
    }

    /// <summary>
    /// Creates an empty ledger for a provider seen for the first time. spendDays shares the
    /// ledger's dictionary, so later changes to it show up in the mirror. Alert and animation state
    /// are reset so numbers do not roll over from the previous provider.
    /// </summary>
    private void ActivateProviderSpend()
    {
        SpendLedger ledger;
        if (!ledgers.TryGetValue(cfg.provider, out ledger))
        {
            ledger = new SpendLedger();
            ledgers[cfg.provider] = ledger;
        }
        spendDays = ledger.days;
        spendLast = ledger.last;
        lastBalCur = ledger.currency;
        balanceWarned = false;
        activeRolls.Clear();
        lastVals.Clear();
    }

    /// <summary>
    /// Spend is inferred from balance drops. With last 10.00 and value 7.50, today's bucket gains
    /// 2.50. A later value of 12 (a top-up) records nothing and just becomes the new last. The
    /// first sample after a reset only sets the baseline.
    /// </summary>
    private void TrackProviderSpend(string id, double value, string currency)
    {
        SpendLedger ledger;
        if (!ledgers.TryGetValue(id, out ledger))
        {
            ledger = new SpendLedger();
            ledgers[id] = ledger;
        }
        currency = CurrencyDisplay.Normalize(currency);
        // A currency change makes old figures incomparable, so the baseline and all day totals are
        // discarded.
        if (ledger.currency != currency)
        {
            ledger.last = -1;
            ledger.days.Clear();
            ledger.currency = currency;
        }
        if (ledger.last >= 0 && ledger.last > value)
        {
            // Spend is booked to the local day the drop is observed, not the day it occurred.
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            double spent;
            ledger.days.TryGetValue(day, out spent);
            ledger.days[day] = spent + ledger.last - value;
        }
        ledger.last = value;
        // The mirrors are updated only for the selected provider; other ledgers change only in the
        // dictionary.
        if (cfg.provider == id)
        {
            spendDays = ledger.days;
            spendLast = ledger.last;
            lastBalCur = currency;
        }
        // The whole ledger set is rewritten on every sample; a failed write is logged and the
        // in-memory values are kept.
        try
        {
            Directory.CreateDirectory(ConfigDir());
            File.WriteAllText(LedgerPath(), new JavaScriptSerializer().Serialize(ledgers));
        }
        catch
        {
            Log("spend ledger save failed");
        }
    }
}
