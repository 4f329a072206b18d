/*
 * Builds the window's content grid in one of two layouts and keeps its labels current. The
 * horizontal bar layout is built by BuildBar and the vertical side layout by BuildSide;
 * cfg.density decides which labels, chart and segment controls exist. UpdateUI then fills
 * whichever label fields are non-null, so it must run after a build. Numeric changes are animated
 * with a cubic ease-out: the main token count on its own timer and roll fields, and every other
 * label through per-slot LabelRoll entries on a shared 16 ms timer. Both paths jump straight to
 * the target value when perfSmooth is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TokenGlass;

partial class GlassWindow : Window {
    // 数字/标签逐位滚动：原值与插值参数
    private class LabelRoll {
        /// <summary>
        /// Key into lastVals and activeRolls; at most one running roll exists per slot, because a
        /// new roll removes any older roll with the same slot.
        /// </summary>
        public string slot;
        public TextBlock tb;
        /// <summary>
        /// Parallel arrays of equal length; render receives an array of that same length holding
        /// the interpolated values.
        /// </summary>
        public double[] from,to;
        public Func<double[],string> render;
        /// <summary>
        /// Roll duration in milliseconds, taken from AnimMs(520) and never below 80.
        /// </summary>
        public double dur;
        public DateTime start;
    }

    /// <summary>
    /// Lays out one row of columns: caption, number with cost, models/balance, chart, segment
    /// controls and buttons. The models/balance column and the chart column share the leftover
    /// width as stars. The taskbar widget gets five columns instead of six, because it drops the
    /// segment column.
    /// </summary>
    void BuildBar(){
        Grid root=contentGrid;
        bool tw=IsTaskbarWidget();
        bool det=cfg.density=="detailed";
        root.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});   // 说明
        root.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});   // 数字(含成本)
        root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); // 模型/余额
        root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); // 折线图
        // Without this column the button row moves from column 5 to column 4 (see the last line of
        // this method).
        if(!tw) root.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); // 表单分段
        root.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto}); // 按钮区
        // col0
        var col0=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        tCaption=TB(T("今日 Tokens 用量","Today Tokens"),13,brushSecondary);
        col0.Children.Add(tCaption);
        offlineDot=MakeOfflineDot();
        col0.Children.Add(offlineDot);
        Grid.SetColumn(col0,0); root.Children.Add(col0);
        // col1 数字
        var col1=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(16,0,14,0)};
        numBaseSize=23; // 设计封顶的数字字号；装不下时 FitNumber 往下缩
        tNumber=TB(FmtNum(ActiveUsage().tokens),numBaseSize,accentBrush);
        tNumber.FontWeight=FontWeights.SemiBold;
        col1.Children.Add(tNumber);
        // Cost is only built outside simple density; UpdateUI checks tCost for null before writing
        // to it.
        if(cfg.density!="simple"){
            tCost=TB("$0.00",13.5,brushSecondary);
            tCost.VerticalAlignment=VerticalAlignment.Center;
            tCost.Margin=new Thickness(10,0,0,0);
            col1.Children.Add(tCost);
        }
        Grid.SetColumn(col1,1); root.Children.Add(col1);
        // col2 二行：模型 / 余额
        var col2=new Grid();
        col2.VerticalAlignment=VerticalAlignment.Center;
        col2.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        col2.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // In detailed density the models line takes the star column and the balance moves right
        // into the auto column. Otherwise the balance sits alone in column 0 with a larger font.
        if(det){
            tModels=TB("",11.5,brushSecondary);
            tModels.TextTrimming=TextTrimming.CharacterEllipsis;
            tModels.VerticalAlignment=VerticalAlignment.Center;
            Grid.SetColumn(tModels,0); col2.Children.Add(tModels);
        }
        tBalance=TB(T("余额 ","Balance ")+"—",det?11.5:13,brushSecondary);
        tBalance.VerticalAlignment=VerticalAlignment.Center;
        if(det) tBalance.Margin=new Thickness(14,0,0,0);
        Grid.SetColumn(tBalance,det?1:0); col2.Children.Add(tBalance);
        Grid.SetColumn(col2,2); root.Children.Add(col2);
        // col3 折线图
        if(cfg.density!="simple"){
            chart=new HourChart();
            chart.Height=26;
            chart.Margin=new Thickness(10,0,10,0);
            chart.VerticalAlignment=VerticalAlignment.Center;
            chart.BarEnter+=OnBarEnter;
            chart.BarLeave+=OnBarLeave;
            Grid.SetColumn(chart,3); root.Children.Add(chart);
        }
        // 表单分段 / 样式分段 / 时间分段（任务栏小组件隐藏分段行）
        if(!tw){
            var seg=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,0,4,0)};
            var form=(FrameworkElement)MakeFormSeg(false,false); form.Width=124; seg.Children.Add(form);
            var dens=(FrameworkElement)MakeDensitySeg(false,false); dens.Width=124; dens.Margin=new Thickness(8,0,0,0); seg.Children.Add(dens);
            var prd=(FrameworkElement)MakePeriodSeg(false,false); prd.Width=96; prd.Margin=new Thickness(8,0,0,0); seg.Children.Add(prd);
            Grid.SetColumn(seg,4); root.Children.Add(seg);
        }
        // 按钮
        var btns=MakeButtonRow(true);
        // The column index must match the count added above: 4 for the taskbar widget, 5
        // otherwise.
        Grid.SetColumn(btns,tw?4:5); root.Children.Add(btns);
    }

    /// <summary>
    /// Stacks the content vertically in rows. There are three fixed auto rows, a star row for the
    /// chart unless density is simple, an auto row for token details in detailed density, and then
    /// segments and buttons. nextRow tracks the optional rows so that segments and buttons land
    /// right after them. Simple gives five rows (segments at 3, buttons at 4). Detailed gives seven
    /// (chart 3, details 4, segments 5, buttons 6). Any other density gives six (chart 3, segments
    /// 4, buttons 5).
    /// </summary>
    void BuildSide(){
        Grid root=contentGrid;
        bool simple=cfg.density=="simple";
        bool det=cfg.density=="detailed";
        for(int i=0;i<3;i++) root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        if(!simple) root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        if(det) root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // row0
        var r0=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};
        tCaption=TB(T("今日用量","Today"),12,brushSecondary);
        tCaption.TextAlignment=TextAlignment.Center;
        tCaption.TextWrapping=TextWrapping.Wrap;
        r0.Children.Add(tCaption);
        offlineDot=MakeOfflineDot();
        offlineDot.HorizontalAlignment=HorizontalAlignment.Center;
        offlineDot.Margin=new Thickness(0,7,0,0);
        r0.Children.Add(offlineDot);
        Grid.SetRow(r0,0); root.Children.Add(r0);
        // row1 数字
        var r1=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,11,0,0)};
        numBaseSize=simple?28:25;
        tNumber=TB(FmtNum(ActiveUsage().tokens),numBaseSize,accentBrush);
        tNumber.FontWeight=FontWeights.SemiBold;
        tNumber.TextAlignment=TextAlignment.Center;
        r1.Children.Add(tNumber);
        Grid.SetRow(r1,1); root.Children.Add(r1);
        // row2 余额（+成本）
        var r2=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,5,0,0)};
        tBalance=TB(T("余额 ","Balance ")+"—",simple?11.5:11,brushSecondary);
        tBalance.TextAlignment=TextAlignment.Center;
        tBalance.TextWrapping=TextWrapping.Wrap;
        // Simple shows only the balance; the other densities put the cost above it and push the
        // balance down 4 units.
        if(simple){ r2.Children.Add(tBalance); }
        else{
            tCost=TB("$0.00",12,brushSecondary); tCost.TextAlignment=TextAlignment.Center;
            r2.Children.Add(tCost);
            tBalance.Margin=new Thickness(0,4,0,0);
            r2.Children.Add(tBalance);
        }
        Grid.SetRow(r2,2); root.Children.Add(r2);
        // 图表（填充剩余高度）
        int nextRow=3;
        if(!simple){
            chart=new HourChart();
            chart.Vertical=true;
            chart.Width=58;
            chart.HorizontalAlignment=HorizontalAlignment.Center;
            chart.Margin=new Thickness(0,12,0,10);
            // The chart fills a star row whose height depends on the window, so clipping keeps its
            // drawing inside that row.
            chart.ClipToBounds=true;
            chart.BarEnter+=OnBarEnter;
            chart.BarLeave+=OnBarLeave;
            Grid.SetRow(chart,nextRow); root.Children.Add(chart);
            nextRow++;
        }
        // 明细行（detailed）
        if(det){
            var details=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,0,0,8)};
            tInput=TB("",10.5,brushSecondary);
            tOutput=TB("",10.5,brushSecondary);
            tCacheRead=TB("",10.5,brushSecondary);
            tMsgs=TB("",10.5,brushSecondary);
            details.Children.Add(tInput);
            details.Children.Add(tOutput);
            details.Children.Add(tCacheRead);
            details.Children.Add(tMsgs);
            Grid.SetRow(details,nextRow); root.Children.Add(details);
            nextRow++;
        }
        // 表单 / 样式 / 时间 segments
        var segs=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,6)};
        // Only the form segment appears by default; detailed density adds the density and period
        // segments beneath it.
        var form=(FrameworkElement)MakeFormSeg(false,true); form.Height=96; segs.Children.Add(form);
        if(det){
            var dens=(FrameworkElement)MakeDensitySeg(false,true); dens.Margin=new Thickness(0,8,0,0); dens.Height=84; segs.Children.Add(dens);
            var prd=(FrameworkElement)MakePeriodSeg(false,true); prd.Margin=new Thickness(0,8,0,0); prd.Height=84; segs.Children.Add(prd);
        }
        Grid.SetRow(segs,nextRow); root.Children.Add(segs); nextRow++;
        // 按钮
        var btns=MakeButtonRow(false);
        btns.HorizontalAlignment=HorizontalAlignment.Center;
        Grid.SetRow(btns,nextRow); root.Children.Add(btns);
    }

    /// <summary>
    /// Diagonal gradient running from accentColor at the top-left to lavenderColor at the
    /// bottom-right.
    /// </summary>
    Brush AccentGradient(){
        var g=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,1)};
        g.GradientStops.Add(new GradientStop(accentColor,0));
        g.GradientStops.Add(new GradientStop(lavenderColor,1));
        return g;
    }

    /// <summary>
    /// Refreshes every label from the current stats and does nothing until stats exists. The order
    /// matters: offline state, main number, cost, caption and balance are set first. If app usage
    /// is unavailable, the detail labels are dashed and the method stops. Otherwise the remaining
    /// labels are filled by layout: side-detailed, bar/taskbar-detailed, or the per-row fallback.
    /// </summary>
    void UpdateUI(){
        if(stats==null) return;
        UpdateTrayText();
        // In auto mode the dot shows online only when a provider usage source has a report whose
        // usageOk is true; in other modes it follows stats.ok.
        if(cfg.usageSource=="auto")
            offline=!IsProviderUsageSource() || ActiveReport()==null || !ActiveReport().usageOk;
        else
            offline=(stats==null || !stats.ok);
        if(offlineDot!=null){
            offlineDot.Fill = offline
                ? new SolidColorBrush(Color.FromArgb(230,250,120,90))
                : new SolidColorBrush(Color.FromArgb(200,90,200,120));
            // Offline pulses opacity between 0.35 and 1.0, taking 700 ms each way, forever.
            if(offline){
                var a=new DoubleAnimation(0.35,1.0,TimeSpan.FromMilliseconds(700)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever};
                offlineDot.BeginAnimation(OpacityProperty,a);
            } else {
                // Passing null removes the running pulse; opacity is then set to 1 so the dot is
                // fully shown.
                offlineDot.BeginAnimation(OpacityProperty,null); offlineDot.Opacity=1.0;
            }
        }
        if(tNumber!=null){
            long nv=ActiveUsage().tokens;
            // Setting shownTokens to -1 marks the number as blank, so the next available value is
            // written directly by SetNumberLabel rather than rolled up from -1.
            if(!AppUsageAvailable()){ tNumber.Text="—"; shownTokens=-1; }
            else if(shownTokens<0) SetNumberLabel(nv);
            else AnimateTokensTo(nv);
        }
        if(tCost!=null){
            // With a provider usage source the cost text comes ready-made; otherwise the period
            // spend is rolled and formatted with the currency in lastBalCur.
            if(IsProviderUsageSource()) tCost.Text=DisplaySpend();
            else RollText("cost",tCost,new[]{PeriodSpend()},
                a=>MoneyText(lastBalCur,a[0]));
        }
        if(tCaption!=null) tCaption.Text=PeriodCaption();
        if(tBalance!=null){
            if(IsProviderUsageSource())
                tBalance.Text=T("余额不提供 · 组织用量","Balance unavailable · organization usage");
            else if(balanceOffline || string.IsNullOrEmpty(balanceText)){
                // 侧边栏（非简洁版）未取到余额时保持空白
                if(IsSide()&&cfg.density!="simple") tBalance.Text="";
                else tBalance.Text=T("余额 ","Balance ")+"—";
            } else {
                double bv=balanceNum;
                var cur=balanceCur;
                // Rolling needs both a number and a currency; if either is missing, the raw
                // balanceText is shown as is.
                if(!double.IsNaN(bv) && !string.IsNullOrEmpty(cur))
                    RollText("bal",tBalance,new[]{bv},a=>T("余额 ","Balance ")+MoneyText(cur,a[0]));
                else tBalance.Text=balanceText;
            }
        }
        if(!AppUsageAvailable()){
            // The list includes tCacheWrite and tModels, which none of the layouts here build; the
            // null check skips them.
            foreach(var e in new[]{tInput,tOutput,tCacheRead,tCacheWrite,tMsgs,tModels}) if(e!=null) e.Text="—";
            return;
        }
        // The side detailed layout has a single cache label, so read and write are added together
        // under the slot "scache".
        if(IsSide() && cfg.density=="detailed"){
            var u=ActiveUsage();
            if(!AppHasTokenBreakdown()){
                if(tInput!=null) tInput.Text=T("输入 —","In —");
                if(tOutput!=null) tOutput.Text=T("输出 —","Out —");
                if(tCacheRead!=null) tCacheRead.Text=T("缓存 —","Cache —");
            } else {
                RollText("in",tInput,new[]{(double)u.input},a=>T("输入 ","In ")+FmtNum((long)Math.Round(a[0])));
                RollText("out",tOutput,new[]{(double)u.output},a=>T("输出 ","Out ")+FmtNum((long)Math.Round(a[0])));
                RollText("scache",tCacheRead,new[]{(double)u.cacheRead+u.cacheWrite},a=>T("缓存 ","Cache ")+FmtNum((long)Math.Round(a[0])));
            }
            RollText("msgs",tMsgs,new[]{(double)u.msgs},a=>T("消息 ","Msgs ")+(long)Math.Round(a[0]));
            return;
        }
        if(IsBar() || IsTaskbarWidget()){
            if(cfg.density=="detailed"){
                var u=ActiveUsage();
                // All five values roll together in the single "models" slot. A five-element array
                // means one LabelRoll animates the whole line, and a change in any value restarts
                // it. Without a token breakdown, dashes replace the token parts, while the message
                // count is still shown.
                RollText("models",tModels,new[]{(double)u.input,(double)u.output,(double)u.cacheRead,(double)u.cacheWrite,(double)u.msgs},
                    a=>T("输入 ","In ")+(AppHasTokenBreakdown()?FmtNum((long)Math.Round(a[0])):"—")
                    +T("   ·   输出 ","   ·   Out ")+(AppHasTokenBreakdown()?FmtNum((long)Math.Round(a[1])):"—")
                    +T("   ·   缓存读 ","   ·   Cache r ")+(AppHasTokenBreakdown()?FmtNum((long)Math.Round(a[2])):"—")
                    +T("   ·   缓存写 ","   ·   Cache w ")+(AppHasTokenBreakdown()?FmtNum((long)Math.Round(a[3])):"—")
                    +T("   ·   消息 ","   ·   Msgs ")+(long)Math.Round(a[4]));
                return;
            }
        }
        // Fallback for all other layouts. Each row rolls its own slot and, when a progress bar
        // exists, shows that value's share of total tokens.
        if(tInput!=null) SetRow("in",tInput,pInput,ActiveUsage().input);
        if(tOutput!=null) SetRow("out",tOutput,pOutput,ActiveUsage().output);
        if(tCacheRead!=null) SetRow("cr",tCacheRead,pCacheRead,ActiveUsage().cacheRead);
        if(tCacheWrite!=null) SetRow("cw",tCacheWrite,pCacheWrite,ActiveUsage().cacheWrite);
        if(tMsgs!=null) RollText("msgs",tMsgs,new[]{(double)ActiveUsage().msgs},
            a=>T("消息 ","Msgs ")+(long)Math.Round(a[0])+T(" 条",""));
    }

    // 文案从左侧滑入并淡入
    void SlideInFromLeft(TextBlock tb,double fromX){
        if(tb==null) return;
        var tt=new TranslateTransform(fromX,0);
        tb.RenderTransform=tt;
        double ms=AnimMs(260);
        var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        tb.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(ms)){EasingFunction=ease});
        tt.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(fromX,0,TimeSpan.FromMilliseconds(ms)){EasingFunction=ease});
    }
    void AnimateDensityText(){
        SlideInFromLeft(tCaption,-16);
        SlideInFromLeft(tBalance,-16);
        SlideInFromLeft(tMsgs,-16);
        SlideInFromLeft(tModels,-16);
    }
    void AnimateContentIn(){
        SlideInFromLeft(tCaption,-14);
        if(chart!=null) chart.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(AnimMs(260))){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
    }

    /// <summary>
    /// Shows a value with no animation and records it as the shown value. It also clears any
    /// MinWidth that AnimateTokensTo pinned for a roll.
    /// </summary>
    void SetNumberLabel(long v){
        if(tNumber==null) return;
        shownTokens=v;
        tNumber.Text=FmtNum(v);
        FitNumber();
        tNumber.MinWidth=0;
    }
    /// <summary>
    /// Before layout ActualWidth is 0, so the set Width is used instead. Space is reserved for the
    /// rest of the layout: 16 in simple side, 40 in other side layouts, 76 in the bar. FitText then
    /// shrinks from numBaseSize down to at most 10 or 14. Example: a 600-wide bar leaves 524 for
    /// the number.
    /// </summary>
    void FitNumber(){
        if(tNumber==null) return;
        double cw=ActualWidth>0?ActualWidth:Width;
        double avail;
        if(IsSide()) avail=cw-(cfg.density=="simple"?16:40);
        else avail=cw-76;
        FitText(tNumber,avail,numBaseSize,(IsSide()&&cfg.density=="simple")?10:14);
    }
    /// <summary>
    /// Sets the target text first so FitNumber can choose a font size that fits the final value. It
    /// then measures that text and pins MinWidth to it, so the label keeps one width while the
    /// digits roll. Only after that does it show the starting value. The timer is created once and
    /// reused, and a call made during a roll restarts from the current shownTokens.
    /// </summary>
    void AnimateTokensTo(long target){
        if(tNumber==null) return;
        if(perfSmooth){ shownTokens=target; tNumber.Text=FmtNum(target); tNumber.MinWidth=0; FitNumber(); return; }
        if(target==shownTokens){ tNumber.Text=FmtNum(target); tNumber.MinWidth=0; FitNumber(); return; }
        rollFrom=shownTokens; rollTo=target;
        tNumber.Text=FmtNum(target);
        FitNumber();
        tNumber.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
        tNumber.MinWidth=tNumber.DesiredSize.Width;
        tNumber.Text=FmtNum(rollFrom);
        rollStart=DateTime.UtcNow;
        rollDur=AnimMs(520); if(rollDur<80) rollDur=80;
        if(rollTimer==null){
            rollTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)};
            rollTimer.Tick+=delegate{ RollTick(); };
        }
        rollTimer.Start();
    }
    /// <summary>
    /// Progress p is elapsed time over rollDur, clamped at 1, and eased with 1-(1-p)^3. Example:
    /// rolling 1000→2000 with p=0.5 gives e=0.875 and shows 1875. At the end the timer stops and
    /// the exact target is written.
    /// </summary>
    void RollTick(){
        if(rollTimer==null||tNumber==null) return;
        double p=(DateTime.UtcNow-rollStart).TotalMilliseconds/rollDur;
        if(p>=1) p=1;
        double e=1-Math.Pow(1-p,3);
        long cur=rollFrom+(long)Math.Round((rollTo-rollFrom)*e);
        shownTokens=cur;
        tNumber.Text=FmtNum(cur);
        if(p>=1){ rollTimer.Stop(); shownTokens=rollTo; tNumber.Text=FmtNum(rollTo); }
    }

    // 任意 TextBlock 数字文案的数值滚动；slot 区分来源，render 用插值后的数值生成文案
    void RollText(string slot,TextBlock tb,double[] to,Func<double[],string> render){
        if(tb==null) return;
        if(perfSmooth){ lastVals[slot]=(double[])to.Clone(); tb.Text=render(to); return; }
        double[] from;
        if(!lastVals.TryGetValue(slot,out from) || from.Length!=to.Length){
            lastVals[slot]=(double[])to.Clone();
            tb.Text=render(to);
            return;
        }
        bool same=true;
        for(int i=0;i<to.Length;i++) if(Math.Abs(to[i]-from[i])>0.0001){ same=false; break; }
        if(same){
            for(int i=activeRolls.Count-1;i>=0;i--) if(activeRolls[i].slot==slot) activeRolls.RemoveAt(i);
            tb.Text=render(to);
            return;
        }
        for(int i=activeRolls.Count-1;i>=0;i--) if(activeRolls[i].slot==slot) activeRolls.RemoveAt(i);
        var lr=new LabelRoll{slot=slot,tb=tb,from=(double[])from.Clone(),to=(double[])to.Clone(),render=render,start=DateTime.UtcNow};
        lr.dur=AnimMs(520); if(lr.dur<80) lr.dur=80;
        activeRolls.Add(lr);
        if(labelTimer==null){
            labelTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)};
            labelTimer.Tick+=delegate{ LabelTick(); };
        }
        labelTimer.Start();
    }

    /// <summary>
    /// Walks the list backwards so finished rolls can be removed during the loop. Each frame writes
    /// the eased values into lastVals; a finished roll stores the exact target instead of the last
    /// interpolated frame. The shared timer stops once no rolls remain.
    /// </summary>
    void LabelTick(){
        if(activeRolls.Count==0){ if(labelTimer!=null) labelTimer.Stop(); return; }
        DateTime now=DateTime.UtcNow;
        for(int i=activeRolls.Count-1;i>=0;i--){
            var lr=activeRolls[i];
            double p=(now-lr.start).TotalMilliseconds/lr.dur;
            bool done=p>=1;
            double e=done?1:1-Math.Pow(1-p,3);
            var cur=new double[lr.to.Length];
            for(int j=0;j<cur.Length;j++) cur[j]=lr.from[j]+(lr.to[j]-lr.from[j])*e;
            lastVals[lr.slot]=(double[])cur.Clone();
            if(lr.tb!=null) lr.tb.Text=lr.render(cur);
            if(done){ lastVals[lr.slot]=(double[])lr.to.Clone(); activeRolls.RemoveAt(i); }
        }
        if(activeRolls.Count==0 && labelTimer!=null) labelTimer.Stop();
    }

    /// <summary>
    /// The bar shows v as a percentage of total tokens, with 0 when the total is 0 to avoid
    /// dividing by zero. Example: 250 of 1000 gives 25.
    /// </summary>
    void SetRow(string slot,TextBlock val,ProgressBar bar,long v){
        if(bar!=null){
            double pct=(ActiveUsage().tokens>0)? v*100.0/ActiveUsage().tokens : 0;
            bar.Value=pct;
        }
        RollText(slot,val,new[]{(double)v},a=>FmtNum((long)Math.Round(a[0])));
    }

    /// <summary>
    /// Gives the chart its drawing size, with fallbacks for before layout. The bar chart has a
    /// fixed Height of 26 and takes its width from layout, or 200. The side chart has a fixed Width
    /// of 58 and takes its height from its star row, or 220. The density flag and both accent
    /// colors are passed with the buckets.
    /// </summary>
    void UpdateChart(){
        if(chart==null||stats==null) return;
        double nativeH = chart.Height>0?chart.Height:42;
        double nativeW;
        if(chart.Vertical){
            nativeW = chart.Width>0?chart.Width:58;
            nativeH = chart.ActualHeight>0?chart.ActualHeight:220;
        } else {
            nativeW = chart.ActualWidth>0?chart.ActualWidth:200;
        }
        chart.SpeedK=AnimK();
        chart.SetData(ActiveBuckets(),cfg.density=="detailed",accentColor,lavenderColor,nativeW,nativeH);
    }
}
