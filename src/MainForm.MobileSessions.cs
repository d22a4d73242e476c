/*
 * Shows external competition results for members in a filtered grid and lets a user correct one
 * mobile session through a dialog that edits its stored JSON rule snapshot.
 * ShowW1101ExternalCompetitions builds the window from the shooter combo, period controls and grid
 * helpers, and a shared refresh delegate rebuilds the rows whenever a filter changes. The edit
 * button calls W1101EditMobileSession and then refreshes. That method writes a new revision only
 * when the edited snapshot's hash differs from the stored checksum. Before it changes anything, it
 * takes a safety backup and an in-memory clone of the data, which the error path passes to
 * W1101RecoverExchange.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW {
public partial class MainForm : Form {
private void W1101EditMobileSession(MobileSessionRecord session) {
// Read-only mode only shows the expiry notice; nothing else runs.
if(readOnlyMode) { ShowExpiredNotice(); return; }
// Client mode and a null session return without any message.
if(W6100MultiUser.ClientModeSelected || session==null) return;
if(string.IsNullOrEmpty(session.SessionSnapshotJson)) {
W500Localization.ShowMessage("Für eine sichere Rückkorrektur ist ein erweitertes M-SMX-Paket mit unveränderlichem Regelsnapshot erforderlich."); return;
}
// Stays null until just before the session is mutated, so failures before that point reach the
// recovery call with no snapshot to restore.
AppData importSnapshot = null;
try {
// This variable is captured and reassigned by the save handler, so after the dialog returns OK it
// holds the edited, validated snapshot.
var snapshot=SmxJsonParser.Parse(session.SessionSnapshotJson);
var dialog=new Form{Text=W500Localization.ProgramText("M-Datensatz korrigieren"),Size=new Size(740,620),MinimumSize=new Size(640,520),StartPosition=FormStartPosition.CenterParent};
try {
var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new Padding(15)};
panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));
// keys and labels are parallel arrays indexed together: a "meisterschaft" session gets seven
// editable fields, any other type only the note.
var keys=session.Type=="meisterschaft"?new[] {"eventName","eventOrganizer","eventLocation","championshipLevel","placement","participantCount","note"}:new[] {"note"};
var labels=session.Type=="meisterschaft"?new[] {"Veranstaltung","Veranstalter","Ort","Meisterschaftsebene/Turnierart","Platzierung","Teilnehmerzahl","Bemerkung"}:new[] {"Bemerkung"};
var inputs=new Dictionary<string,TextBox>();
for(int index=0; index<keys.Length; index++) {
var box=new TextBox{Text=SmxString(snapshot,keys[index]),Dock=DockStyle.Fill,MaxLength=4000};inputs[keys[index]]=box;
panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42));panel.Controls.Add(new Label{Text=W500Localization.ProgramText(labels[index]),Dock=DockStyle.Fill},0,index);panel.Controls.Add(box,1,index);
}
// Starts checked when the current RecordStatus already counts as withdrawn.
var statusBox=new CheckBox{Text=W500Localization.ProgramText("Datensatz zurückziehen"),Checked=W1101Exchange.IsWithdrawn(session.RecordStatus),AutoSize=true};
panel.Controls.Add(statusBox,1,keys.Length);
var totalBox=new CheckBox{Text=W1101Text.T("CorrectTotal"),AutoSize=true};
var total=new TextBox{Text=session.Total.ToString("G29",CultureInfo.InvariantCulture),Enabled=false,Dock=DockStyle.Fill};
totalBox.CheckedChanged+=delegate { total.Enabled=totalBox.Checked; };
panel.Controls.Add(totalBox,0,keys.Length+1);panel.Controls.Add(total,1,keys.Length+1);
var hint=new Label{Dock=DockStyle.Bottom,Height=80,Padding=new Padding(12),Text=W1101Text.T("CorrectionHint")};
var flow=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=52,FlowDirection=FlowDirection.RightToLeft};
var cancel=new Button{Text=W500Localization.ProgramText("Abbrechen"),DialogResult=DialogResult.Cancel,AutoSize=true};
var save=new Button{Text=W500Localization.ProgramText("Neue Revision speichern"),AutoSize=true};
// The dialog closes only when this handler reaches DialogResult OK; any thrown error or a declined
// prompt leaves it open.
save.Click+=delegate {
try {
// Each attempt starts again from the stored snapshot, so changes from an earlier attempt are not kept.
snapshot=SmxJsonParser.Parse(session.SessionSnapshotJson);
// Every field is written back; an empty placement or participant count is stored as an empty
// string, not as a number.
foreach(var field in inputs) {
var value=field.Value.Text.Trim();
if((field.Key=="placement"||field.Key=="participantCount")&&value!="") {
int number;
// NumberStyles.None rejects signs and separators, so "12" is accepted but "-3" or "1,000" throws
// and the message is shown.
if(!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out number)) throw new InvalidDataException("Platzierung/Teilnehmerzahl müssen ganze Zahlen sein.");
W1101Exchange.Set(snapshot,field.Key,W1101Exchange.Number(number));
} else W1101Exchange.Set(snapshot,field.Key,W1101Exchange.String(value));
}
if(totalBox.Checked) {
// For shot-based input, replacing the total needs an explicit Yes (No is the default button);
// otherwise the handler returns with nothing stored.
if(SmxString(snapshot,"inputMode")=="shots" && W500Localization.ShowMessage(W1101Text.T("ReplaceShotsPrompt"),W1101Text.T("CorrectTotal"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
W1101Exchange.SetCorrectedTotal(snapshot,total.Text);
}
// The status is written on every save, so unticking the box reactivates a withdrawn record.
W1101Exchange.Set(snapshot,"recordStatus",W1101Exchange.String(statusBox.Checked?"zurueckgezogen":"aktiv"));
// A validation failure throws into the catch below and keeps the dialog open for another try.
W1101Exchange.ValidateSnapshot(snapshot);dialog.DialogResult=DialogResult.OK;
} catch(Exception ex) { W500Localization.ShowMessage(ex.Message); }
};
// With right-to-left flow, cancel is added first and so appears rightmost.
flow.Controls.Add(cancel);flow.Controls.Add(save);dialog.Controls.Add(panel);dialog.Controls.Add(hint);dialog.Controls.Add(flow);
dialog.CancelButton=cancel;
if(W400ThemeManager.ShowDialogPrepared(dialog,this)==DialogResult.OK) {
// The hash of the canonical snapshot decides whether anything changed; if it equals the stored
// checksum, no revision, backup or log entry is written.
var checksum=W1101Exchange.Hash(W1101Exchange.Canonical(snapshot));
if(checksum!=session.ContentChecksum) {
// Checked arithmetic makes an overflowing revision number throw into the outer catch instead of
// wrapping.
var nextRevision=checked(session.Revision+1);
// The backup is made before any field changes, and its path goes into the import log.
var safetyBackupPath=CreateW1703ImportSafetyBackup();
// The clone is taken before mutation so W1101RecoverExchange can restore the prior data if saving
// fails.
importSnapshot=CloneW1800AppData(data);
session.SessionSnapshotJson=snapshot.ToCompactJson(false);session.ContentChecksum=checksum;session.Revision=nextRevision;session.ModifiedAt=DateTime.UtcNow;session.SourceSystem="W";W1101Exchange.ApplySnapshot(session,snapshot);
// Withdrawal time is UTC with milliseconds and a trailing Z; it is cleared when the record is
// active.
session.WithdrawnAt=statusBox.Checked?DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",CultureInfo.InvariantCulture):"";
data.ImportLogs.Add(new ImportLogRecord {SourceSystem="W",ImportType="SMX-Korrektur",UpdatedRecords=1,Details="Datensatz="+session.Id+"; Revision="+nextRevision+"; Inhaltsprüfsumme="+checksum+"; Sicherung="+safetyBackupPath});
SaveData();
}
}
} finally { dialog.Dispose(); }
} catch(Exception exception) {
// The recovery call's text is appended to the original error message.
W500Localization.ShowMessage(exception.Message+W1101RecoverExchange(importSnapshot,exception,"SMX-Korrektur"), "SMX-Korrektur", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
}
/// <summary>
/// Builds a period selector with preset ranges and date pickers; initially both pickers show the
/// range resolved for index 0.
/// </summary>
private W1101PeriodControls W1101CreatePeriodControls() {
var today=DateTime.Today;var resolved=WDevelopmentPeriods.Resolve(0,today,today,today);
var result=new W1101PeriodControls {Period=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=210,DropDownWidth=300,Tag="NO_LOCALIZE"},From=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=125,Value=resolved[0]},To=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=125,Value=resolved[1]},Panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=true,Tag="NO_LOCALIZE"}};
// Items in order: previous month, three month-range entries, then the free period.
result.Period.Items.Add(W1101Text.T("PreviousMonth"));for(int months=1;months<4;months++) result.Period.Items.Add(W1101Text.F("Months",WDevelopmentPeriods.MonthsForSelection(months)));result.Period.Items.Add(W1101Text.T("FreePeriod"));result.Period.SelectedIndex=0;
result.Panel.Controls.AddRange(new Control[] { W1101FilterLabel("Period"),result.Period,W1101FilterLabel("From"),result.From,W1101FilterLabel("To"),result.To });
// Choosing a preset disables the pickers and overwrites their values with the resolved range; only
// the custom index enables manual dates.
result.Period.SelectedIndexChanged+=delegate{bool custom=result.Period.SelectedIndex==WDevelopmentPeriods.CustomIndex;result.From.Enabled=custom;result.To.Enabled=custom;if(!custom){var dates=WDevelopmentPeriods.Resolve(result.Period.SelectedIndex,DateTime.Today,result.From.Value,result.To.Value);result.From.Value=dates[0];result.To.Value=dates[1];}};
// Disabled at first because index 0 is a preset.
result.From.Enabled=false;result.To.Enabled=false;
WAttachDevelopmentPeriodHelp(result.Panel,result.Period,result.From,result.To);
return result;
}
/// <summary>
/// One shared tooltip is disposed together with the owner control.
/// </summary>
private static void WAttachDevelopmentPeriodHelp(Control owner,params Control[] fields) {
string help=W1101Text.T("PeriodHint");var tooltip=new ToolTip{ShowAlways=true,AutoPopDelay=15000};
foreach(var field in fields) { field.AccessibleDescription=help; tooltip.SetToolTip(field,help); }
owner.Disposed+=delegate { tooltip.Dispose(); };
}
private static Label W1101FilterLabel(string key) { return new Label{Text=W1101Text.T(key),AutoSize=true,Margin=new Padding(7,7,4,2),Tag="NO_LOCALIZE"}; }
/// <summary>
/// With includeAll, an empty first choice stands for all shooters. Demo and null members are
/// skipped, and the rest are sorted by last then first name.
/// </summary>
private ComboBox W1101ShooterCombo(bool includeAll) {
var combo=new ComboBox{Width=310,DropDownStyle=ComboBoxStyle.DropDownList,Tag="NO_LOCALIZE"};
if(includeAll) combo.Items.Add(new W1101ShooterChoice());
foreach(var member in (data.Members??new List<MemberRecord>()).Where(delegate (MemberRecord x){return x!=null&&!x.IsDemo;}).OrderBy(delegate(MemberRecord x){return x.LastName;}).ThenBy(delegate(MemberRecord x){return x.FirstName;})) combo.Items.Add(new W1101ShooterChoice{Member=member});
if(combo.Items.Count>0) combo.SelectedIndex=0;return combo;
}
/// <summary>
/// Re-resolves the selected member by Id, ignoring case, against the current data; returns null for
/// the "all" choice or when the member is gone.
/// </summary>
private MemberRecord W1101CurrentMember(ComboBox combo) {
var choice=combo.SelectedItem as W1101ShooterChoice;if(choice==null||choice.Member==null) return null;
return (data.Members??new List<MemberRecord>()).FirstOrDefault(delegate (MemberRecord x) { return x!=null&&string.Equals(x.Id,choice.Member.Id,StringComparison.OrdinalIgnoreCase); });
}
private static DataGridView W1101NewGrid(params string[] columns) {
var grid=new DataGridView {Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=true,RowHeadersVisible=false,AutoGenerateColumns=false,Tag="NO_LOCALIZE"};
// The "%" header is kept literally; other headers are localized keys.
foreach(var column in columns) grid.Columns.Add(column,column=="%"?"%":W1101Text.T(column));
return grid;
}
private void ShowW1101ExternalCompetitions() {
using(var form=new Form {Text=W1101Text.T("Route.external"),Size=new Size(1160,760),MinimumSize=new Size(850,580),StartPosition=FormStartPosition.CenterParent,AutoScaleMode=AutoScaleMode.Dpi}) {
var root=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(12),Tag="NO_LOCALIZE"};
// Four fixed-height rows for the hint, shooter, period and checkbox; the grid and detail box share
// the rest 65/35.
float[] heights=new float[] {60,42,70,52};foreach(float height in heights) root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
root.RowStyles.Add(new RowStyle(SizeType.Percent,65));root.RowStyles.Add(new RowStyle(SizeType.Percent,35));root.RowStyles.Add(new RowStyle(SizeType.Absolute,104));
root.Controls.Add(new Label {Text=W1101Text.T("ExternalHint"),Dock=DockStyle.Fill,Tag="NO_LOCALIZE"},0,0);
var shooter=W1101ShooterCombo(true);var shooterPanel=new FlowLayoutPanel {Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};shooterPanel.Controls.AddRange(new Control[] {W1101FilterLabel("Shooter"),shooter});root.Controls.Add(shooterPanel,0,1);
var dates=W1101CreatePeriodControls();root.Controls.Add(dates.Panel,0,2);
var include=new CheckBox {Text=W1101Text.T("ExternalInclude"),Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};root.Controls.Add(include,0,3);
var grid=W1101NewGrid("Date","Shooter","Event","Organizer","Location","Level","Discipline","Result","Placement","Participants","Revision");root.Controls.Add(grid,0,4);
var detail=new TextBox {Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};root.Controls.Add(detail,0,5);
var actions=new FlowLayoutPanel {Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=true,Tag="NO_LOCALIZE"};
var close=W1101UiSettings.NewButton("Close");var toM=W1101UiSettings.NewButton("ReturnToM");var editButton=W1101UiSettings.NewButton("EditEvent");var pdf=W1101UiSettings.NewButton("PrintPdf");var csv=W1101UiSettings.NewButton("ExportCsv");
actions.Controls.AddRange(new Control[] {close,toM,editButton,pdf,csv});root.Controls.Add(actions,0,6);
// Set while refresh assigns include.Checked, so the CheckedChanged handler doesn't save that
// programmatic change.
bool changing=false;
Action refresh=delegate {
var member=W1101CurrentMember(shooter);changing=true;include.Enabled=member!=null&&!readOnlyMode&&!W6100MultiUser.ClientModeSelected;include.Checked=member!=null&&member.ExternalResultsInOverallStatistics==true;changing=false;
grid.Rows.Clear();detail.Clear();
// A reversed period shows a message and leaves the grid empty.
if(dates.From.Value.Date>dates.To.Value.Date){detail.Text=W1101Text.T("InvalidPeriod");return;}
// Only championship-type sessions are listed, newest first.
foreach(var session in (data.MobileSessions??new List<MobileSessionRecord>()).Where(delegate(MobileSessionRecord x){return x!=null&&W1101Performance.TypeKey(x.Type)=="meisterschaft";}).OrderByDescending(delegate(MobileSessionRecord x){return x.Date;})) {
DateTime date;
// Sessions whose date can't be parsed are skipped silently.
if(!W1101Performance.TryDate(session.Date,out date)||date.Date<dates.From.Value.Date||date.Date>dates.To.Value.Date)continue;
if(member!=null&&!string.Equals(member.Id,session.MemberId,StringComparison.OrdinalIgnoreCase))continue;
// The row tag carries the session for detail, edit and export handlers.
var index=grid.Rows.Add(date.ToShortDateString(),session.SenderName,session.EventName,session.EventOrganizer,session.EventLocation,session.ChampionshipLevel,SmxMobileDisciplineText(session),session.Total.ToString("0.##"),session.Placement,session.ParticipantCount,session.Revision);grid.Rows[index].Tag=session;
}
editButton.Enabled=!readOnlyMode&&!W6100MultiUser.ClientModeSelected;
};
shooter.SelectedIndexChanged+=delegate{refresh();};dates.Period.SelectedIndexChanged+=delegate{refresh();};dates.From.ValueChanged+=delegate{refresh();};dates.To.ValueChanged+=delegate{refresh();};
include.CheckedChanged+=delegate {
if(changing)return;var member=W1101CurrentMember(shooter);if(member==null)return;
// On failure, the refresh below resets the checkbox to the stored member value.
try{W1101SetExternalStatistics(member,include.Checked);}catch(Exception exception){MessageBox.Show(form,W1101Text.T("SaveFailed")+Environment.NewLine+exception.Message,form.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);}
refresh();
};
// Details show only the first selected row.
grid.SelectionChanged+=delegate {var session=grid.SelectedRows.Count==0?null:grid.SelectedRows[0].Tag as MobileSessionRecord;detail.Text=session==null?"":BuildSmxMobileDetails(session);};
toM.Click+=delegate {var selected=grid.SelectedRows.Cast<DataGridViewRow>().Select(x=>x.Tag as MobileSessionRecord).Where(x=>x!=null).ToList();if(selected.Count==0){MessageBox.Show(form,W1101Text.T("SelectRows"),form.Text);return;}W1101ExportMobileSelection(selected,null,false);};
// Editing needs exactly one selected row; the grid is rebuilt afterwards to show the new revision.
editButton.Click+=delegate {if(grid.SelectedRows.Count!=1){MessageBox.Show(form,W1101Text.T("SelectRows"),form.Text);return;}var session=grid.SelectedRows[0].Tag as MobileSessionRecord;if(session!=null){W1101EditMobileSession(session);refresh();}};
pdf.Click+=delegate {W1101PrintGrid(grid,form.Text);};csv.Click+=delegate {W1101ExportGridCsv(grid);};close.Click+=delegate {form.Close();};
// The initial refresh fills the grid before the dialog is shown.
form.CancelButton=close;form.Controls.Add(root);refresh();
W400ThemeManager.ShowDialogPrepared(form,this);
}
}
}
}
