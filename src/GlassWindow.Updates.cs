/*
 * Handles the app's self-update and its pop-up notices, then balance-text parsing and theme/accent
 * transitions. CheckUpdates fetches a release manifest on a background thread and returns to the
 * UI thread through the Dispatcher. It caches the tag, asset URL and SHA-256 in shared fields and
 * may show a notice whose button starts StartSelfUpdate. That method downloads and verifies the
 * zip, and BeginInstallUpdate hands it to a PowerShell helper in TEMP before closing the window.
 * After relaunch, ShowUpdatedNoticeIfAny shows the changelog once per version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Window = System.Windows.Window;

internal partial class GlassWindow : Window { private static bool LooksLikeZip(string path){try{var fi=new FileInfo(path);if(!fi.Exists||fi.Length<512) return false;var b=new byte[4];using(var fs=File.OpenRead(path)){if(fs.Read(b,0,4)<4)return false;} return b[0]==0x50&&b[1]==0x4B;}catch{return false;}}
  /// <summary>
  /// The updateInstalling flag blocks a second install while one runs. With no installable asset it
  /// only opens the release page. The asset URL, tag and hash are copied into locals before the
  /// worker thread starts, so a later check that rewrites the fields can't change what this
  /// download uses.
  /// </summary>
  private void StartSelfUpdate(){ if(updateInstalling) return;
    if(string.IsNullOrEmpty(updateAssetUrl)){ if(!string.IsNullOrEmpty(updateUrl)) OpenUrl(updateUrl); else OpenUrl(RELEASES_PAGE); return; }
    updateInstalling=true; string dl=updateAssetUrl; string tag=updateTag; string expectedSha256=updateAssetSha256; SetUpdateStatus(T("正在下载更新…","Downloading update…"),null);
    new Thread(delegate(){ string zip=null; string err=null;
      // Slashes in the tag are replaced so it stays one file name; for example "v1/2" gives
      // "TokenGlass-v1_2" plus the asset extension. A file that fails the zip sniff or the SHA-256
      // check becomes an error string rather than an exception, so every failure takes the same
      // reporting path.
      try{ string tmpDir=Path.Combine(Path.GetTempPath(),"TokenGlass-update"); Directory.CreateDirectory(tmpDir); string safe=tag==null?"latest":tag.Replace("/","_").Replace("\\","_"); zip=Path.Combine(tmpDir,"TokenGlass-"+safe+UPDATE_ASSET_EXT); DownloadTo(dl,zip); if(!LooksLikeZip(zip))err="not a zip"; else if(!SiteUpdateManifest.VerifySha256(zip,expectedSha256))err="SHA-256 mismatch"; }catch(Exception ex){err=ex.Message;}
      // The result is handled on the UI thread. Each error branch clears updateInstalling so the
      // user can try again.
      Dispatcher.BeginInvoke((Action)(delegate(){ if(err!=null){ updateInstalling=false; Log("update download err "+err); SetUpdateStatus(T("下载失败,请稍后再试","Download failed, try again later"),null); return; }
        try{ BeginInstallUpdate(zip,tag);}catch(Exception ex){ updateInstalling=false; Log("update install err "+ex.Message); SetUpdateStatus(T("安装失败,请稍后再试","Install failed, try again later"),null);} }));
   }){IsBackground=true}.Start(); }

  /// <summary>
  /// The folder must contain TokenGlass.ps1 before anything is replaced, or the method throws and
  /// StartSelfUpdate reports an install failure. A file is written and deleted in the folder to
  /// test write access. If that fails, it falls back to the release page instead of launching the
  /// helper.
  /// </summary>
  private void BeginInstallUpdate(string zip,string tag){ string appDir=AppDir(); if(!File.Exists(Path.Combine(appDir,"TokenGlass.ps1"))) throw new Exception("app folder not found: "+appDir);
    // writability probe
    try{ var probe=Path.Combine(appDir,".tg-write-test"); File.WriteAllText(probe,"x"); File.Delete(probe);}catch(Exception){ updateInstalling=false; SetUpdateStatus(T("安装目录不可写,请在发布页手动下载","Install folder is read-only; download it manually"),null); OpenUrl(string.IsNullOrEmpty(updateUrl)?RELEASES_PAGE:updateUrl); return; }
    // stage the ps helper into TEMP (outside the folder it will replace)
    string helper=Path.Combine(Path.GetTempPath(),"TokenGlass-update","apply-update.ps1"); Directory.CreateDirectory(Path.GetDirectoryName(helper)); File.WriteAllText(helper,UpdateHelperScript,new UTF8Encoding(false));
    // The current process id, zip, app folder and launcher path are passed to the helper as
    // command-line parameters.
    int pid=Process.GetCurrentProcess().Id; string launcher=LauncherPath();
    // conhost is started with --headless around powershell.exe with a hidden window, and
    // CreateNoWindow needs UseShellExecute=false. The using block only releases the process
    // handle; it does not wait for the helper.
    var psi=new ProcessStartInfo{ FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"conhost.exe"),
      Arguments="--headless powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \""+helper+"\" -AppPid "+pid+" -Zip \""+zip+"\" -AppDir \""+appDir+"\" -Launcher \""+launcher+"\"",
      CreateNoWindow=true, UseShellExecute=false }; using(Process.Start(psi)){} updateInstalling=true; Log("update installing tag="+tag+" zip="+zip+" appdir="+appDir);
    // Config is saved synchronously rather than debounced, because the window closes 400 ms later.
    // The timer stops itself on its first tick, so Close runs once.
    SaveConfig(); var t=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)}; t.Tick+=delegate{t.Stop(); Close();}; t.Start(); }

  /// <summary>
  /// Whole seconds since the Unix epoch in UTC, truncated; this is the unit for
  /// cfg.lastUpdateCheck.
  /// </summary>
  private static long NowUnix(){ return (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }

  // ---- updates ----
  private static bool UpdatePlaceholder(){ return string.IsNullOrEmpty(REPO)||REPO.StartsWith("owner/",StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Turns a version string into an int array for comparison. For example, "v0.1.3Revise2" loses
  /// the "v", the 2 after "Revise" is kept as rev, and "0.1.3" splits into [0,1,3], giving
  /// [0,1,3,2]. A suffix after '-' or '+' is dropped, so "1.2.1-beta" gives [1,2,1]. A part that is
  /// not a number counts as 0, and null gives an empty array.
  /// </summary>
  private static int[] VerParts(string s){ if(s==null)return new int[0]; s=s.Trim(); if(s.Length>0&&(s[0]=='v'||s[0]=='V'))s=s.Substring(1);
    int rev=0; int rp=s.IndexOf("Revise",StringComparison.OrdinalIgnoreCase);
    if(rp>=0){ int.TryParse(s.Substring(rp+6),out rev); s=s.Substring(0,rp); }
    int cut=s.IndexOfAny(new[]{'-','+'}); if(cut>=0)s=s.Substring(0,cut);
    var parts=s.Split('.'); var nums=new int[parts.Length+(rp>=0?1:0)]; for(int i=0;i<parts.Length;i++){int n=0; int.TryParse(parts[i],out n); nums[i]=n;}
    if(rp>=0)nums[nums.Length-1]=rev; return nums; }
  /// <summary>
  /// Compares part by part and pads the shorter one with zeros. So "0.1.3Revise2" vs "0.1.3"
  /// compares [0,1,3,2] with [0,1,3,0] and returns 2 (newer), while "1.2" and "1.2.0" are equal.
  /// </summary>
  private static int VerCompare(string a,string b){ var pa=VerParts(a); var pb=VerParts(b); int n=Math.Max(pa.Length,pb.Length); for(int i=0;i<n;i++){int x=(i<pa.Length)?pa[i]:0; int y=(i<pb.Length)?pb[i]:0; if(x!=y)return x-y;} return 0; }
  /// <summary>
  /// UseShellExecute=true lets the shell open the URL in its default handler. Failures are logged
  /// and never thrown to callers.
  /// </summary>
  private static void OpenUrl(string url){ try{ Process.Start(new ProcessStartInfo{ FileName=url, UseShellExecute=true }); }catch(Exception ex){ Log("openurl "+ex.Message); } }

  /// <summary>
  /// Runs only when update checks are enabled and at least 3595 seconds, just under an hour, have
  /// passed. For example, a check at T followed by a call at T+3000 is skipped. A zero
  /// lastUpdateCheck always checks.
  /// </summary>
  private void AutoCheckUpdates(){ if(!cfg.checkUpdates) return; long now=NowUnix(); if(cfg.lastUpdateCheck>0&&(now-(long)cfg.lastUpdateCheck)<3595) return; CheckUpdates(false); }
  /// <summary>
  /// Automatic checks (manual=false) update state quietly and write status text only when a newer
  /// version is found or confirmed current. Manual checks also report checking, failure and
  /// missing-release states.
  /// </summary>
  private void CheckUpdates(bool manual){
    if(updateBusy) return;
    if(UpdatePlaceholder()){ if(manual) SetUpdateStatus(T("未配置更新地址 (见 REPO)","No update URL (set REPO)"),null); return; }
    updateBusy=true; if(manual) SetUpdateStatus(T("正在检查…","Checking…"),null);
    new Thread(delegate(){
      string tag=null,url=RELEASES_PAGE,assetUrl=null,assetName=null,assetSha256=null; bool notFound=false,failed=false;
      // The manifest gives the version name, download URL and hash, and the asset name is the last
      // segment of the URL path. The url local is never reassigned, so the notice link is always
      // RELEASES_PAGE.
      try{ var json=HttpGet(RELEASES_API,null); var m=SiteUpdateManifest.Parse(json); tag=m.VersionName; assetUrl=m.DownloadUrl; assetSha256=m.Sha256; assetName=Path.GetFileName(new Uri(assetUrl).AbsolutePath);
      }catch(WebException wex){ var resp=wex.Response as HttpWebResponse; if(resp!=null&&resp.StatusCode==HttpStatusCode.NotFound)notFound=true; else { failed=true; Log("update check err "+wex.Message); } }
      catch(Exception ex){ failed=true; Log("update check err "+ex.Message); }
      Dispatcher.BeginInvoke((Action)(delegate(){
        // The check time is stamped even when the check failed, so automatic checks keep the
        // hourly pace after errors too.
        updateBusy=false; cfg.lastUpdateCheck=NowUnix(); SaveConfigDebounced();
        if(failed){ if(manual)SetUpdateStatus(T("检查失败,请稍后再试","Check failed, try again later"),null); return; }
        // A 404 means no release exists, so any cached update from an earlier check is cleared and
        // the install button won't offer a stale asset.
        if(notFound){ updateTag=null;updateAssetUrl=null;updateAssetSha256=null; if(manual)SetUpdateStatus(T("还没有已发布的版本","No releases published yet"),null); return; }
        if(string.IsNullOrEmpty(tag)){ if(manual)SetUpdateStatus(T("没有找到版本信息","No release info"),null); return; }
        // A newer tag fills the cached fields that StartSelfUpdate reads. AutoCheckUpdates runs
        // only with checkUpdates on, so the notice comes back on every hourly check that still
        // finds the newer version.
        if(VerCompare(tag,VERSION)>0){ updateTag=tag; updateAssetUrl=assetUrl; updateAssetName=assetName; updateAssetSha256=assetSha256; Log("update available "+tag+" asset="+(assetName==null?"none":assetName)); SetUpdateStatus(T("发现新版本 ","New version ")+tag,string.IsNullOrEmpty(url)?RELEASES_PAGE:url); if(cfg.checkUpdates||manual) ShowUpdateNotice(tag,url); }
        else { updateTag=null;updateAssetUrl=null;updateAssetSha256=null; Log("update up-to-date "+tag); SetUpdateStatus(T("已是最新版本 ","Up to date ")+VERSION,null); }
      }));
    }){IsBackground=true}.Start();
  }
  /// <summary>
  /// Status text and link are kept in fields even when updateLine doesn't exist yet. The link is
  /// what StartSelfUpdate opens when there is no asset.
  /// </summary>
  private void SetUpdateStatus(string text,string url){ updateStatus=text; updateUrl=url; if(updateLine!=null)updateLine.Text=text; }

  // post-update card: name of the newest old/backup-* marker this instance was launched from
  private string LastBackupMarker(){ try{ var oldDir=Path.Combine(AppDir(),"old"); if(!Directory.Exists(oldDir))return ""; string best=""; foreach(var d in Directory.GetDirectories(oldDir,"backup-*")){ string nm=Path.GetFileName(d); if(string.CompareOrdinal(nm,best)>0)best=nm; } return best; }catch{ return ""; } }
  // changelog text per VERSION (kept here so every release can fill its own entry)
  private string ChangelogFor(string ver){ string v=(ver==null)?"":ver.TrimStart('v','V');
    // Revision versions are matched without regard to case after any leading v/V is removed. Plain
    // versions below are matched exactly.
    if(string.Equals(v,"0.1.3Revise2",StringComparison.OrdinalIgnoreCase)) return T("本次修订合并重复标题栏，收敛玻璃表面与边框，重做总览层级；模型列表与分析图表改进了信息密度和窄窗口适配。","This revision merges the duplicate headers, reduces surface and border clutter, reshapes the overview hierarchy, and improves model-list density and narrow-window chart layout.");
    if(string.Equals(v,"0.1.3Revise1",StringComparison.OrdinalIgnoreCase)) return T("本次修订重新整理总览信息层级与窄窗口布局，改进浅色图表、键盘操作、页面滚动记忆和动效速度联动。","This revision improves the overview hierarchy and compact layout, light-theme chart contrast, keyboard controls, scroll restoration and animation-speed integration.");
    if(string.Equals(v,"0.1.2Revise4",StringComparison.OrdinalIgnoreCase)) return T("本次修订加入组件与主窗口连续展开/收起过渡，并整理应用侧栏和品牌层级。","This revision adds a continuous widget-to-window transition and refines the app sidebar and brand hierarchy.");
    if(string.Equals(v,"0.1.2Revise3",StringComparison.OrdinalIgnoreCase)) return T("本次修订降低小组件渲染开销，按需加载主界面，并在返回小组件时释放主界面。","This revision lowers widget rendering overhead and loads and releases the main window on demand.");
    if(v=="0.1.2") return T("- 新增任务栏旁小组件\n- 优化滚动与窗口过渡\n- 新增 CSV/JSON 报表导出、模型搜索排序、月度预算和月底预测\n- 统一总览、分析与设置的视觉样式","- Added a taskbar-docked widget\n- Improved scrolling and window transitions\n- Added CSV/JSON exports, model search and sorting, monthly budgets and projections\n- Unified the overview, analysis and settings visual styles");
    if(v=="1.2.1") return T("本次 1.2.1 版本修复了换电脑后不显示用量的问题，并新增帧率选项\n- 修复：其他电脑上只显示余额、不显示用量数据\n- 修复：WSL 发行版名不再写死，自动识别\n- 修复：无法读取数据时给出具体原因\n- 新增：帧率选项（15-60 fps，默认 30）\n- 新增：每小时检查一次更新，有新版本会持续提醒\n- 含 1.2 更新完成提示与 1.1 全部修复","v1.2.1 fixes missing usage data on other machines and adds a frame-rate option\n- Fixed: only the balance showed, no usage data, on other PCs\n- Fixed: the WSL distro name is discovered, not hardcoded\n- Fixed: a clear reason when usage data cannot be read\n- New: frame rate option (15-60 fps, default 30)\n- New: update check runs hourly and keeps reminding you\n- Includes the 1.2 post-update card and every 1.1 fix");
    if(v=="1.2") return T("本次 1.2 版本新增「更新完成提示」，并包含 1.1 的全部修复\n- 新增：更新完成后显示本次更新日志\n- 提高整体稳定性\n- 降低了内存占用\n- 对集成显卡进行了优化\n- 修复字体变糊问题\n- 修复休眠后卡死问题\n- 修复不能被搜索到的问题\n- 修复了默认省电的问题\n- 修复了不会开机自启的问题","v1.2 adds a post-update changelog card and includes every v1.1 fix\n- New: show what changed after an update\n- Better overall stability\n- Lower memory use\n- Optimised for integrated GPUs\n- Fixed blurry text\n- Fixed a freeze after resuming from sleep\n- Fixed the widget not being searchable\n- Fixed power saving being on by default\n- Fixed autostart not being installed");
    if(v=="1.1") return T("本次 1.1 版本修复了多个核心痛点问题，推荐您进行更新\n- 提高整体稳定性\n- 降低了内存占用\n- 对集成显卡进行了优化\n- 修复字体变糊问题\n- 修复休眠后卡死问题\n- 修复不能被搜索到的问题\n- 修复了默认省电的问题\n- 修复了不会开机自启的问题","v1.1 fixes several core problems; updating is recommended\n- Better overall stability\n- Lower memory use\n- Optimised for integrated GPUs\n- Fixed blurry text\n- Fixed a freeze after resuming from sleep\n- Fixed the widget not being searchable\n- Fixed power saving being on by default\n- Fixed autostart not being installed");
    // An unknown version gives an empty string, and the caller then shows a generic "Update
    // complete" body.
    return ""; }
  // show after the app relaunches from the new version (gated by cfg.updateDoneSeen so it appears once per new version)
  private void ShowUpdatedNoticeIfAny(){ string marker=LastBackupMarker(); if(marker=="")return; if(cfg.updateDoneSeen==VERSION)return; cfg.updateDoneSeen=VERSION; SaveConfigDebounced();
    // updateDoneSeen was set and a save queued before the notice is built. So the card shows only
    // when an old/backup-* folder exists and this VERSION hasn't been seen yet, and it won't show
    // again for the same version.
    string body=ChangelogFor(VERSION);
    // keepSec is 0 here, so the timer is not started and the card stays until a button is clicked.
    // The last argument labels the dismiss button.
    ShowNotice(T("已更新到 ","Updated to ")+VERSION, string.IsNullOrEmpty(body)?T("更新已完成","Update complete"):body,
      T("更新日志","Release notes"), RELEASES_PAGE, false, null, 0, T("知道了","Got it"));
    Log("updated notice shown "+VERSION+" marker="+marker); }
  /// <summary>
  /// Whether any asset URL is cached decides if the action button installs in place
  /// (selfUpdate=true) or only opens the page. DismissUpdateNotice replaces the default hide after
  /// the action click.
  /// </summary>
  private void ShowUpdateNotice(string tag,string url){ bool canInstall=!string.IsNullOrEmpty(updateAssetUrl);
    ShowNotice(T("发现新版本 ","New version ")+tag, T("当前 ","Current ")+VERSION,
      canInstall?T("前往更新","Update now"):T("前往下载","Get it"), string.IsNullOrEmpty(url)?RELEASES_PAGE:url, canInstall,
      delegate{ DismissUpdateNotice(tag); }, 15);
    Log("update notice shown "+tag+(canInstall?" (installable)":" (page only)")); }
  /// <summary>
  /// No action label is passed, so the only button is the dismiss one, labelled "Got it".
  /// </summary>
  private void ShowBalanceNotice(){
    ShowNotice(T("余额不足","Low balance"), balanceText,
      null, null, false, null, 15);
    Log("balance notice shown "+balanceText); }
  /// <summary>
  /// Rebuilds the shared popup's contents on each call, so a new notice replaces the current one.
  /// It does nothing if the popup or its stack hasn't been created. The colours follow the
  /// effective theme: a near-opaque white card in light mode and a dark card otherwise.
  /// </summary>
  private void ShowNotice(string title,string sub,string actionLabel,string actionTarget,bool selfUpdate,Action afterAction,int keepSec=15,string laterLabel=null){
    if(updateTip==null||updateTipStack==null) return;
    bool lightTip=EffectiveTheme()=="light";
    updateTipBorder.Background=new SolidColorBrush(lightTip?Color.FromArgb(244,255,255,255):Color.FromArgb(244,22,26,36));
    updateTipBorder.BorderBrush=new SolidColorBrush(lightTip?Color.FromArgb(60,0,0,0):Color.FromArgb(70,255,255,255));
    Color tipTitle=lightTip?Color.FromRgb(0x1A,0x1D,0x24):Colors.White, tipMuted=lightTip?Color.FromRgb(0x66,0x6C,0x78):Color.FromArgb(180,255,255,255);
    updateTipStack.Children.Clear();
    updateTipStack.Children.Add(TB(title,12.5,new SolidColorBrush(tipTitle)));
    // The subtitle wraps at 232 px so long changelog bodies grow downward instead of widening the
    // card.
    if(!string.IsNullOrEmpty(sub)){ var s=TB(sub,10.5,new SolidColorBrush(tipMuted)); s.Margin=new Thickness(0,3,0,9); s.TextWrapping=TextWrapping.Wrap; s.MaxWidth=232; updateTipStack.Children.Add(s); }
    var btns=new StackPanel{Orientation=Orientation.Horizontal};
    if(!string.IsNullOrEmpty(actionLabel)){ var go=TB(actionLabel,11.5,new SolidColorBrush(accentColor)); go.Cursor=Cursors.Hand;
      // On click, selfUpdate takes priority over opening actionTarget. A supplied afterAction
      // takes the place of the default hide.
      go.MouseLeftButtonUp+=delegate{ if(selfUpdate)StartSelfUpdate(); else if(!string.IsNullOrEmpty(actionTarget))OpenUrl(actionTarget); if(afterAction!=null)afterAction(); else HideUpdateNotice(); }; btns.Children.Add(go); }
    // The dismiss label is laterLabel if given. Otherwise it is "Got it" when there is no action
    // button and "Later" when there is one.
    var later=TB(string.IsNullOrEmpty(laterLabel)?(string.IsNullOrEmpty(actionLabel)?T("知道了","Got it"):T("稍后","Later")):laterLabel,11.5,new SolidColorBrush(tipMuted));
    later.Cursor=Cursors.Hand; if(!string.IsNullOrEmpty(actionLabel))later.Margin=new Thickness(16,0,0,0);
    later.MouseLeftButtonUp+=delegate{HideUpdateNotice();}; btns.Children.Add(later);
    updateTipStack.Children.Add(btns);
    UpdateNoticeAnimate(); updateTip.IsOpen=true;
    // The timer is stopped first so a countdown from an earlier notice doesn't carry over to this
    // one.
    updateTipTimer.Stop(); updateTipTimer.Interval=TimeSpan.FromSeconds(keepSec>0?keepSec:15); if(keepSec>0)updateTipTimer.Start(); } // keepSec<=0 = stay until clicked
  /// <summary>
  /// Only logs and hides; the cached update fields stay set, so the next check shows the notice
  /// again.
  /// </summary>
  private void DismissUpdateNotice(string tag){ Log("update notice dismissed "+tag+" (re-shows on next check)"); HideUpdateNotice(); }
  private void HideUpdateNotice(){ if(updateTipTimer!=null)updateTipTimer.Stop(); if(updateTip!=null)updateTip.IsOpen=false; }
  /// <summary>
  /// A fresh ScaleTransform is set each time, so the scale animations start from 0.92 rather than
  /// from a transform left by an earlier show. The card fades from 0 to 1 and grows to full size
  /// over AnimMs(150).
  /// </summary>
  private void UpdateNoticeAnimate(){ updateTipBorder.RenderTransform=new ScaleTransform(1,1); updateTipBorder.Opacity=0;
    updateTipBorder.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(AnimMs(150))));
    var tr=(ScaleTransform)updateTipBorder.RenderTransform;
    tr.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(0.92,1,TimeSpan.FromMilliseconds(AnimMs(150))));
    tr.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(0.92,1,TimeSpan.FromMilliseconds(AnimMs(150)))); }

  // ---------------- balance parsing ----------------
  private Dictionary<string,object> SubObj(Dictionary<string,object> d,string k){ return (d!=null&&d.ContainsKey(k)&&d[k] is Dictionary<string,object>)?(Dictionary<string,object>)d[k]:null; }

  /// <summary>
  /// Currency conversion to the display currency happens only here, at display time, using the
  /// configured USD/CNY rate.
  /// </summary>
  private string MoneyText(string cur, double v){ return CurrencyDisplay.Format(v, cur, cfg.displayCurrency, cfg.usdCnyRate); }
  /// <summary>
  /// Reads a leading $, ¥ or € as the currency, or else the text after the last space. For example,
  /// "$1,234.50" gives 1234.5 with cur "$", and "12.3 CNY" gives 12.3 with cur "CNY". Empty or
  /// unparsable input returns 0, and cur is null for unparsable input.
  /// </summary>
  private double ParseMoneyNum(string s,out string cur){ cur=null; if(string.IsNullOrEmpty(s))return 0; s=s.Trim(); string sy=""; if(s.Length>0&&(s[0]=='$'||s[0]=='¥'||s[0]=='€')){sy=s[0].ToString();s=s.Substring(1);}
    if(sy==""){int sp=s.LastIndexOf(' ');if(sp>0){sy=s.Substring(sp+1).Trim();s=s.Substring(0,sp);}}
    s=s.Replace(",","").Trim(); double v; if(!double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out v))return 0; cur=sy; return v; }
  /// <summary>
  /// The "R" round-trip format in the invariant culture keeps the exact double. For example, 6.5
  /// becomes "6.5" followed by the normalized currency.
  /// </summary>
  private string BalMoney(string cur,double v){ return v.ToString("R",CultureInfo.InvariantCulture)+" "+CurrencyDisplay.Normalize(cur); }
  /// <summary>
  /// Each provider kind has its own JSON shape. An unknown kind or a missing field gives null
  /// rather than a zero balance.
  /// </summary>
  private string ParseBalance(string kind,string json){
    var root=(Dictionary<string,object>)js.DeserializeObject(json); if(root==null)return null;
    // text is the RAW value plus the ORIGINAL currency from the API. MoneyText() does the single
    // conversion at display time, so the label is never re-formatted and converted twice.
    if(kind=="deepseek"){ if(root.ContainsKey("balance_infos")&&(root["balance_infos"] is object[])){var arr=(object[])root["balance_infos"]; if(arr.Length>0){var b=arr[0] as Dictionary<string,object>; if(b!=null)return BalMoney(ToStr(b["currency"]),ToDbl(b["total_balance"]));}} return null; }
    if(kind=="moonshot"){ var d=SubObj(root,"data"); if(d!=null&&d.ContainsKey("available_balance"))return BalMoney("CNY",ToDbl(d["available_balance"])); return null; }
    // Checks totalBalance first, then balance, then chargeBalance, and the first key present wins.
    if(kind=="siliconflow"){ var d=SubObj(root,"data"); if(d!=null){ if(d.ContainsKey("totalBalance"))return BalMoney("CNY",ToDbl(d["totalBalance"])); if(d.ContainsKey("balance"))return BalMoney("CNY",ToDbl(d["balance"])); if(d.ContainsKey("chargeBalance"))return BalMoney("CNY",ToDbl(d["chargeBalance"])); } return null; }
    // The balance is credits minus usage. For example, total_credits 10 and total_usage 3.5 give
    // "6.5 USD".
    if(kind=="openrouter"){ var d=SubObj(root,"data"); if(d!=null){ if(d.ContainsKey("total_credits")||d.ContainsKey("total_usage"))return BalMoney("USD",ToDbl(d["total_credits"])-ToDbl(d["total_usage"])); } return null; }
    return null; }
  /// <summary>
  /// The checks run in order: no provider, billing-API kinds, providers with no API, missing key,
  /// still loading ("…"), and offline or empty text. A NaN amount shows the raw text; anything else
  /// goes through MoneyText for conversion.
  /// </summary>
  private string RowBalText(ProviderCfg p){ if(p==null)return "—"; if(p!=null&&BillingApi.Supports(p.kind))return T("无公开余额接口","No public balance endpoint"); if(IsNoApi(p))return T("该服务商不支持余额查询","Balance not available for this provider"); if(string.IsNullOrEmpty(p.key))return "—"; BalInfo bi=Bal(p.id); if(!bi.loaded)return "…"; if(bi.offline||string.IsNullOrEmpty(bi.text))return "—"; if(double.IsNaN(bi.num))return bi.text; return MoneyText(bi.cur,bi.num); }

  // ---------------- settings panel ----------------
  // animate theme switch: smooth opacity transition
  private void AnimateThemeChange(){
    // With no layers element to animate, the theme is applied at once.
    if(layers==null){ ApplyTheme(); AppApplyPersonalization(true); Rebuild(); RefreshPanelInPlace(); return; }
    // AnimMs(1000) sets the total length: 40% fading down to 0.55 opacity and 60% fading back. The
    // theme is swapped at the dimmest point, so the rebuild happens while the content is faded.
    double H=AnimMs(1000);
    var ease=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut};
    var fadeOut=new System.Windows.Media.Animation.DoubleAnimation(1,0.55,TimeSpan.FromMilliseconds(H*0.4)){EasingFunction=ease};
    fadeOut.Completed+=delegate{
      ApplyTheme(); AppApplyPersonalization(true); Rebuild(); RefreshPanelInPlace();
      var fadeIn=new System.Windows.Media.Animation.DoubleAnimation(0.55,1,TimeSpan.FromMilliseconds(H*0.6)){EasingFunction=ease};
      // Removing the animation with null releases its hold on Opacity, so the local value of 1
      // takes effect.
      fadeIn.Completed+=delegate{ layers.BeginAnimation(UIElement.OpacityProperty,null); layers.Opacity=1; };
      layers.BeginAnimation(UIElement.OpacityProperty,fadeIn);
    };
    layers.BeginAnimation(UIElement.OpacityProperty,fadeOut);
  }
  // animate accent color switch in settings-panel: subtle flash
  private void AnimateAccentChange(){
    // Same sequence as the theme change, but shorter and lighter: AnimMs(620), split 45/55,
    // dipping only to 0.72.
    if(layers==null){ ApplyTheme(); AppApplyPersonalization(true); Rebuild(); RefreshPanelInPlace(); return; }
    double H=AnimMs(620);
    var ease=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut};
    var fadeOut=new System.Windows.Media.Animation.DoubleAnimation(1,0.72,TimeSpan.FromMilliseconds(H*0.45)){EasingFunction=ease};
    fadeOut.Completed+=delegate{
      ApplyTheme(); AppApplyPersonalization(true); Rebuild(); RefreshPanelInPlace();
      var fadeIn=new System.Windows.Media.Animation.DoubleAnimation(0.72,1,TimeSpan.FromMilliseconds(H*0.55)){EasingFunction=ease};
      fadeIn.Completed+=delegate{ layers.BeginAnimation(UIElement.OpacityProperty,null); layers.Opacity=1; };
      layers.BeginAnimation(UIElement.OpacityProperty,fadeIn);
    };
    layers.BeginAnimation(UIElement.OpacityProperty,fadeOut);
  }
  // refresh settings panel content in-place without full window reopen
  private void RefreshPanelInPlace(){
    // Only rebuilds when the widget's own settings are open; the app window rebuilds its settings
    // page itself (AppApplyPersonalization). suppressStagger stops the entry animation from
    // replaying during the rebuild.
    if(!settingsOpen||appSettingsMode) return; suppressStagger=true;
    // suppressStagger is cleared right after the build, so later normal opens still animate their
    // entries.
    BuildSettingsPanel(); suppressStagger=false;
    // The rebuilt panel is set visible at full opacity with no transform, so it appears as an
    // already-open panel.
    if(settingsPanel!=null){settingsPanel.Visibility=Visibility.Visible;settingsPanel.Opacity=1;settingsPanel.RenderTransform=null;}
    RepaintSoon(); }
  /// <summary>
  /// After ApplyTheme, the caption, number, cost and balance texts get the new brushes. Each one is
  /// null-checked because these elements may not exist yet.
  /// </summary>
  private void ApplyThemeUpdatingText(){ ApplyTheme(); if(tCaption!=null)tCaption.Foreground=brushSecondary; if(tNumber!=null)tNumber.Foreground=accentBrush; if(tCost!=null)tCost.Foreground=brushSecondary; if(tBalance!=null)tBalance.Foreground=brushSecondary; }
}
