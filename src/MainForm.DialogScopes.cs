/*
 * Holds the small closure classes behind two MainForm dialogs. The team handoff turns a checked
 * set of shooters' performance rows into a WV2TeamDraft and hands it to a competition. The return
 * dialog lists a member's native competition results and mobile sessions and exports a selection.
 * TransferTeam reads its inputs through WV2TeamScope, writes the team store and the shared
 * owner.data, and restores a clone of that data on failure. ReturnGridScope fills the grid whose
 * row Tags later drive export and edit. The remaining classes hold single predicates that match
 * filters used inline in those methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SchiesssportManagerW
{
public partial class MainForm : Form
{
private sealed partial class WV2TeamTransferScope {
/// <summary>
/// Runs the whole handoff in a fixed order: validate the input, build the draft, ask the user to
/// confirm, then persist the draft, hand it off, log and save. Every early return before the
/// confirmation leaves both the team store and owner.data untouched.
/// </summary>
internal void TransferTeam(object a, System.EventArgs b) {
// requireTeamRule signals a missing or invalid team rule by throwing; only its message is shown
// and the transfer stops.
try { requireTeamRule();} catch(Exception ex) { W500Localization.ShowMessage(ex.Message); return;}
// EndEdit commits a checkbox the user is still editing, so the last click counts. A row counts as
// chosen only when column 0 holds a boxed true, and its Tag is read as a WV2PerformanceRow.
teamScope.grid.EndEdit(); var chosen=teamScope.grid.Rows.Cast<DataGridViewRow>().Where(r=>true.Equals(r.Cells[0].Value)).Select(r=>(WV2PerformanceRow)r.Tag).ToList();
// The selection must match the team size exactly, name each member once (case-insensitive, so "A7"
// and "a7" collide), have no blank member id, and share exactly one comparison profile. Example:
// size 3 with members A, B, B gives 2 distinct ids for 3 rows and is refused.
if(chosen.Count!=(int)teamScope.size.Value || chosen.Select(x=>x.MemberId).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=chosen.Count || chosen.Any(x=>string.IsNullOrWhiteSpace(x.MemberId)) || chosen.Select(x=>x.Profile).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=1){
 W500Localization.ShowMessage(WV2Text.T("Bitte die gewünschte Anzahl unterschiedlicher Schützen mit demselben Vergleichsprofil auswählen."));return;}
if(teamScope.competition.SelectedIndex<0){
 W500Localization.ShowMessage(WV2Text.T("Bitte einen Zielwettkampf anlegen oder auswählen."));return;}
// Discipline, federation, weapon type and distance of the draft come from the first active mobile
// session of the first chosen shooter that has the chosen profile.
var selectedMobile=teamScope.pageScope.owner.data.MobileSessions.Where(WV2AnalysisCore.Active).First(x=>WV2AnalysisCore.Same(x.MemberId,chosen[0].MemberId)&&WV2AnalysisCore.Same(WV2AnalysisCore.Profile(x),chosen[0].Profile));
// From and To are reduced to plain dates without time; ModifiedUtc is stamped with the current UTC
// time.
var draft=new WV2TeamDraft{TeamSize=(int)teamScope.size.Value,CountedScores=(int)teamScope.countedScores.Value,RuleDescription=teamScope.teamRule.Text.Trim(),Name=teamScope.teamName.Text.Trim(),CompetitionId=teamScope.competitions[teamScope.competition.SelectedIndex].Id,DisciplineCode=selectedMobile.DisciplineCode,Federation=selectedMobile.Federation,WeaponType=selectedMobile.WeaponType,Distance=selectedMobile.Distance,Profile=chosen[0].Profile,MemberIds=chosen.Select(x=>x.MemberId).ToList(),From=teamScope.from.Value.Date,To=teamScope.to.Value.Date,ModifiedUtc=DateTime.UtcNow};
// The active draft's Id is reused when that draft is still in status "Entwurf", or when name,
// competition, profile and member list (same order) are identical. The RemoveAll further down then
// replaces that draft instead of adding a second one.
if(teamScope.activeDraft!=null&&(teamScope.activeDraft.Status=="Entwurf" || teamScope.activeDraft.Name==draft.Name&&teamScope.activeDraft.CompetitionId==draft.CompetitionId&&teamScope.activeDraft.Profile==draft.Profile&&teamScope.activeDraft.MemberIds.SequenceEqual(draft.MemberIds)))draft.Id=teamScope.activeDraft.Id;
// ValidateHandoff checks the draft against the current data; all messages are shown together, one
// per line, and nothing is written.
var errors=WV2AnalysisCore.ValidateHandoff(teamScope.pageScope.owner.data,draft);if(errors.Count>0){W500Localization.ShowMessage(string.Join(Environment.NewLine,errors));return;}
// The confirmation lists team, target competition, size, counted scores, rule and each shooter's
// average with up to two decimals. The default button is No, and anything but Yes cancels.
if(W500Localization.ShowMessage(draft.Name+Environment.NewLine+teamScope.competitions[teamScope.competition.SelectedIndex]+Environment.NewLine+WPWorkflowText.T("Mannschaftsgröße")+": "+draft.TeamSize+" · "+WPWorkflowText.T("Gewertete Leistungen")+": "+draft.CountedScores+Environment.NewLine+draft.RuleDescription+Environment.NewLine+WPWorkflowText.T("Übergeben werden Meldungen und Mannschaftszuordnungen. Trainingswerte ergeben keine Wettkampfpunkte.")+Environment.NewLine+Environment.NewLine+string.Join(Environment.NewLine,chosen.Select(x=>x.Shooter+" · Ø "+x.Average.ToString("0.##")).ToArray())+Environment.NewLine+Environment.NewLine+WV2Text.T("Die Mannschaft wird als Meldung übergeben. Vorhandene Ergebnisse bleiben erhalten."),WV2Text.T("Mannschaftsübergabe prüfen"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
// The clone is the rollback point: on any later exception owner.data is reset to it unless
// IsW6100GenerationConflict recognises the exception, and the message is shown either way. The
// safety backup is created before anything is written.
var before=teamScope.pageScope.owner.CloneW1800AppData(teamScope.pageScope.owner.data);try{
teamScope.pageScope.owner.CreateW1703ImportSafetyBackup();
// The draft is stored before the handoff, so its record exists even if the handoff or the save
// fails; any draft with the same Id is dropped first.
teamScope.store.Drafts.RemoveAll(d=>d.Id==draft.Id);teamScope.store.Drafts.Add(draft);WV2AnalysisCore.SaveTeams(teamScope.pageScope.owner.dataDirectory,teamScope.store);
// count is the number of new entries reported by Handoff and goes into both the import log and the
// receipt.
var count=WV2AnalysisCore.Handoff(teamScope.pageScope.owner.data,draft);
// Only one log entry per draft Id: handing the same draft over again adds no second
// "Mannschaftsübergabe" record.
if(!teamScope.pageScope.owner.data.ImportLogs.Any(log=>log.ImportType=="Mannschaftsübergabe"&&log.SourceFile==draft.Id))teamScope.pageScope.owner.data.ImportLogs.Add(new ImportLogRecord{ImportType="Mannschaftsübergabe",SourceSystem="W",SourceFile=draft.Id,NewRecords=count,Details=draft.Name+"; "+chosen.Count+" Schützen; Ziel="+draft.CompetitionId});
teamScope.pageScope.owner.SaveData();
// Status and receipt are set only after SaveData succeeded. The receipt is the local time as
// dd.MM.yyyy HH:mm:ss, then the shooter count and the number of new entries.
draft.Status="Übergeben";draft.Receipt=DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")+" · "+chosen.Count+" "+WV2Text.T("Schützen")+" · "+WV2Text.T("Neue Meldungen")+": "+count;
// A failure here is only reported: the entries are already saved, and catching it here keeps the
// outer catch from rolling owner.data back.
try{WV2AnalysisCore.SaveTeams(teamScope.pageScope.owner.dataDirectory,teamScope.store);}catch(Exception persistenceEx){W500Localization.ShowMessage(WV2Text.T("Die Meldungen sind gespeichert. Der Mannschaftsstatus konnte nicht aktualisiert werden.")+Environment.NewLine+persistenceEx.Message);}
teamScope.details.Text=draft.Status+Environment.NewLine+draft.Receipt;
// The draft list is rebuilt with a leading extra entry followed by every stored draft, and the
// handed-off draft is selected again.
teamScope.drafts.Items.Clear();teamScope.drafts.Items.Add(WV2Text.T(""));foreach(var d in teamScope.store.Drafts)teamScope.drafts.Items.Add(d);teamScope.drafts.SelectedItem=draft;
teamScope.pageScope.owner.RefreshHistory();teamScope.pageScope.owner.RefreshParticipantViews();
}catch(Exception ex){if(!MainForm.IsW6100GenerationConflict(ex))teamScope.pageScope.owner.data=before;W500Localization.ShowMessage(ex.Message);}
}
}
/// <summary>
/// Predicate form of the session match used for selectedMobile: same member and same comparison
/// profile as the first chosen row, so chosen must hold at least one row.
/// </summary>
private sealed class TeamChoiceScope {
public System.Collections.Generic.List<WV2PerformanceRow> chosen;
internal bool IsChosenProfileSession(MobileSessionRecord x){return WV2AnalysisCore.Same(x.MemberId,chosen[0].MemberId)&&WV2AnalysisCore.Same(WV2AnalysisCore.Profile(x),chosen[0].Profile);}
}
/// <summary>
/// Predicates matching a draft by Id and its handoff log entry by type and draft Id, the same tests
/// as TransferTeam's RemoveAll and Any checks.
/// </summary>
private sealed class TeamDraftScope {
public WV2TeamDraft draft;
internal bool IsSameDraft(WV2TeamDraft d){return d.Id==draft.Id;}
internal bool IsHandoffLog(ImportLogRecord log){return log.ImportType=="Mannschaftsübergabe"&&log.SourceFile==draft.Id;}
}
/// <summary>
/// State of the return dialog: the owning form, whether export goes via LAN (passed to
/// W1101ExportMobileSelection), and the dialog form that CloseForm closes.
/// </summary>
private sealed class ReturnDialogScope {
public MainForm owner;
public bool viaLan;
public System.Windows.Forms.Form form;
internal void CloseForm(object a, System.EventArgs b) {
form.Close();
}
}
private sealed class ReturnGridScope {
public System.Windows.Forms.DataGridView grid;
public System.Windows.Forms.ComboBox shooter;
public System.Action refresh;
public MainForm.ReturnDialogScope dialog;
/// <summary>
/// Rebuilds the grid for the shooter selected in the combo box; with no member the grid stays
/// empty. Each row's Tag carries a W2103ReturnChoice that export and edit read back.
/// </summary>
internal void FillGrid() {
// Native results come first: non-demo competitions newest first, then that member's non-demo
// participant entries, member id compared case-insensitively. A withdrawn participant or a
// withdrawn competition marks the row withdrawn; otherwise the localized competition status is
// shown, "Entwurf" when none is set.
grid.Rows.Clear(); var member=dialog.owner.W1101CurrentMember(shooter); if(member==null)return; foreach(var c in dialog.owner.data.Competitions.Where(x=>!x.IsDemo).OrderByDescending(x=>x.Date)){foreach(var p in (c.Participants??new List<ParticipantResult>()).Where(x=>x!=null&&!x.IsDemo&&string.Equals(x.MemberId,member.Id,StringComparison.OrdinalIgnoreCase))){int i=grid.Rows.Add(c.Date.ToShortDateString(),"W",c.EventType,c.Name,c.DisciplineCode+" · "+c.DisciplineName,p.Total.ToString("0.##"),W1101Exchange.IsWithdrawn(p.RecordStatus)||W1101Exchange.IsWithdrawn(c.RecordStatus)?W1101Text.T("Withdrawn"):W1101Text.T("NativeResult")+" · "+W500Localization.ProgramText(c.Status??"Entwurf"),p.Revision);grid.Rows[i].Tag=new W2103ReturnChoice{Competition=c,Participant=p};}}
// Mobile sessions follow, newest first. A session from origin system "W" whose OriginRecordId
// equals an existing "competitionId:participantId" pair (e.g. "C1:P7") is skipped, because that
// result already appears as a native row.
foreach(var m in dialog.owner.data.MobileSessions.Where(x=>x!=null&&string.Equals(x.MemberId,member.Id,StringComparison.OrdinalIgnoreCase)).OrderByDescending(x=>x.Date)){if(m.OriginSystem=="W"&&dialog.owner.data.Competitions.Any(c=>c!=null&&(c.Participants??new List<ParticipantResult>()).Any(p=>p!=null&&c.Id+":"+p.Id==m.OriginRecordId)))continue;int i=grid.Rows.Add(m.Date,"M",dialog.owner.SmxMobileTypeText(m.Type),m.EventName,dialog.owner.SmxMobileDisciplineText(m),m.Total.ToString("0.##"),W1101Exchange.IsWithdrawn(m.RecordStatus)?W1101Text.T("Withdrawn"):W1101Text.T("MVersion"),m.Revision);grid.Rows[i].Tag=new W2103ReturnChoice{Mobile=m};}
// Clearing the selection makes export act only on rows the user picks.
grid.ClearSelection();
}
internal void RefreshClicked(object a, System.EventArgs b) {
refresh();
}
/// <summary>
/// Builds the export set from the selected rows and passes it to W1101ExportMobileSelection
/// together with a callback that records newly prepared native returns in owner.data. Read-only
/// mode shows the expiry notice; client mode returns silently.
/// </summary>
internal void ExportClicked(object a, System.EventArgs b) {
if(dialog.owner.readOnlyMode) { dialog.owner.ShowExpiredNotice(); return; }
if(W6100MultiUser.ClientModeSelected)return; try{var member=dialog.owner.W1101CurrentMember(shooter);if(member!=null){
// The recipient is the member's stored exchange id; otherwise it is taken from the member's mobile
// sessions only when they carry exactly one distinct id (ordinal). None or several ids throw and
// the message is shown. For a native row, place and total come from W1130Ranking: third of twelve
// rows in the participant's value class gives place 3, total 12; an unranked participant gives 0
// and 0. Two stored returns for one origin and recipient make SingleOrDefault throw.
string recipient=member.MExchangeShooterId;if(string.IsNullOrEmpty(recipient)){var stored=dialog.owner.data.MobileSessions.Where(x=>x!=null&&x.MemberId==member.Id&&!string.IsNullOrEmpty(x.ExchangeShooterId)).Select(x=>x.ExchangeShooterId).Distinct(StringComparer.Ordinal).ToArray();if(stored.Length==1)recipient=stored[0];}if(string.IsNullOrEmpty(recipient))throw new InvalidDataException(W1101Text.T("ImportMIdentityFirst"));var exported=new List<MobileSessionRecord>();var native=new List<MobileSessionRecord>();var recipientMember=new MemberRecord{Id=member.Id,MExchangeShooterId=recipient,FirstName=member.FirstName,LastName=member.LastName,UserCode=member.UserCode,IsDemo=member.IsDemo};foreach(DataGridViewRow row in grid.SelectedRows){var choice=row.Tag as W2103ReturnChoice;if(choice==null)continue;if(choice.Mobile!=null){exported.Add(choice.Mobile);continue;}var origin=choice.Competition.Id+":"+choice.Participant.Id;var existing=dialog.owner.data.MobileSessions.SingleOrDefault(x=>x!=null&&x.OriginSystem=="W"&&x.OriginRecordId==origin&&x.ExchangeShooterId==recipient);var ranked=W1130Ranking.Build(choice.Competition,dialog.owner.data);var ranking=ranked.FirstOrDefault(x=>x.ParticipantId==choice.Participant.Id);int place=ranking!=null?ranking.Place:0;int total=ranking!=null?ranked.Count(x=>x.ValueClass==ranking.ValueClass):0;
// PrepareNativeReturn receives the existing return, if any; when it hands back that same object
// nothing new is stored, otherwise the result is queued in native. In the callback a safety backup
// and a clone precede the change, old returns for the same origin and recipient are replaced, the
// recipient is written to the member, one log entry counts them, and a failure is rethrown as
// IOException with W1101RecoverExchange's text appended.
var prepared=W1101Exchange.PrepareNativeReturn(choice.Competition,choice.Participant,recipientMember,recipient,existing,DateTime.UtcNow,place,total);exported.Add(prepared);if(!ReferenceEquals(existing,prepared))native.Add(prepared);}dialog.owner.W1101ExportMobileSelection(exported,()=>{if(native.Count==0)return;var safety=dialog.owner.CreateW1703ImportSafetyBackup();var before=dialog.owner.CloneW1800AppData(dialog.owner.data);try{member.MExchangeShooterId=recipient;foreach(var prepared in native){dialog.owner.data.MobileSessions.RemoveAll(x=>x!=null&&x.OriginSystem=="W"&&x.OriginRecordId==prepared.OriginRecordId&&x.ExchangeShooterId==recipient);dialog.owner.data.MobileSessions.Add(prepared);}dialog.owner.data.ImportLogs.Add(new ImportLogRecord{SourceSystem="W",ImportType="W-M-Ergebnisexport",UpdatedRecords=native.Count,Details="Schütze="+recipient+"; Sicherung="+safety});dialog.owner.SaveData();}catch(Exception ex){throw new IOException(ex.Message+dialog.owner.W1101RecoverExchange(before,ex,"W-M-Ergebnisexport"),ex);}},dialog.viaLan);
// The grid is refreshed once the export call returns; every exception in the method ends in one
// error message box.
refresh();}}catch(Exception ex){W500Localization.ShowMessage(ex.Message,W1101Text.T("ReturnPackage"),MessageBoxButtons.OK,MessageBoxIcon.Error);}
}
/// <summary>
/// Exactly one row must be selected; only mobile sessions can be edited here, native results show a
/// hint instead.
/// </summary>
internal void EditClicked(object a, System.EventArgs b) {
if(grid.SelectedRows.Count!=1){W500Localization.ShowMessage(W1101Text.T("SelectRows"));return;}
var sel=grid.SelectedRows[0].Tag as W2103ReturnChoice; if(sel!=null&&sel.Mobile!=null){dialog.owner.W1101EditMobileSession(sel.Mobile);refresh();}else W500Localization.ShowMessage(W1101Text.T("EditNativeResult"));
}
}
/// <summary>
/// Holds member-match predicates equivalent to FillGrid's filters; participants additionally
/// exclude demo entries and null entries never match.
/// </summary>
private sealed class ReturnMemberFilter {
public MemberRecord member;
public System.Func<ParticipantResult,bool> participantFilter;
public System.Func<MobileSessionRecord,bool> mobileFilter;
internal bool IsMemberParticipant(ParticipantResult x){return x!=null&&!x.IsDemo&&string.Equals(x.MemberId,member.Id,StringComparison.OrdinalIgnoreCase);}
internal bool IsMemberSession(MobileSessionRecord x){return x!=null&&string.Equals(x.MemberId,member.Id,StringComparison.OrdinalIgnoreCase);}
}
/// <summary>
/// Tests whether a competition has a participant whose "competitionId:participantId" key equals the
/// session's OriginRecordId, the test FillGrid uses to skip sessions.
/// </summary>
private sealed class ReturnMobileScope {
public MobileSessionRecord mobile;
internal bool HasNativeOrigin(CompetitionRecord c){return c!=null&&(c.Participants??new List<ParticipantResult>()).Any(p=>p!=null&&c.Id+":"+p.Id==mobile.OriginRecordId);}
}
/// <summary>
/// Matches the member's sessions that carry an exchange id, comparing member ids ordinally as
/// ExportClicked does.
/// </summary>
private sealed class ReturnMemberScope {
public MemberRecord member;
public MainForm.ReturnGridScope gridScope;
internal bool HasExchangeShooterId(MobileSessionRecord x){return x!=null&&x.MemberId==member.Id&&!string.IsNullOrEmpty(x.ExchangeShooterId);}
}
private sealed class ReturnExportScope {
public string recipient;
public System.Collections.Generic.List<MobileSessionRecord> native;
public MainForm.ReturnMemberScope memberScope;
/// <summary>
/// Same storage step as ExportClicked's callback: with no queued returns it does nothing; otherwise
/// backup, clone, replace per origin and recipient, log and save, rethrowing failures as
/// IOException with the recovery text.
/// </summary>
internal void StoreNativeReturns(){if(native.Count==0)return;var safety=memberScope.gridScope.dialog.owner.CreateW1703ImportSafetyBackup();var before=memberScope.gridScope.dialog.owner.CloneW1800AppData(memberScope.gridScope.dialog.owner.data);try{memberScope.member.MExchangeShooterId=recipient;foreach(var prepared in native){memberScope.gridScope.dialog.owner.data.MobileSessions.RemoveAll(x=>x!=null&&x.OriginSystem=="W"&&x.OriginRecordId==prepared.OriginRecordId&&x.ExchangeShooterId==recipient);memberScope.gridScope.dialog.owner.data.MobileSessions.Add(prepared);}memberScope.gridScope.dialog.owner.data.ImportLogs.Add(new ImportLogRecord{SourceSystem="W",ImportType="W-M-Ergebnisexport",UpdatedRecords=native.Count,Details="Schütze="+recipient+"; Sicherung="+safety});memberScope.gridScope.dialog.owner.SaveData();}catch(Exception ex){throw new IOException(ex.Message+memberScope.gridScope.dialog.owner.W1101RecoverExchange(before,ex,"W-M-Ergebnisexport"),ex);}}
}
/// <summary>
/// Finds the ranking row of the chosen participant.
/// </summary>
private sealed class ReturnChoiceScope {
public MainForm.W2103ReturnChoice choice;
public MainForm.ReturnExportScope exportScope;
internal bool IsChosenParticipant(RankedRow x){return x.ParticipantId==choice.Participant.Id;}
}
/// <summary>
/// Predicates for the existing return of one origin key and recipient, and for ranking rows in the
/// same value class as ranked, whose count gives the total.
/// </summary>
private sealed class ReturnOriginScope {
public string origin;
public RankedRow ranked;
public MainForm.ReturnChoiceScope choiceScope;
internal bool IsExistingReturn(MobileSessionRecord x){return x!=null&&x.OriginSystem=="W"&&x.OriginRecordId==origin&&x.ExchangeShooterId==choiceScope.exportScope.recipient;}
internal bool IsSameValueClass(RankedRow x){return x.ValueClass==ranked.ValueClass;}
}
/// <summary>
/// Matches stored returns that a newly prepared one replaces: same origin key and same recipient.
/// </summary>
private sealed class PreparedReturnScope {
public MobileSessionRecord prepared;
public MainForm.ReturnExportScope exportScope;
internal bool IsReplacedReturn(MobileSessionRecord x){return x!=null&&x.OriginSystem=="W"&&x.OriginRecordId==prepared.OriginRecordId&&x.ExchangeShooterId==exportScope.recipient;}
}
/// <summary>
/// Matches profiles of the given federation and weapon type, both compared case-insensitively, that
/// name a non-blank distance.
/// </summary>
private sealed class DistanceProfileScope
{
public string federation;
public string weapon;
public System.Func<DisciplineProfile,bool> profileFilter;
internal bool HasDistance(DisciplineProfile x){return string.Equals(x.Federation,federation,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.WeaponType,weapon,StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(x.Distance);}
}
/// <summary>
/// Compares a distance to the stored one case-insensitively.
/// </summary>
private sealed class DistanceScope
{
public string distance;
internal bool IsSameDistance(string x){return string.Equals(x,distance,StringComparison.OrdinalIgnoreCase);}
}
/// <summary>
/// Invitation dialog state; IsFollowUpPackage picks packages whose ParentPackageId equals this
/// invitation's PackageId, and null entries never match.
/// </summary>
private sealed class InvitationScope
{
    public Form form;
    public W1800StarterPackage invitation;
    public MainForm owner;
    internal void CloseForm(object sender, EventArgs actionEventArgs)
    {
        form.Close();
    }

    internal bool IsFollowUpPackage(W1800StarterPackage x)
    {
        return x != null && x.ParentPackageId == invitation.PackageId;
    }
}
private sealed partial class InvitationSubmissionScope
{
    public DataGridView grid;
    public MainForm.InvitationScope invitationScope;
}
}
}
