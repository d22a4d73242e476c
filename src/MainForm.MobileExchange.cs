/*
 * Builds the dialogs and checks for exchanging shooting records with a mobile package. Importing
 * shows a preview in which the user decides each record. Each record to apply then needs a local
 * discipline and, for championships, a shared external competition id. Returning writes the chosen
 * sessions to a checked .smx file or stages them for the LAN exchange. Changes follow a fixed
 * order: a safety backup, a clone of data as a snapshot, the change, an import log entry and
 * SaveData. A failure hands the snapshot to W1101RecoverExchange.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when the user confirms the preview and every follow-up question; false
        /// means cancel. The method changes Apply, LocalDisciplineKey and ExternalCompetitionId on
        /// the items in place. externalStatisticsChoice stays null unless the user is asked whether
        /// to include external results.
        /// </summary>
        private bool W1101ConfirmExchangePreview(SmxJsonNode package, List<W1101ExchangePreview> items, out bool? externalStatisticsChoice) {
            externalStatisticsChoice=null;
            SmxJsonNode sender=package.Get("Sender");
            // When no local member matches the sender, sameShooter is null. The check below then
            // counts any existing record with a MemberId as foreign and aborts the whole import.
            MemberRecord sameShooter=W1101Exchange.ResolveMember(data.Members,sender,data.MobileSessions);
            // Reject records that already belong to another shooter
            if(items.Any(delegate(W1101ExchangePreview text){ return text.Existing!=null && !string.IsNullOrEmpty(text.Existing.MemberId) && (sameShooter==null || !string.Equals(text.Existing.MemberId,sameShooter.Id,StringComparison.OrdinalIgnoreCase));})) throw new InvalidDataException("Eine Datensatzkennung gehört bereits zu einem anderen Schützen. Der Import wurde abgebrochen.");
            // The using block disposes the dialog. Only the decisions written into the items
            // survive it.
            using(var dialog=new Form{Text=W500Localization.ProgramText("SMX-Importvorschau"),Size=new Size(1140,820),MinimumSize=new Size(850,660),StartPosition=FormStartPosition.CenterParent}){
                var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,Tag="NO_LOCALIZE"};
                grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Id",HeaderText=W1101Text.T("Record"),ReadOnly=true});
                grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Date",HeaderText=W1101Text.T("Date"),ReadOnly=true});
                grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Type",HeaderText=W1101Text.T("Type"),ReadOnly=true});
                grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Status",HeaderText=W1101Text.T("Preview"),ReadOnly=true});
                var option=new DataGridViewComboBoxColumn{Name="Decision",HeaderText=W1101Text.T("Decision"),DisplayMember="Value",ValueMember="Key"};
                // The keys are the German decision words. The OK handler and
                // W1101Exchange.ShouldApply compare against them, so they must not be translated.
                // Only the displayed values are localized.
                option.DataSource=new []{new KeyValuePair<string,string>("M-Stand",W1101Text.T("MVersion")),new KeyValuePair<string,string>("W-Stand",W1101Text.T("WVersion")),new KeyValuePair<string,string>("Überspringen",W1101Text.T("Skip"))};
                // Initial decision: a row that cannot take the incoming record is fixed to W-Stand
                // and its combo is made read-only. A conflict starts empty so it must be decided
                // by hand. Any other row shows M-Stand or Überspringen depending on the
                // precomputed Apply. Conflict rows are tinted and the status tooltip carries the
                // reason.
                grid.Columns.Add(option); foreach(var item in items){int r=grid.Rows.Add(SmxString(item.Incoming,"Id"),SmxString(item.Incoming,"Date"),SmxMobileTypeText(SmxString(item.Incoming,"Type")),W500Localization.ProgramText(item.Status),!item.CanApplyIncoming?"W-Stand":(item.Conflict?null:(item.Apply?"M-Stand":"Überspringen")));grid.Rows[r].Tag=item;grid.Rows[r].Cells["Decision"].ReadOnly=!item.CanApplyIncoming; grid.Rows[r].Cells["Status"].ToolTipText=W500Localization.ProgramText(item.Reason??""); if(item.Conflict)grid.Rows[r].DefaultCellStyle.BackColor=Color.MistyRose;}
                // Display lower fields
                var comparison=new TableLayoutPanel{Dock=DockStyle.Bottom,Height=300,ColumnCount=2,RowCount=1,Padding=new Padding(5)};comparison.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));comparison.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));var incomingGroup=new GroupBox{Text=W1101Text.T("MVersion"),Dock=DockStyle.Fill};var existingGroup=new GroupBox{Text=W1101Text.T("WVersion"),Dock=DockStyle.Fill};var incomingText=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};var existingText=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};incomingGroup.Controls.Add(incomingText);existingGroup.Controls.Add(existingText);comparison.Controls.Add(incomingGroup,0,0);comparison.Controls.Add(existingGroup,1,0);
                // Fills the two comparison boxes from the current row. The incoming side is passed
                // with a null existing record and the other way round, so each box renders one
                // version only.
                Action show=delegate(){W1101ExchangePreview selected=grid.CurrentRow==null?null:grid.CurrentRow.Tag as W1101ExchangePreview;incomingText.Text=selected==null?"":W2103ComparisonText(selected.Incoming,null);existingText.Text=selected==null?"":W2103ComparisonText(null,selected.Existing);};
                grid.SelectionChanged+=delegate{show();};
                var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55,FlowDirection=FlowDirection.RightToLeft};var cancel=new Button{Text=W500Localization.ProgramText("Abbrechen"),DialogResult=DialogResult.Cancel,AutoSize=true};var ok=new Button{Text=W500Localization.ProgramText("Vorschau bestätigen"),AutoSize=true};
                // EndEdit commits a combo value still being edited before the values are read. Any
                // row without one of the three keys shows a message and returns, which keeps the
                // dialog open. Items already passed keep their new Apply, which is harmless
                // because cancel discards the result.
                ok.Click+=delegate{grid.EndEdit();foreach(DataGridViewRow row in grid.Rows){string value=Convert.ToString(row.Cells["Decision"].Value,System.Globalization.CultureInfo.InvariantCulture);if(value!="M-Stand"&&value!="W-Stand"&&value!="Überspringen"){W500Localization.ShowMessage("Bitte jeden Konflikt ausdrücklich entscheiden: M-Stand, W-Stand oder Überspringen.");return;}W1101ExchangePreview item=(W1101ExchangePreview)row.Tag;item.Apply=W1101Exchange.ShouldApply(item,value);}dialog.DialogResult=DialogResult.OK;};
                buttons.Controls.Add(cancel);buttons.Controls.Add(ok);
                // Selecting the first cell before show() lets the comparison boxes fill at once.
                // Otherwise they would stay empty until the selection changes.
                var note=new Label{Dock=DockStyle.Top,Height=72,Padding=new Padding(12),Text=W500Localization.ProgramText("Neu, geändert, unverändert, zurückgezogen/gelöscht und Konflikte werden einzeln angezeigt. M-Stand übernimmt den eingehenden Datensatz; W-Stand erhält den vorhandenen. Eine Sicherung erfolgt vor jeder Übernahme."),AutoEllipsis=false};dialog.Controls.Add(grid);dialog.Controls.Add(comparison);dialog.Controls.Add(note);dialog.Controls.Add(buttons);dialog.CancelButton=cancel;if(grid.Rows.Count>0)grid.CurrentCell=grid.Rows[0].Cells[0];show();
                // Cancelling or closing the dialog returns false before any discipline or
                // competition question is asked.
                if(W400ThemeManager.ShowDialogPrepared(dialog,this)!=DialogResult.OK)return false;}
            // Collect confirmed discipline assignments per discipline and rule checksum
            var assigned=new Dictionary<string,string>(StringComparer.Ordinal); foreach(MobileSessionRecord old in data.MobileSessions.Where(delegate(MobileSessionRecord x){return x!=null && !string.IsNullOrWhiteSpace(x.LocalDisciplineKey) && !string.IsNullOrWhiteSpace(x.SessionSnapshotJson);})){try{SmxJsonNode s=SmxJsonParser.Parse(old.SessionSnapshotJson);if(!disciplines.ContainsKey(old.LocalDisciplineKey)||W1101Exchange.Hash(W1101Exchange.Canonical(s.Get("ruleSnapshot")))!=old.ConfirmedRuleChecksum)continue;string k=SmxString(s,"disciplineId")+":"+W1101Exchange.SemanticRuleChecksum(s);string value;if(assigned.TryGetValue(k,out value)&&value!=old.LocalDisciplineKey)assigned[k]="";else if(!assigned.ContainsKey(k))assigned[k]=old.LocalDisciplineKey;}catch(InvalidDataException){}}
            // Maps a normalized event key to the competition id chosen in this run. Several
            // records of the same championship then get one merge question and one shared id.
            var externalMap=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(W1101ExchangePreview row in items.Where(delegate(W1101ExchangePreview x){return x.Apply;})){
                // The package does not change inside the loop, so for a package that is not
                // extended no item gets a discipline or competition id here.
                if(!W1101Exchange.IsExtended(package))continue;
                // A stored local discipline key that no longer exists in disciplines is cleared so
                // it gets mapped again. The hash key joins the package discipline id with the
                // semantic rule checksum, for example "d1:abc".
                SmxJsonNode s=row.Incoming.Get("SessionSnapshot");if(!string.IsNullOrEmpty(row.LocalDisciplineKey)&&!disciplines.ContainsKey(row.LocalDisciplineKey))row.LocalDisciplineKey="";string hashKey=SmxString(s,"disciplineId")+":"+W1101Exchange.SemanticRuleChecksum(s);
                // assigned holds "" where two earlier confirmed sessions mapped the same key to
                // different local disciplines. Like a missing key, that case asks the user. An
                // empty answer aborts the import, and a chosen key is reused for later rows with
                // the same hash key.
                if(string.IsNullOrWhiteSpace(row.LocalDisciplineKey)){string disciplineValue;if(!assigned.TryGetValue(hashKey,out disciplineValue)||string.IsNullOrWhiteSpace(disciplineValue)){disciplineValue=W1101ConfirmDisciplineMapping(s);if(string.IsNullOrEmpty(disciplineValue))return false;assigned[hashKey]=disciplineValue;}}
                if(string.IsNullOrWhiteSpace(row.LocalDisciplineKey))row.LocalDisciplineKey=assigned[hashKey];
                // Championship rows are grouped by W1101ExternalEventKey. A known session with an
                // ExternalCompetitionId for the same event triggers a Yes/No/Cancel prompt: Yes
                // reuses its id, No creates a new 32-digit GUID, Cancel aborts. A record that
                // already has an ExternalCompetitionId keeps it instead of the shared one.
                if(SmxString(s,"type")=="meisterschaft"){string key=W1101ExternalEventKey(SmxString(s,"eventName"),SmxString(s,"date"),SmxString(s,"eventLocation"),SmxString(s,"eventOrganizer"));string visible;if(!externalMap.TryGetValue(key,out visible)){MobileSessionRecord existing=data.MobileSessions.FirstOrDefault(delegate(MobileSessionRecord x){return x!=null&&x.Type=="meisterschaft"&&!string.IsNullOrEmpty(x.ExternalCompetitionId)&&W1101ExternalEventKey(x.EventName,x.Date,x.EventLocation,x.EventOrganizer)==key;});if(existing!=null){DialogResult result=W500Localization.ShowMessage(W1101Text.F("MergeEventPrompt",existing.EventName,existing.Date,existing.EventLocation,existing.EventOrganizer),W1101Text.T("Route.external"),MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);if(result==DialogResult.Cancel)return false;visible=result==DialogResult.Yes?existing.ExternalCompetitionId:Guid.NewGuid().ToString("N");}else visible=Guid.NewGuid().ToString("N");externalMap[key]=visible;}row.ExternalCompetitionId=row.Existing!=null&&!string.IsNullOrEmpty(row.Existing.ExternalCompetitionId)?row.Existing.ExternalCompetitionId:visible;}}
            // The question is asked only when a championship is applied and the member is unknown
            // or has no stored choice. Yes includes the results, No shows them separately, Cancel
            // aborts. The caller receives the answer through externalStatisticsChoice.
            if(items.Any(delegate(W1101ExchangePreview x){return x.Apply && SmxString(x.Incoming.Get("SessionSnapshot"),"type")=="meisterschaft";})){MemberRecord member=sameShooter;if(member==null || !member.ExternalResultsInOverallStatistics.HasValue){DialogResult result=W500Localization.ShowMessage("Sollen die externen Wettkampfergebnisse dieses Schützen in seine vollständige Leistungsstatistik einbezogen werden?\n\nJa: einbeziehen.\nNein: getrennt anzeigen.\nDie Auswahl bleibt im Bereich Wettkämpfe außerhalb änderbar.","Persönliche Leistungsstatistik",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);if(result==DialogResult.Cancel)return false;externalStatisticsChoice=result==DialogResult.Yes;}}
            return true;}
        /// <summary>
        /// Trims and uppercases each part and joins them with "|", null counting as empty. For
        /// example ("Cup ", "x", "Hall", null) gives "CUP|X|HALL|". Differences in case or
        /// surrounding spaces therefore still match the same event.
        /// </summary>
        private static string W1101ExternalEventKey(string name,string date,string location,string organizer){return string.Join("|",new[]{name,date,location,organizer}.Select(delegate(string x){return (x??"").Trim().ToUpperInvariant();}).ToArray());}
        /// <summary>
        /// Returns the key of the chosen local discipline, or "" when the dialog is cancelled.
        /// W1101ConfirmExchangePreview treats "" as aborting the import.
        /// </summary>
        private string W1101ConfirmDisciplineMapping(SmxJsonNode snapshot) {
            using(var dialog=new Form{Text=W500Localization.ProgramText("Disziplin ausdrücklich zuordnen"),Size=new Size(820,470),MinimumSize=new Size(640,400),StartPosition=FormStartPosition.CenterParent}){
                // Shows the incoming discipline code and name with the canonical rule snapshot, so
                // the user can compare the rules before choosing.
                var package=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Tag="NO_LOCALIZE",Text="M: "+SmxString(snapshot,"disciplineCodeSnapshot")+" – "+SmxString(snapshot,"disciplineNameSnapshot")+"\r\n"+W1101Exchange.Canonical(snapshot.Get("ruleSnapshot"))+"\r\n\r\n"+W1101Text.T("MapHint")};
                var catalog=new ComboBox{Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Value",ValueMember="Key",Height=36};
                // The list is sorted by federation, then by code. Each entry keeps the disciplines
                // key as Key and shows "federation · selection text".
                catalog.DataSource=disciplines.OrderBy(delegate(KeyValuePair<string,DisciplineProfile> x){return x.Value.Federation;}).ThenBy(delegate(KeyValuePair<string,DisciplineProfile> x){return x.Value.Code;}).Select(delegate(KeyValuePair<string,DisciplineProfile> x){return new KeyValuePair<string,string>(x.Key,x.Value.Federation+" · "+x.Value.SelectionText);}).ToList();
                // No preselection, so the user has to pick a discipline on purpose. The list only
                // binds when the dialog is shown, which selects the first entry, so it is cleared then.
                catalog.SelectedIndex=-1;dialog.Shown+=delegate{catalog.SelectedIndex=-1;};
                var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=52,FlowDirection=FlowDirection.RightToLeft};
                // OK without a selected entry does nothing and the dialog stays open, so only
                // Cancel leaves without a choice.
                var cancel=new Button{Text=W500Localization.ProgramText("Abbrechen"),AutoSize=true,DialogResult=DialogResult.Cancel};var ok=new Button{Text=W500Localization.ProgramText("Zuordnung bestätigen"),AutoSize=true};ok.Click+=delegate{if(catalog.SelectedIndex>=0)dialog.DialogResult=DialogResult.OK;};buttons.Controls.Add(cancel);buttons.Controls.Add(ok);dialog.Controls.Add(package);dialog.Controls.Add(catalog);dialog.Controls.Add(buttons);dialog.CancelButton=cancel;
                // SelectedItem is unboxed to the KeyValuePair bound above. The result can only be
                // reached with SelectedIndex >= 0.
                if(W400ThemeManager.ShowDialogPrepared(dialog,this)!=DialogResult.OK)return "";var selected=(KeyValuePair<string,string>)catalog.SelectedItem;return selected.Key;}}
        /// <summary>
        /// beforeWrite runs only after the user agreed, and for a file only after a target name was
        /// chosen. It runs before the package is staged or written. Every exception, including a
        /// failed checksum, ends in one error message.
        /// </summary>
        private void W1101ExportMobileSelection(IEnumerable<MobileSessionRecord> selection, Action beforeWrite=null,bool viaLan=false) {
            // The package is first written to a unique .tmp file beside the target using UTF-8
            // without BOM and with throwing on invalid data. It is then read back and parsed. The
            // hash of its ToCompactJson(true) form must equal its Checksum field. Only then does
            // it replace or become the target, and finally removes a leftover temp file.
            try{List<MobileSessionRecord> selected=selection==null?new List<MobileSessionRecord>():selection.ToList();SmxJsonNode ret=W1101Exchange.CreateReturn(selected,Guid.NewGuid().ToString("N"),DateTime.UtcNow);if(W500Localization.ShowMessage(W1101Text.F("ReturnPrompt",selected.Count,selected[0].SenderName,selected[0].ExchangeShooterId),W1101Text.T("ReturnPackage"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;if(viaLan){if(beforeWrite!=null)beforeWrite();W2520StageReturn(ret);return;}using(SaveFileDialog dialog=new SaveFileDialog{Filter="SMX (*.smx)|*.smx",FileName="W-M-Rueckpaket-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".smx",OverwritePrompt=true}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;if(beforeWrite!=null)beforeWrite();string temp=dialog.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,ret.ToCompactJson(false),new UTF8Encoding(false,true));SmxJsonNode verified=SmxJsonParser.Parse(File.ReadAllText(temp,new UTF8Encoding(false,true)));if(W1101Exchange.Hash(verified.ToCompactJson(true))!=SmxString(verified,"Checksum"))throw new IOException("Prüfsumme der geschriebenen Datei stimmt nicht.");if(File.Exists(dialog.FileName))File.Replace(temp,dialog.FileName,null);else File.Move(temp,dialog.FileName);}finally{if(File.Exists(temp))File.Delete(temp);}W500Localization.ShowMessage(W1101Text.T("ReturnSaved"));}}catch(Exception ex){W500Localization.ShowMessage(ex.Message,"SMX-Rückpaket",MessageBoxButtons.OK,MessageBoxIcon.Hand);}
        }
        /// <summary>
        /// Lists the selected member's sessions newest first and rebuilds the grid on every shooter
        /// change. The result column shows a referee void, a void or the formatted total. Return
        /// saves the data through SaveDataDialog before export. Edit changes only event name,
        /// location and organizer, following the backup, snapshot, change, log, save order. It adds
        /// a canonical external event when none matches, logs the values before and after, and
        /// refreshes after each row. Both buttons are disabled in read-only or client mode.
        /// </summary>
        private void ShowW2103ReturnExchange(bool viaLan=false) { using(Form form=new Form{Text=W1101Text.T("PersonalExchange"),Size=new Size(1160,760),MinimumSize=new Size(850,580),StartPosition=FormStartPosition.CenterParent}) { ComboBox shooter=W1101ShooterCombo(false);shooter.Dock=DockStyle.Top;Label hint=new Label{Dock=DockStyle.Top,Height=70,Padding=new Padding(8),Text=W1101Text.T("PersonalExchangeHint")};DataGridView grid=W1101NewGrid("Date","Source","Type","Event","Discipline","Result","Preview","Revision");FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft};Button close=W1101UiSettings.NewButton("Close"),back=W1101UiSettings.NewButton("ReturnToM"),edit=W1101UiSettings.NewButton("EditEvent");if(viaLan)back.Text=W2520LanText.T("Prepare");buttons.Controls.AddRange(new Control[]{close,back,edit});Action refresh=delegate{grid.Rows.Clear();MemberRecord member=W1101CurrentMember(shooter);if(member==null)return;foreach(MobileSessionRecord m in data.MobileSessions.Where(delegate(MobileSessionRecord s){return s.MemberId==member.Id;}).OrderByDescending(delegate(MobileSessionRecord x){return x.Date;})){int r=grid.Rows.Add(m.Date,m.SenderName+" V"+m.MobileVersionMajor+"."+m.MobileVersionMinor+"."+m.MobileVersionRevision,SmxMobileTypeText(m.Type),m.EventName,m.DisciplineName,m.VoidByReferee?W1101Text.T("Referee"):(m.IsInvalid?W1101Text.T("Void"):SmxFmt(m.Total)),m.ProofOfOrigin,m.Revision.ToString());grid.Rows[r].Tag=m;}};shooter.SelectedIndexChanged+=delegate{refresh();};back.Click+=delegate{W1101ExportMobileSelection(grid.SelectedRows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow x){return (MobileSessionRecord)x.Tag;}).Where(delegate(MobileSessionRecord x){return x!=null;}),delegate(){using(SaveDataDialog confirm=new SaveDataDialog{Backup=W1101Text.T("W1101Backup"),FileName="W-Rueckgabe-vor-M-Import.zip"})this.SaveData(confirm.SafeName);},viaLan);};edit.Click+=delegate{if(readOnlyMode){ShowExpiredNotice();return;}foreach(DataGridViewRow r in grid.SelectedRows){MobileSessionRecord old=(MobileSessionRecord)r.Tag;if(old==null)continue;using(MobileEventEditDialog dlg=new MobileEventEditDialog(old)){if(W1101UiSettings.ShowDialogScaled(this,dlg)!=DialogResult.OK){refresh();continue;}string before=SmxJsonWriter.Serialize(new object[]{old.Id,old.EventName,old.EventLocation,old.EventOrganizer}); AppData snapshot=null; try{CreateW1703ImportSafetyBackup();snapshot=CloneW1800AppData(data); old.EventName=dlg.EventName;old.EventLocation=dlg.EventLocation;old.EventOrganizer=dlg.EventOrganizer;bool exists=data.CompetitionEvents.Any(delegate(CompetitionEventRecord c){return c.Input==W4300CanonicalEvent.Input(old.EventName,old.EventLocation,old.EventOrganizer);});if(!exists){CompetitionEventRecord ce=new CompetitionEventRecord();ce.Category="external";ce.Name=W4300CanonicalEvent.CleanExternalText(old.EventName);ce.Location=W4300CanonicalEvent.CleanExternalText(old.EventLocation);ce.Organizer=W4300CanonicalEvent.CleanExternalText(old.EventOrganizer);data.CompetitionEvents.Add(ce);} List<ImportLogRecord> logs = data.ImportLogs; ImportLogRecord log = new ImportLogRecord();log.SourceSystem="W";log.ImportType="Wettkampfveranstaltung";log.Details=before+" → "+SmxJsonWriter.Serialize(new object[]{old.Id,old.EventName,old.EventLocation,old.EventOrganizer}); logs.Add(log);SaveData();}catch(Exception ex){ W500Localization.ShowMessage(ex.Message+W1101RecoverExchange(snapshot,ex,"Wettkampfveranstaltung"),"Wettkampfveranstaltung",MessageBoxButtons.OK,MessageBoxIcon.Error); }refresh();}}};bool editable=!readOnlyMode&&!W6100MultiUser.ClientModeSelected;edit.Enabled=editable;back.Enabled=editable;close.Click+=delegate{form.Close();};form.CancelButton=close;form.Controls.Add(grid);form.Controls.Add(shooter);form.Controls.Add(hint);form.Controls.Add(buttons);refresh();W400ThemeManager.ShowDialogPrepared(form,this);} }
        /// <summary>
        /// The return dialog on ReturnDialogScope and ReturnGridScope (MainForm.DialogScopes.cs): the shooter's W
        /// competition results and his M sessions; Refresh, Export, Edit and Close go to the scope's
        /// handlers. viaLan stages the return for the 5.6 LAN exchange instead of writing a file.
        /// </summary>
        private void ShowW2103ReturnDialog(bool viaLan=false) { using(Form form=new Form{Text=W1101Text.T("PersonalExchange"),Size=new Size(1160,760),MinimumSize=new Size(850,580),StartPosition=FormStartPosition.CenterParent}) { ReturnDialogScope dialog=new ReturnDialogScope{owner=this,viaLan=viaLan,form=form};ReturnGridScope scope=new ReturnGridScope{dialog=dialog,shooter=W1101ShooterCombo(false),grid=W1101NewGrid("Date","Source","Type","Event","Discipline","Result","Details","Revision")};scope.refresh=scope.FillGrid;scope.shooter.Dock=DockStyle.Top;Label hint=new Label{Dock=DockStyle.Top,Height=70,Padding=new Padding(8),Text=W1101Text.T("PersonalExchangeHint")};FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft};Button close=W1101UiSettings.NewButton("Close"),export=W1101UiSettings.NewButton("ReturnToM"),edit=W1101UiSettings.NewButton("EditMRecord"),refresh=new Button{Text=W1800Text.T("Aktualisieren"),AutoSize=true,MinimumSize=new Size(100,38),Margin=new Padding(4)};if(viaLan)export.Text=W2520LanText.T("Prepare");buttons.Controls.AddRange(new Control[]{close,export,edit,refresh});scope.shooter.SelectedIndexChanged+=delegate{scope.refresh();};refresh.Click+=scope.RefreshClicked;export.Click+=scope.ExportClicked;edit.Click+=scope.EditClicked;close.Click+=dialog.CloseForm;form.CancelButton=close;form.Controls.Add(scope.grid);form.Controls.Add(scope.shooter);form.Controls.Add(hint);form.Controls.Add(buttons);scope.refresh();W400ThemeManager.ShowDialogPrepared(form,this);} }
        /// <summary>
        /// Read-only mode shows a notice, client mode returns silently, and a null member changes
        /// nothing. The import log records the member id, the choice and the backup path returned
        /// by CreateW1703ImportSafetyBackup.
        /// </summary>
        private void W1101SetExternalStatistics(MemberRecord member,bool include){if(readOnlyMode){ShowExpiredNotice();return;}if(W6100MultiUser.ClientModeSelected)return;if(member!=null){AppData snapshot=null;try{string backup=CreateW1703ImportSafetyBackup();snapshot=CloneW1800AppData(data);member.ExternalResultsInOverallStatistics=include;data.ImportLogs.Add(new ImportLogRecord{SourceSystem="W",ImportType="Externe Leistungsstatistik",Details="Schütze="+member.Id+"; Einbeziehen="+include+"; Sicherung="+backup});SaveData();}catch(Exception ex){W500Localization.ShowMessage(ex.Message+W1101RecoverExchange(snapshot,ex,"Externe Leistungsstatistik"));}}}
        /// <summary>
        /// A null snapshot means the failure came before anything was cloned, so "" is appended. If
        /// the recovery itself throws, further data writes are blocked and the failure is recorded
        /// in dataLoadFailure. The returned text then explains that lock to the user.
        /// </summary>
        private string W1101RecoverExchange(AppData snapshot,Exception error,string operation){if(snapshot==null)return "";try{return RecoverFailedDataMutation(snapshot,error,operation);}catch(Exception recoveryError){dataWriteBlocked=true;dataLoadFailure=operation+": "+recoveryError.Message;return "\n\nW wurde schreibgesperrt, weil die Rücksetzung nicht sicher abgeschlossen werden konnte. "+recoveryError.Message;}}
    }
}
