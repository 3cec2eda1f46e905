/*
 * Adds the PC command layer to the order-taking screen. PcLabel turns a command id into an
 * icon-prefixed caption, and PcRun carries out the same ids. Item-info mode is a flag that the
 * next menu tap uses up. The cash drawer, price check and print queue dialogs are built in code
 * and awaited; the price check and print queue dialogs undo their scan interception or timer and
 * log subscription in finally blocks. The ticket header chips come from PosPcCommands.Chips plus
 * an optional shift-tasks chip, and the customer credit chip reads a cached tuple that LoadCredit
 * and LoadCreditAsync refresh in the background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.Design.Session;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;
using Garvora.Scan;
using Garvora.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using A=Garvora.Orders.Hall;
using C=Garvora.Orders.Taking;
using P=Garvora.Pos;
using PF=Garvora.Pos.Paper.PosOrderPaper.Format;
using U=Garvora.UI.Theme.PosStyleExtensions;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Returns null for any id not listed here. The dineInToGo caption names the type that
    /// DineInNext would switch to, not the current one: when DineInNext gives "dine-in" the chip
    /// reads as dine-in, otherwise as to-go.
    /// </summary>
    string? PcLabel(string id) => id switch
    {
        "corporateTender" => "🏢 "+PosAppStrings.StoredValueCorpPayMethod,
        "itemInfo" => "ⓘ "+Pc.ItemInfo,
        "dineInToGo" => PosPcCommands.DineInNext(_ui.OrderType)=="dine-in" ? "🍽 "+Pc.DineIn : "🚶 "+Pc.ToGo,
        "cashDrawerOpen" => "🗄 "+Pc.DrawerOpen,
        "priceCheck" => "🔎 "+Pc.PriceCheck,
        "designMode" => "✏\uFE0F "+PosAppStrings.DesignModeEntryTitle,
        "lockScreen" => "🔐 "+Pc.Lock,
        _ => null,
    };

    /// <summary>
    /// Handles the same ids as PcLabel. It returns true for each of them even when nothing changes,
    /// and false only for an id outside that set.
    /// </summary>
    bool PcRun(string id)
    {
        switch( id )
        {
            case "corporateTender":
                PayWith("corporate");
                return true;
            case "itemInfo":
                // A second press disarms the mode. The re-render shows or hides ItemInfoBanner to
                // match.
                _itemInfoArmed=!_itemInfoArmed;
                CloseTicketSheet();
                QueueRender();
                return true;
            case "dineInToGo":
            {
                var next=PosPcCommands.DineInNext(_ui.OrderType);
                // DineInNext may return null; the order type then stays as it is, but the command
                // still counts as handled.
                if( next!=null ) Ctl.SetOrderType(next);
                return true;
            }
            case "cashDrawerOpen":
                CloseTicketSheet();
                // The task is discarded, so PcRun returns while the dialog is still open.
                _=OpenDrawerAsync();
                return true;
            case "priceCheck":
                CloseTicketSheet();
                _=OpenPriceCheckAsync();
                return true;
            case "designMode":
                OpenDesignerCommand();
                return true;
            case "lockScreen":
                CloseTicketSheet();
                _shell.Models.Operator.Lock(null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Clears the flag before opening the dish card, so only one tap is taken per arming. When the
    /// mode is not armed it returns false and the tap is left to the caller.
    /// </summary>
    bool ConsumeItemInfoTap(A.CdnMenuItem item)
    {
        if( !_itemInfoArmed ) return false;
        _itemInfoArmed=false;
        QueueRender();
        OpenDishCard(item);
        return true;
    }

    /// <summary>
    /// Shown only while item-info is armed. Its cancel button disarms without opening a card.
    /// </summary>
    Control? ItemInfoBanner()
    {
        if( !_itemInfoArmed ) return null;
        var text=Toned(Ux.Text("ⓘ "+Pc.ItemInfoPickHint,"Garvora.Text.Body",null,true,true),"Pos.InfoText");
        text.VerticalAlignment=VerticalAlignment.Center;
        var cancel=Ux.Button(Pc.ItemInfoCancel,Ux.Id("pos-item-info-pick-cancel"),
            () => { _itemInfoArmed=false; QueueRender(); }, ButtonKind.Normal);
        var banner=new Border(){ Child=Ux.Split(text,cancel), Margin=new Thickness(4) };
        U.Pos(banner,"Pos.Banner.Info");
        return Ux.Group("pos-item-info-pick",banner,Pc.ItemInfoPickHint);
    }

    async Task OpenDrawerAsync()
    {
        // The location comes from the ticket first, then from the session. With neither, the
        // method returns before any dialog is shown.
        var loc=_ui.Location?.Id??Session.CurrentLocation?.Id;
        if( loc==null ) return;
        var t=Pc;
        var reasons=new (string Id,string Label)[]
        {
            ("change",t.ReasonChange),
            ("cashCheck",t.ReasonCashCheck),
            ("mistake",t.ReasonMistake),
            ("other",t.ReasonOther),
        };
        // Starts on the first reason. Each chip tap sets picked and rebuilds the whole row, so the
        // highlighted chip follows the choice.
        var picked="change";
        var comment=Ux.Input(Ux.Id("pos-drawer-comment"),t.DrawerComment,"",false,false,200);
        // Stays hidden until a confirm with reason "other" arrives with a blank comment.
        var error=Toned(Ux.Caption(t.DrawerCommentRequired),"Pos.DangerText");
        error.IsVisible=false;
        var chips=new ContentControl(){ IsTabStop=false, Focusable=false };
        void FillChips()
        {
            var row=new WrapPanel();
            foreach( var (id,label) in reasons )
            {
                row.Children.Add(Ux.Chip(label,picked==id,Ux.Id("pos-drawer-reason-"+id),
                    () => { picked=id; FillChips(); }));
            }
            chips.Content=row;
        }
        FillChips();
        var hint=Ux.Caption(t.DrawerHint);
        hint.TextWrapping=TextWrapping.Wrap;
        var body=Ux.Column(8,hint,Ux.Section(t.DrawerReason),chips,comment,error);
        // The same body is reused when the dialog is shown again, so the picked reason and the
        // typed comment survive a failed check; it is taken out of the closed dialog first. Cancel
        // leaves without opening the drawer or writing to the journal.
        while( true )
        {
            if( !await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title=t.DrawerTitle,
                Content=Ux.Detach(body),
                PrimaryText=t.DrawerConfirm,
                SecondaryText=t.Cancel,
                PrimaryTestId=Ux.Id("pos-drawer-confirm"),
                SecondaryTestId=Ux.Id("pos-drawer-cancel"),
            }.TestId("pos-drawer-dialog")) ) return;
            // Only "other" needs a comment. A comment of "   " trims to length 0, so the error
            // shows and the loop shows the dialog again.
            if( picked!="other" ) break;
            if( (comment.Text??"").Trim().Length>0 ) break;
            error.IsVisible=true;
        }
        // picked is always one of the reason ids, so First finds a match and supplies the label
        // that goes into the detail.
        var detail=PosPcCommands.DrawerDetail(picked,reasons.First(r => r.Id==picked).Label,comment.Text??"");
        var kick=await Session.Bridge.OpenDrawerAsync(loc,Session.Life);
        // A journal entry is written only when DrawerJournalDetail returns non-null for the kick
        // result.
        var journal=PosPcCommands.DrawerJournalDetail(kick,detail);
        if( journal!=null ) Ctl.RecordRisk("drawer_no_sale",loc,0,journal,null,null,null,null,0,null,null);
        // Opened flashes success; null or NoBridge flashes the bridge-needed text; any other
        // result flashes the failure text.
        Session.ShowFlash(kick switch
        {
            PosPcCommands.DrawerKick.Opened => t.DrawerOpened,
            null or PosPcCommands.DrawerKick.NoBridge => t.NeedBridge,
            _ => t.DrawerFailed,
        });
    }

    async Task OpenPriceCheckAsync()
    {
        var t=Pc;
        var input=Ux.Input(Ux.Id("pos-price-check-input"),t.PricePlaceholder,"",false,false,120);
        var results=Ux.Column(4);
        // Every edit runs the lookup again with the whole current text.
        input.TextChanged+=(_,_) => FillPriceCheck(results,input.Text??"",t);
        // The SKU matrices start loading, so a variant's barcode is found too.
        Ctl.HasSkuMatrix("");
        var intro=Ux.Caption(t.PriceIntro);
        intro.TextWrapping=TextWrapping.Wrap;
        var body=Ux.Column(8,intro,input,results,Ux.Caption(t.PriceNotAdded));
        // Focus moves to the input once the dialog is shown, so typing starts the search at once: after the
        // closed command sheet has handed focus back to the order screen (posted at input priority).
        body.Loaded+=(_,_) => Avalonia.Threading.Dispatcher.UIThread.Post(() => input.Focus(),Avalonia.Threading.DispatcherPriority.Background);
        // A scan is looked up here (once the SKU matrices are loaded), not added to the ticket; its Enter keeps the dialog.
        Ctl.ScanIntercept=code => { Avalonia.Threading.Dispatcher.UIThread.Post(() => { input.Text=code; FillPriceCheck(results,code,t); }); return new P.Scan.ScanFeedback(code,P.Scan.ScanTone.Info,false); };
        // The finally block clears ScanIntercept however the dialog ends, so the interception
        // lasts only while the dialog is open.
        try
        {
            await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title=t.PriceTitle,
                Content=body,
                PrimaryText=t.PriceClose,
                ShowSecondary=false,
                PrimaryTestId=Ux.Id("pos-price-check-close"),
            }.TestId("pos-price-check"));
        }
        finally { Ctl.ScanIntercept=null; }
    }

    void OpenDesignerCommand()
    {
        // A non-null reason blocks the designer and is shown as a flash instead.
        var blocked=_shell.Design.BlockedReason();
        if( blocked!=null )
        {
            Session.ShowFlash(blocked);
            return;
        }
        _shell.Design.OpenEntry(PosDesignVia.Command);
    }

    /// <summary>
    /// Worked out again on each read from the current view and the LineNotes option.
    /// </summary>
    bool LineNotesOn => PosPcCommands.LineNotesOn(_ui.View,O.LineNotes);

    Control? HeaderChipsRow()
    {
        // The facts passed in are: hall-admin rights, whether a customer is attached, whether
        // ScheduledFor has non-whitespace text, and whether the order type is "delivery".
        var ids=PosPcCommands.Chips(_ui.View, new PosPcCommands.ChipFacts(
            Session.CanHallAdmin,
            _ui.Customer is not null,
            !string.IsNullOrWhiteSpace(_ui.ScheduledFor),
            _ui.OrderType=="delivery"));
        var tasks=ShiftTasksChip();
        // The row is left out completely when there are no chip ids and no tasks chip.
        if( ids.Count==0&&tasks==null ) return null;
        var row=new WrapPanel(){ Margin=new Thickness(0,4,0,4) };
        IReadOnlyList<string> all;
        if( tasks==null ) all=ids;
        else all=[.. ids, "shiftTasks"];
        foreach( var id in PosScreenBlocks.Arrange(Scr,all) )
        {
            var chip=id=="shiftTasks" ? tasks : HeaderChip(id);
            // Ids for which HeaderChip returns null are skipped, leaving no gap in the row.
            if( chip==null ) continue;
            chip.Margin=new Thickness(0,0,6,6);
            row.Children.Add(chip);
        }
        return Ux.Group("pos-ticket-header-chips",row,null);
    }

    Control? HeaderChip(string id)
    {
        switch( id )
        {
            case "serviceMode":
                // ServiceModeChoice is used when it returns a control; otherwise a Table/Counter
                // segmented switch marks the current ServiceMode.
                return ServiceModeChoice()??Ux.Segmented(Ux.Id("pos-chip-service-mode"),PosAppStrings.PosModeLabel,
                [
                    (PosAppStrings.PosModeTable, ServiceMode==PosServiceMode.Table, () => SetServiceModeChip(PosServiceMode.Table)),
                    (PosAppStrings.PosModeCounter, ServiceMode==PosServiceMode.Counter, () => SetServiceModeChip(PosServiceMode.Counter)),
                ]);
            case "customerContext":
                return Ux.Chip(CustomerCommandLabel(),true,Ux.Id("pos-chip-customer"),() => OpenCustomerAsync());
            case "creditAvailable":
                return CreditChip();
            case "birthdayOffer":
                return BirthdayChip();
            case "scheduleChip":
            {
                // With no time from ClockTime there is no chip. The schedule chip's tap does
                // nothing.
                var at=PosPcCommands.ClockTime(_ui.ScheduledFor,TimeZoneInfo.Local);
                if( at==null ) return null;
                return Ux.Chip("🕒 "+at,true,Ux.Id("pos-chip-schedule"),() => { });
            }
            case "hallPanel":
                return Ux.Chip("🗺 "+PosAppStrings.PosHallPanelTitle,false,Ux.Id("pos-hall-chip"),
                    () => { CloseTicketSheet(); _shell.OpenHall(); });
            case "shiftChip":
            {
                var state=_shell.Models.Shift.State.Value;
                string text;
                // A closed shift shows the closed label. An open shift shows the opened-at label,
                // plus the clock time when OpenedAt can be formatted, and the chip is highlighted.
                if( !state.HasOpenShift ) text="💰 "+PosAppStrings.PosShiftClosedChip;
                else
                {
                    var openedAt=PosPcCommands.ClockTime(state.Current?.OpenedAt,TimeZoneInfo.Local);
                    text="💰 "+PosAppStrings.PosShiftOpenedAt+(openedAt!=null ? " "+openedAt : "");
                }
                return Ux.Chip(text,state.HasOpenShift,Ux.Id("pos-cash-shift-chip"),OpenShiftChipMenu);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns null without a customer, a location, or phone digits. Otherwise it may start a
    /// reload and then shows the cached credit state.
    /// </summary>
    Control? CreditChip()
    {
        var customer=_ui.Customer;
        if( customer==null ) return null;
        var loc=_ui.Location?.Id??Session.CurrentLocation?.Id;
        if( loc==null ) return null;
        var phone=customer.Digits;
        if( phone.Length==0 ) return null;
        // Tuple fields: Item1 phone, Item2 credit, Item3 failed, Item4 time of last load, Item5
        // loading. A reload starts when there is no cache or the phone differs. It also starts
        // when no load is running and the entry is older than CreditTtl; for example, if CreditTtl
        // were five minutes, a six-minute-old entry would reload.
        if( _credit is not { } cached
            ||cached.Item1!=phone
            ||(!cached.Item5&&DateTime.UtcNow-cached.Item4>CreditTtl) )
        {
            LoadCredit(loc,phone);
        }
        // Never null here: LoadCredit sets _credit synchronously before it starts the async load.
        var entry=_credit!.Value;
        var state=PosPcCommands.CreditChipOf(entry.Item3,entry.Item2);
        var (label,tip)=PosPcCommands.CreditChipText(state,Pc,m => Ux.Price(m,_ui.Currency));
        if( state.Kind is PosPcCommands.CreditChipKind.Available or PosPcCommands.CreditChipKind.Empty )
        {
            var checkedAt=PosPcCommands.ClockTime(entry.Item2?.ComputedAt,TimeZoneInfo.Local);
            // Only the Available and Empty states get the checked-at time, and only when
            // ComputedAt can be formatted.
            if( checkedAt!=null ) tip=tip+" "+PosPcCommandTexts.Fill(Pc.CreditCheckedAt,"date",checkedAt);
        }
        var chip=Ux.Chip("💳 "+label,false,Ux.Id("pos-credit-chip"),() =>
        {
            // Tapping a failed chip retries the load instead of opening the customer.
            if( state.Kind==PosPcCommands.CreditChipKind.Failed )
            {
                LoadCredit(loc,phone);
                return;
            }
            OpenCustomerAsync();
        });
        ToolTip.SetTip(chip,tip);
        return chip;
    }

    void LoadCredit(string locationId, string phone)
    {
        // For the same phone the last known credit is kept while reloading, so the chip can still
        // show a value. For a different phone prev is null.
        CustomerCredit? prev=_credit is { } cached&&cached.Item1==phone ? cached.Item2 : null;
        // The loading flag is set at once, so repeated renders during the load do not start more
        // requests.
        _credit=(phone,prev,false,DateTime.UtcNow,true);
        _=LoadCreditAsync(locationId,phone,prev);
    }

    async Task LoadCreditAsync(string locationId, string phone, CustomerCredit? prev)
    {
        CustomerCredit? credit=null;
        bool failed;
        try
        {
            credit=await Ctl.LoadCustomerCreditAsync(locationId,phone,Session.Life);
            failed=credit==null;
        }
        catch(OperationCanceledException) { return; }
        catch(Exception) { failed=true; }
        // The result is dropped when the cache was replaced for another phone in the meantime. A
        // cancellation returns without touching the cache.
        if( _credit is not { } current||current.Item1!=phone ) return;
        // On failure the previous credit is kept and failed is set; in both outcomes the loading
        // flag is cleared and the chip re-renders.
        _credit=(phone,credit??prev,failed,DateTime.UtcNow,false);
        QueueRender();
    }

    void SetServiceModeChip(PosServiceMode mode)
    {
        // Skips the notify and re-render when the mode is already set.
        if( Session.Prefs.ServiceMode==mode ) return;
        Session.Prefs.ServiceMode=mode;
        _shell.NotifyViewSettingsChanged();
        QueueRender();
    }

    // Opens the cash-shift menu: the shift actions while a shift is open,
    // otherwise only the entry that opens one.
    void OpenShiftChipMenu()
    {
        CloseTicketSheet();
        var open=_shell.Models.Shift.State.Value.HasOpenShift;
        // The id set is fixed when the sheet opens. The state factory below reads Busy again each
        // time it runs, so the entries are disabled while the shift model is busy.
        var ids=open
            ?new[] { "cashIn","cashOut","cashDrop","xReport","closeCashShift" }
            :new[] { "openCashShift" };
        _shell.Open(new PosCommandsSheet(_shell,
            () => new List<PosCommandState>(ids.Select(
                i => new PosCommandState(i,
                    !_shell.Models.Shift.State.Value.Busy))),
            i => i=="openCashShift"? "🟢 "+PosAppStrings.PosOpenShift : CommandLabel(i),
            i => Ux.Id("pos-shift-chip-"+i),
            i => {
                // Opening a shift goes to the shell; every other id goes through RunCommand.
                if( i=="openCashShift" ) _shell.OpenCashShift(true);
                else RunCommand(i);
            },
            "pos-shift-chip-sheet"), "pos-shift-chip-menu", placement: SheetPlacement.Right, width: 380);
    }

    async Task OpenPrintQueueAsync()
    {
        // Two kinds of job: the LAN terminal bridge jobs, and failed DIRECT
        // printer jobs kept in a persisted log with their own retry.
        var t=Garvora.Pos.Service.PrintQueue.PrintQueueTexts.ForLocale(Session.Locale);
        // The first listing passes probe: true. The refetch after a manual retry passes probe:
        // false.
        var jobs=(await PrintJobs( probe: true ).ListAsync(Session.Life)).Jobs;
        var log=Session.PrintFailures;
        var selected=new HashSet<string>(StringComparer.Ordinal);
        bool retrying=false;
        var bridgeBox=Ux.Column(4);
        var failBox=Ux.Column(4);
        var bridgeNote=new ContentControl(){ IsTabStop=false, Focusable=false };
        var failNote=new ContentControl(){ IsTabStop=false, Focusable=false };
        Button? retrySelected=null;
        // Assigned before FillLog first runs, because FillLog and RetrySelectedAsync both use it.
        retrySelected=Ux.Button(t.RetrySelected,Ux.Id("pos-print-queue-retry-selected"),
            () => _=RetrySelectedAsync(), ButtonKind.Tonal);
        async Task RetrySelectedAsync()
        {
            // Allows no second pass while one is running, and no pass with nothing selected.
            if( retrying||selected.Count==0 ) return;
            retrying=true;
            retrySelected!.IsEnabled=false; // one pass at a time; it refreshes from the base
            // The count n returned by RetryAsync is formatted with the current culture in the
            // flash below.
            var n=await log.RetryAsync(selected, Session.RetrySlipJobAsync, Session.Life);
            selected.Clear();
            FillLog();
            retrySelected.IsEnabled=true;
            retrying=false;
            Session.ShowFlash(Garvora.Pos.Service.PrintQueue.PrintQueueTexts.Fill(t.RetriedSome,"n",n.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }
        void FillBridge()
        {
            NeatQueueRows.Fill(bridgeBox, jobs, Garvora.Pos.Service.PrintQueue.PrintQueueWording.JobRows(jobs, t),
                (j,_) => j.Retry!=null
                    ?Ux.Button(t.Retry,Ux.Id("pos-print-queue-retry-"+j.Name),
                        () => RetryOne(j.Retry!), ButtonKind.Tonal)
                    :null);
            bridgeNote.Content=Ux.Caption(PosQueueText.QueueNote(jobs.Count,t));
        }
        // A failing retry is logged at Info and the list is not refetched. After a success the
        // queue is listed again, and the jobs are replaced only when RefetchChanged accepts the
        // old and new counts.
        async Task RetryOne(Func<Task> act)
        {
            try { await act(); }
            catch(Exception ex) { Session.Log.Log(OrderLog.Level.Info,"print", "manual retry failed: "+ex.Message); return; }
            int before=jobs.Count;
            try
            {
                var relisted=(await PrintJobs( probe: false ).ListAsync(Session.Life)).Jobs;
                if( PosQueueText.RefetchChanged(before,relisted.Count) )
                {
                    jobs=relisted;
                }
            }
            catch(Exception ex) { Session.Log.Log(OrderLog.Level.Info,"print", "queue refetch failed: "+ex.Message); }
            FillBridge();
        }
        void FillLog()
        {
            var rows=log.Entries;
            foreach( var id in selected.ToArray() ) // answered by a success meanwhile
            {
                if( !rows.Any(e => e.Id==id) ) selected.Remove(id);
            }
            NeatQueueRows.Fill(failBox, rows,
                e => PosQueueText.FailedHeader(e, t, Ux.Stamp(e.At)+" "+PosQueueText.FailureLabel(e.Classification,t)), // why a retry failed
                (e,_) => e.JobId!=null
                    ?Ux.Checkbox(t.PickOne,Ux.Id("pos-print-queue-pick-"+e.Id),
                        selected.Contains(e.Id), v => { if( v ) selected.Add(e.Id); else selected.Remove(e.Id); })
                    :null);
            failNote.Content=Ux.Caption(PosQueueText.FailedNote(rows.Count,t));
            // Enabled only while something is selected and no pass is running.
            retrySelected!.IsEnabled=selected.Count>0&&!retrying;
        }
        var hint=Ux.Caption(Garvora.Pos.Service.PrintQueue.PrintQueueTexts.Fill(t.Hint,"n","3"));
        hint.TextWrapping=TextWrapping.Wrap;
        var failedHint=Ux.Caption(t.FailedHint);
        failedHint.TextWrapping=TextWrapping.Wrap;
        var content=Ux.Column(8,
            Ux.Section(t.BridgeSection), hint,
            bridgeBox, bridgeNote,
            Ux.Divider(),
            Ux.Section(t.FailedSection), failedHint, failBox, retrySelected!, failNote);
        FillBridge();
        bridgeBox.Children.Add(Ux.Muted("…"));
        // Two-minute-old age labels need to move without a tap.
        var timer=new Avalonia.Threading.DispatcherTimer(
            Avalonia.Threading.DispatcherPriority.Background) { Interval=TimeSpan.FromSeconds(5) };
        timer.Tick+=(_,_) => { FillBridge(); FillLog(); };
        // This handler keeps the failure list current when the log changes elsewhere. It is
        // removed in the finally block so it does not outlive the dialog.
        log.Changed+=FillLog;
        FillLog();
        timer.Start();
        try
        {
            await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title=t.Title,
                Content=Scrolled(content, 520),
                PrimaryText=t.Close, ShowSecondary=false,
                PrimaryTestId=Ux.Id("pos-print-queue-close"),
            }.TestId("pos-print-queue-sheet"));
        }
        finally
        {
            timer.Stop();
            log.Changed-=FillLog;
            // Re-renders the screen after the dialog closes, whatever the outcome.
            QueueRender();
        }
    }

    /// <summary>
    /// Resolved again on each read, so it follows the session locale at that moment.
    /// </summary>
    Garvora.Pos.Service.QuickMenu.PosQuickTileSaveTexts QtTexts
        => Garvora.Pos.Service.QuickMenu.PosQuickTileSaveTexts.ForLocale(Session.Locale);

    Garvora.Pos.Service.QuickMenu.PosQuickMenuEditTexts QmTexts
        => Garvora.Pos.Service.QuickMenu.PosQuickMenuEditTexts.ForLocale(Session.Locale);

    PosStickyVariantTexts StickyTexts
        => PosStickyVariantTexts.ForLocale(Session.Locale);

    Garvora.Pos.Service.QuickMenu.PosQuickMenuWriter QmWriter
        => _qmWriter??=new Garvora.Pos.Service.QuickMenu.PosQuickMenuWriter(Session.Storage,
            () => Session.Auth.Sessions.Brand.DataBucket,
            Session.SendCloudFrame,
            (loc,rev) => Session.SettingsLive.NoteApplied(loc,rev),
            null, null);

    C.TicketLine? QuickTileTarget()
        => Garvora.Pos.Service.QuickMenu.PosQuickTileSave.TargetLine(_ui.Lines, SelectedLine()?.LineId);

    /// <summary>
    /// Replaces each "{Key}" ordinally, in order, so FillAll("{n} of {m}", ("n","2"), ("m","5"))
    /// gives "2 of 5". A value that itself contains a later placeholder is replaced too.
    /// </summary>
    static string FillAll(string s, params (string Key,string Value)[] vars)
        => vars.Aggregate(s, (acc,v) => acc.Replace("{"+v.Key+"}", v.Value, StringComparison.Ordinal));
}
