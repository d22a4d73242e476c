/*
 * Builds a modal window that turns recorded mobile sessions into per-shooter performance rows,
 * filtered by date range, discipline, weapon type, shooter and training-only, and shows them in a
 * grid with summary figures and CSV export. In team mode the same rows can be ticked, saved as
 * team drafts and handed to a competition's registration file. All saves and hand-offs run inside
 * TryCommitW6100 together with a rewrite of the team store and registration XML. The file also
 * creates full W/M backup archives and restores them. A restore saves the current state first and
 * rolls the team file, training journal and in-memory data back if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        /// <summary>
        /// Picks the window title from the mode string, and any unknown mode falls back to shooter
        /// comparison. The layout, filter controls and extra buttons change only for "teams". In
        /// that mode the grid gets a leading checkbox column and a lower panel for the target
        /// competition, counted scores, rule and stored drafts.
        /// </summary>
        private void ShowWV2Analysis(string mode)
        {
            bool teams=mode=="teams";
            string title=teams ? "Mannschaften bilden und übergeben" : mode=="weapons" ? "Waffengattungen vergleichen" : mode=="disciplines" ? "Disziplinen auswerten" : mode=="trend" ? "Leistungsentwicklung aus M" : "Schützen vergleichen";
            WV2FilterState state;
            // Filter settings are kept per mode in wv2Filters, and an empty state is created the
            // first time a mode is opened. The controls below start from these values.
            if(!wv2Filters.TryGetValue(mode,out state)) { state=new WV2FilterState(); wv2Filters.Add(mode,state); }
            using(Form form=new Form { Text=WV2Text.T(title)+" · "+W400Edition.VersionText, Size=new Size(1280,820), MinimumSize=new Size(980,650), StartPosition=FormStartPosition.CenterParent, AutoScaleMode=AutoScaleMode.Dpi, Font=new Font("Segoe UI",10) })
            {
                // Rows from top to bottom: title, filters, hint, grid, details, the team panel in
                // team mode only, and buttons. That gives seven rows for teams and six otherwise.
                // The grid takes the only percentage row, so it absorbs all resizing.
                TableLayoutPanel root=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(14), ColumnCount=1, RowCount=teams ? 7 : 6, Tag="NO_NUMBER" };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute,120));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
                root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute,teams ? 94 : 62));
                if(teams) root.RowStyles.Add(new RowStyle(SizeType.Absolute,120));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
                Label title1=WV2Label(title); title1.Font=new Font("Segoe UI",15,FontStyle.Bold); root.Controls.Add(title1,0,0);
                TableLayoutPanel filters=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=6, RowCount=4, Tag="NO_NUMBER" };
                foreach(float width in new[]{12f,23f,10f,23f,10f,22f}) filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,width));
                filters.RowStyles.Add(new RowStyle(SizeType.Percent,25)); filters.RowStyles.Add(new RowStyle(SizeType.Percent,25)); filters.RowStyles.Add(new RowStyle(SizeType.Percent,25)); filters.RowStyles.Add(new RowStyle(SizeType.Percent,25));
                DateTimePicker from=new DateTimePicker { Dock=DockStyle.Fill, Format=DateTimePickerFormat.Short, Value=state.From, Margin=new Padding(5) };
                DateTimePicker to=new DateTimePicker { Dock=DockStyle.Fill, Format=DateTimePickerFormat.Short, Value=state.To, Margin=new Padding(5) };
                ComboBox discipline=WV2Select(); ComboBox weapon=WV2Select(); ComboBox member=WV2Select();
                // Both code lists start with an empty entry so their indices match the combo
                // boxes, where item 0 is the "all" entry. Values are deduplicated
                // case-insensitively, so "lg" and "LG" appear once, and only sessions accepted by
                // WV2AnalysisCore.Active are used.
                List<string> codes=new List<string>{ "" }; codes.AddRange(data.MobileSessions.Where(WV2AnalysisCore.Active).Select(x=>x.DisciplineCode ?? "").Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x));
                List<string> weapons=new List<string>{ "" }; weapons.AddRange(data.MobileSessions.Where(WV2AnalysisCore.Active).Select(x=>x.WeaponType ?? "").Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x));
                List<MemberRecord> members=data.Members.Where(x=>x!=null).OrderBy(x=>x.LastName).ThenBy(x=>x.FirstName).ToList();
                discipline.Items.Add(WV2Text.T("Alle Disziplinen")); discipline.Items.AddRange(codes.Skip(1).ToArray());
                weapon.Items.Add(WV2Text.T("Alle Waffengattungen")); weapon.Items.AddRange(weapons.Skip(1).ToArray());
                member.Items.Add(WV2Text.T("Alle Schützen")); foreach(MemberRecord x in members) member.Items.Add(x.FullName+" · "+x.Club);
                // FindIndex returns -1 when the stored value is missing or null, and Math.Max
                // turns that into 0, the "all" entry.
                discipline.SelectedIndex=Math.Max(0,codes.FindIndex(x=>string.Equals(x,state.Discipline,StringComparison.OrdinalIgnoreCase)));
                weapon.SelectedIndex=Math.Max(0,weapons.FindIndex(x=>string.Equals(x,state.Weapon,StringComparison.OrdinalIgnoreCase)));
                // The member list has no placeholder, so the found index is shifted by one. A
                // stored member at list index 2 selects combo item 3, and a member that is not
                // found gives -1+1=0, "Alle Schützen".
                member.SelectedIndex=Math.Max(0,members.FindIndex(x=>x.Id==state.Member)+1);
                CheckBox training=new CheckBox { Text=WV2Text.T("Nur Training"), Checked=state.TrainingOnly, Dock=DockStyle.Fill, AutoSize=false, Tag="NO_NUMBER;NO_LOCALIZE" };
                // Team size 0 means no fixed size. The save and hand-off handlers then use the
                // number of ticked rows instead.
                NumericUpDown teamSize=new NumericUpDown { Minimum=0, Maximum=1000, Value=0, Dock=DockStyle.Top, AutoSize=false, Height=Math.Max(26,from.PreferredHeight), Margin=new Padding(5) };
                filters.Controls.Add(WV2Label("Von"),0,0); filters.Controls.Add(from,1,0); filters.SetRowSpan(from,2); filters.Controls.Add(WV2Label("Bis"),2,0); filters.Controls.Add(to,3,0); filters.SetRowSpan(to,2); filters.Controls.Add(training,4,0); filters.SetColumnSpan(training,2); filters.SetRowSpan(training,2);
                filters.Controls.Add(WV2Label("Disziplin"),0,2); filters.Controls.Add(discipline,1,2); filters.SetRowSpan(discipline,2);
                filters.Controls.Add(WV2Label("Waffengattung"),2,2); filters.Controls.Add(weapon,3,2); filters.SetRowSpan(weapon,2);
                // The last filter cell holds the team-size box in team mode and the shooter picker
                // otherwise. This is why the shooter filter is ignored when rows are calculated
                // for teams.
                filters.Controls.Add(WV2Label(teams ? WPWorkflowText.T("Mannschaftsgröße") : "Schütze"),4,2); filters.Controls.Add(teams ? teamSize : member,5,2); filters.SetRowSpan(teams ? teamSize : member,2);
                root.Controls.Add(filters,0,1);
                Label hint=WV2Label(teams ? WPWorkflowText.T("Mannschaftsgröße, gewertete Leistungen und Regel festlegen (0 = offen). Nur gleiche Vergleichsprofile auswählen.") : "Nur gleiche Disziplin-, Waffen-, Entfernungs- und Wertungsprofile werden zusammengefasst."); root.Controls.Add(hint,0,2);
                // The grid is editable only in team mode, and even then every value column is set
                // read-only below. Only the selection checkbox can be changed.
                DataGridView grid=new DataGridView { Name="WV2AnalysisGrid", Dock=DockStyle.Fill, AllowUserToAddRows=false, AllowUserToDeleteRows=false, RowHeadersVisible=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, SelectionMode=DataGridViewSelectionMode.FullRowSelect, MultiSelect=false, ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize, ReadOnly=!teams };
                if(teams) grid.Columns.Add(new DataGridViewCheckBoxColumn { Name="Selected", HeaderText=WV2Text.T("Auswahl"), FillWeight=45 });
                string[] names={"Schütze","Disziplin","Waffengattung","Einheiten","Durchschnitt","Bestwert","Letzter Wert","Datum","Vergleichsprofil"};
                for(int i=0;i<names.Length;i++) { int c=grid.Columns.Add("V"+i,WV2Text.T(names[i])); grid.Columns[c].ReadOnly=true; }
                // In team mode the checkbox column sits at index 0, so the shooter column moves to
                // index 1. The last column, the comparison profile, gets the widest share.
                grid.Columns[teams?1:0].FillWeight=130; grid.Columns[grid.Columns.Count-1].FillWeight=220;
                // Commits a checkbox click at once instead of when the cell loses focus. Without
                // this, a click followed directly by Save or Assign would not yet be visible in
                // the cell Value those handlers read.
                grid.CurrentCellDirtyStateChanged+=delegate { if(grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
                root.Controls.Add(grid,0,3);
                TextBox details=new TextBox { Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, Tag="NO_NUMBER;NO_LOCALIZE" }; root.Controls.Add(details,0,4);
                TableLayoutPanel buttons=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=teams?6:3, RowCount=1, Tag="NO_NUMBER" }; for(int i=0;i<buttons.ColumnCount;i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/buttons.ColumnCount));
                Button refresh=WV2Button("Aktualisieren"), csv=WV2Button("CSV speichern unter…"), close=WV2Button("Zurück"), best=WV2Button("Beste passende auswählen"), assign=WV2Button("An Wettkampf übergeben"), save=WV2Button("Entwurf speichern");
                buttons.Controls.Add(refresh,0,0); buttons.Controls.Add(csv,1,0); if(teams){ buttons.Controls.Add(best,2,0); buttons.Controls.Add(save,3,0); buttons.Controls.Add(assign,4,0); buttons.Controls.Add(close,5,0); }else buttons.Controls.Add(close,2,0);
                root.Controls.Add(buttons,0,teams?6:5); close.Click+=delegate { form.Close(); }; form.CancelButton=close;
                ComboBox competition=WV2Select(); TextBox teamName=new TextBox { Dock=DockStyle.Fill, Text=WV2Text.T("Mannschaft")+" 1", Margin=new Padding(5), Tag="NO_NUMBER;NO_LOCALIZE" };
                // Competitions are listed newest first, and the combo index maps one to one onto
                // this list. The first entry is preselected when any exist.
                List<CompetitionRecord> competitions=data.Competitions.Where(x=>x!=null).OrderByDescending(x=>x.Date).ToList(); foreach(CompetitionRecord x in competitions) competition.Items.Add(x.ToString()); if(competition.Items.Count>0) competition.SelectedIndex=0;
                NumericUpDown countedScores=new NumericUpDown { Name="WPTeamCountedScores", Minimum=0, Maximum=1000, Value=0, Dock=DockStyle.Fill, Margin=new Padding(5), Tag="NO_NUMBER;NO_LOCALIZE" };
                TextBox teamRule=new TextBox { Name="WPTeamRule", Dock=DockStyle.Fill, Margin=new Padding(5), Tag="NO_NUMBER;NO_LOCALIZE" };
                // Loads the counted-score count and rule text from the selected competition's
                // registration XML under "Ausschreibungen". The file name is built from the
                // cleaned Id and Name, the same way the hand-off builds it. The handler does
                // nothing outside team mode or for an index outside the list.
                Action applyCompetitionRule=delegate
                {
                    if(!teams || competition.SelectedIndex<0 || competition.SelectedIndex>=competitions.Count)return;
                    CompetitionRecord selected=competitions[competition.SelectedIndex];if(selected==null)return;
                    string file=System.IO.Path.Combine(dataDirectory,"Ausschreibungen",RecordFileName.Clean(selected.Id+"-"+selected.Name)+".xml");
                    WPRegistrationStore store=WPRegistrationCore.Load(file);
                    countedScores.Value=store.CountedScoreCount;
                    teamRule.Text=store.CountingRuleDescription;
                };
                competition.SelectedIndexChanged+=delegate { applyCompetitionRule(); };
                if(teams) applyCompetitionRule();
                // The team store is loaded only in team mode. activeDraft stays null until a
                // stored draft is picked or a save returns one, and SaveDraft receives it so an
                // existing draft can be updated rather than added.
                WV2TeamStore teamStore=teams ? WV2AnalysisCore.LoadTeams(dataDirectory) : null; ComboBox drafts=WV2Select(); WV2TeamDraft activeDraft=null;
                if(teams)
                {
                    TableLayoutPanel lower=new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=4, RowCount=3, Tag="NO_NUMBER" };
                    foreach(float width in new[]{14f,36f,14f,36f}) lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,width));
                    lower.RowStyles.Add(new RowStyle(SizeType.Percent,33.333333f)); lower.RowStyles.Add(new RowStyle(SizeType.Percent,33.333333f)); lower.RowStyles.Add(new RowStyle(SizeType.Percent,33.333333f));
                    lower.Controls.Add(WV2Label("Zielwettkampf"),0,0); lower.Controls.Add(competition,1,0);
                    lower.Controls.Add(WV2Label("Mannschaftsname"),2,0); lower.Controls.Add(teamName,3,0);
                    lower.Controls.Add(WV2Label(WPWorkflowText.T("Gewertete Leistungen")),0,1); lower.Controls.Add(countedScores,1,1);
                    lower.Controls.Add(WV2Label(WPWorkflowText.T("Wertungsregel")),2,1); lower.Controls.Add(teamRule,3,1);
                    lower.Controls.Add(WV2Label("Gespeicherte Mannschaften"),0,2); lower.Controls.Add(drafts,1,2); lower.SetColumnSpan(drafts,3);
                    // Item 0 of the draft box is the "new team" entry, and every later item is a
                    // WV2TeamDraft object. The selection handler relies on this and casts any
                    // index above 0.
                    root.Controls.Add(lower,0,5); drafts.Items.Add(WV2Text.T("Neue Mannschaft")); foreach(WV2TeamDraft d in teamStore.Drafts) drafts.Items.Add(d); drafts.SelectedIndex=0;
                }
                // Holds the rows of the last calculation, which the CSV export and the best-team
                // selection read. It is reassigned as a whole each time rather than edited.
                List<WV2PerformanceRow> visibleRows=new List<WV2PerformanceRow>();
                Action calculate=delegate
                {
                    // An index of 0 in a filter box becomes an empty string, meaning no filter. In
                    // team mode the member filter is always empty, so rows for all shooters are
                    // built.
                    visibleRows=WV2AnalysisCore.BuildRows(new WV2AnalysisSelection { From=from.Value, To=to.Value, DisciplineCode=discipline.SelectedIndex>0 ? (string)discipline.SelectedItem : "", WeaponType=weapon.SelectedIndex>0 ? (string)weapon.SelectedItem : "", MemberId=teams ? "" : member.SelectedIndex>0 ? members[member.SelectedIndex-1].Id : "", TrainingOnly=training.Checked }, data);
                    // Each grid row keeps its WV2PerformanceRow in Tag. The selection, draft and
                    // save handlers read MemberId and Profile from there rather than from the
                    // displayed text.
                    grid.Rows.Clear(); foreach(WV2PerformanceRow r in visibleRows){int index=teams ? grid.Rows.Add(false,r.Shooter,r.Discipline,r.Weapon,r.Count,r.Average.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Best.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Last.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Latest.ToString("dd.MM.yyyy",System.Globalization.CultureInfo.CurrentCulture),r.Profile) : grid.Rows.Add(r.Shooter,r.Discipline,r.Weapon,r.Count,r.Average.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Best.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Last.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Latest.ToString("dd.MM.yyyy",System.Globalization.CultureInfo.CurrentCulture),r.Profile); grid.Rows[index].Tag=r;}
                    // Reports the row count, the plain mean of row averages, a mean weighted by
                    // unit count, the mean best value and the total units. For example, rows with
                    // average 90 over 2 units and 80 over 6 units give a plain mean of 85 and a
                    // weighted mean of (180+480)/8 = 82.5. Math.Max(1,…) keeps the divisor above
                    // zero.
                    details.Text=visibleRows.Count==0 ? WV2Text.Format("NoResults",from.Value.ToString("dd.MM.yyyy",System.Globalization.CultureInfo.CurrentCulture),to.Value.ToString("dd.MM.yyyy",System.Globalization.CultureInfo.CurrentCulture)) : WV2Text.Format("AnalysisDetails",visibleRows.Count,Math.Round(visibleRows.Average(x=>x.Average),2).ToString(System.Globalization.CultureInfo.CurrentCulture),Math.Round(visibleRows.Sum(x=>x.Average*x.Count)/Math.Max(1,visibleRows.Sum(x=>x.Count)),2).ToString(System.Globalization.CultureInfo.CurrentCulture),Math.Round(visibleRows.Average(x=>x.Best),2).ToString(System.Globalization.CultureInfo.CurrentCulture),visibleRows.Sum(x=>x.Count));
                };
                refresh.Click+=delegate { calculate(); }; discipline.SelectedIndexChanged+=delegate { calculate(); }; weapon.SelectedIndexChanged+=delegate { calculate(); }; member.SelectedIndexChanged+=delegate { calculate(); }; from.ValueChanged+=delegate { calculate(); }; to.ValueChanged+=delegate { calculate(); }; training.CheckedChanged+=delegate { calculate(); };
                // Brings in pending training-app sessions before recalculating. A sync failure is
                // passed to ApplyWPMSyncHealthAlert and the calculation still runs, and any other
                // error is shown in the details box instead of being thrown.
                Action safeRefresh=delegate
                {
                    try { EnsureWPMTrainingStore(); try { wpTrainingStore.SyncActionSessions(); } catch(Exception error) { ApplyWPMSyncHealthAlert(error); } if((data.MobileSessions==null || data.MobileSessions.Count==0) && data.MobileSessions.Where(WV2AnalysisCore.Active).Count()==0) RefreshWPMTrainingAnalysis(); calculate(); }
                    catch(Exception error) { details.Text=error.Message; }
                };
                EventHandler showDetails=delegate { details.Text=WV2Text.Format("AnalysisDetails",1,0,0,0,0,0); };
                grid.SelectionChanged+=showDetails;
                csv.Click+=delegate
                {
                    // The suggested file name carries the current date as yyyyMMdd.
                    using(SaveFileDialog dialog=new SaveFileDialog { Filter="CSV (*.csv)|*.csv", FileName=WV2Text.T("Leistungsvergleich")+"-"+DateTime.Now.ToString("yyyyMMdd")+".csv" })
                    {
                        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                        List<string> lines=new List<string>{ string.Join(";",new[]{ "Schütze","Disziplin","Waffengattung","Einheiten","Durchschnitt","Bestwert","Letzter Wert","Datum","Vergleichsprofil" }) };
                        // Exports visibleRows in calculation order, not in the grid's current
                        // sort. Fields are separated by semicolons, numbers use the current
                        // culture and every field goes through WV2Csv.
                        lines.AddRange(visibleRows.Select(r=>string.Join(";",new[]{ r.Shooter,r.Discipline,r.Weapon,r.Count.ToString(),r.Average.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Best.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Last.ToString(System.Globalization.CultureInfo.CurrentCulture),r.Latest.ToString("dd.MM.yyyy"),r.Profile}.Select(WV2Csv))));
                        WV2AnalysisCore.WriteTextAtomic(dialog.FileName,string.Join(Environment.NewLine,lines));
                        W500Localization.ShowMessage(WV2Text.Format("CsvSaved"));
                    }
                };
                if(teams)
                {
                    // Runs only when the rule box is empty. It fills in a "no extra rule" text and
                    // writes that text and the counted-score count back to the selected
                    // competition's registration file. Because of this, a later hand-off never
                    // stores an empty rule.
                    Action requireTeamRule=delegate
                    {
                        if(string.IsNullOrWhiteSpace(teamRule.Text)){teamRule.Text=WPWorkflowText.T("Keine Zusatzregel hinterlegt");CompetitionRecord selected=competition.SelectedIndex>=0 && competition.SelectedIndex<competitions.Count?competitions[competition.SelectedIndex]:null;string file=selected==null?"":System.IO.Path.Combine(dataDirectory,"Ausschreibungen",RecordFileName.Clean(selected.Id+"-"+selected.Name)+".xml");WPRegistrationStore store=WPRegistrationCore.Load(file);store.CountingRuleDescription=teamRule.Text;store.CountedScoreCount=(int)countedScores.Value;WPRegistrationCore.Save(file,store);}
                    };
                    // SelectBestTeamRows returns member ids, and every grid row for a returned
                    // member is ticked and selected. showDetails is detached while rows are
                    // changed in bulk so that the selection handler does not run for each row, and
                    // it is attached again afterwards.
                    best.Click+=delegate { try { requireTeamRule(); List<string> ids=WV2AnalysisCore.SelectBestTeamRows(visibleRows,(int)teamSize.Value); grid.SelectionChanged-=showDetails; grid.ClearSelection(); foreach(DataGridViewRow row in grid.Rows) { WV2PerformanceRow value=row.Tag as WV2PerformanceRow; bool chosen=value!=null && ids.Contains(value.MemberId); ((DataGridViewCheckBoxCell)row.Cells["Selected"]).Value=chosen; row.Selected=chosen; } grid.SelectionChanged+=showDetails; } catch(Exception error) { W500Localization.ShowMessage(error.Message); } };
                    drafts.SelectedIndexChanged+=delegate
                    {
                        // Index 0, "new team", clears activeDraft and leaves the form unchanged. A
                        // stored draft fills in its name, its team size clamped to 0 through the
                        // box maximum, and its target competition, matched by display label.
                        activeDraft=drafts.SelectedIndex>0?(WV2TeamDraft)drafts.SelectedItem:null;if(activeDraft==null)return;
                        teamName.Text=activeDraft.Name;teamSize.Value=Math.Min(teamSize.Maximum,Math.Max(0,activeDraft.TeamSize));
                        for(int i=0;i<competition.Items.Count;i++)if(competition.Items[i].ToString()==activeDraft.TargetCompetitionLabel){competition.SelectedIndex=i;break;}
                        // A row is ticked only when the draft contains the same member id,
                        // compared case-insensitively, and exactly the same profile. The same
                        // shooter in another discipline profile therefore stays unticked.
                        grid.ClearSelection();foreach(DataGridViewRow row in grid.Rows){WV2PerformanceRow value=row.Tag as WV2PerformanceRow;bool selected=value!=null&&activeDraft.Rows.Any(x=>string.Equals(x.MemberId,value.MemberId,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.Profile,value.Profile,StringComparison.Ordinal));((DataGridViewCheckBoxCell)row.Cells["Selected"]).Value=selected;row.Selected=selected;}
                    };
                    // Saving is disabled in read-only mode and when the multi-user client mode is
                    // selected.
                    save.Enabled=!readOnlyMode && !W6100MultiUser.ClientModeSelected; save.Click+=delegate
                    {
                        try
                        {
                            var selected=new List<WV2PerformanceRow>();foreach(DataGridViewRow row in grid.Rows)if(row.Cells["Selected"].Value is bool && (bool)row.Cells["Selected"].Value)selected.Add(row.Tag as WV2PerformanceRow);
                            // Refuses to save while any shooter of an affected team is missing
                            // from the ticked rows, for example because the date range hides that
                            // shooter's sessions. This prevents a draft from being saved without
                            // members it should keep.
                            if(WV2AnalysisCore.MissingPersonIdsBySelectedOrExistingTeams(teamStore,activeDraft,selected).Count>0) { W500Localization.ShowMessage("Alle Schützen einer betroffenen Mannschaft müssen geladen und ausgewählt sein. Bitte Zeitraum prüfen."); return; }
                            // The draft, team file and registration update run inside this commit.
                            // When it reports failure, the handler returns and the draft list is
                            // not rebuilt.
                            if(!TryCommitW6100(data, delegate
                            {
                                // A team size of 0 falls back to the number of ticked rows and is
                                // never below 1. For example, three ticked rows give 3 and no
                                // ticked rows give 1.
                                WV2TeamDraft saved=WV2AnalysisCore.SaveDraft(teamStore,activeDraft,teamName.Text.Trim(),teamSize.Value==0?Math.Max(1,selected.Count):(int)teamSize.Value,selected,competition.SelectedIndex>=0 && competition.SelectedIndex<competitions.Count ? competitions[competition.SelectedIndex] : null);
                                WV2AnalysisCore.SaveTeams(dataDirectory,teamStore);
                                activeDraft=saved;
                                // The team goes into the registration file only when the draft
                                // targets a competition and there are at least as many ticked rows
                                // as counted scores. With 3 counted scores and 2 ticked rows the
                                // draft is saved but not registered.
                                if(saved.CompetitionId.Length>0 && selected.Count>=(int)countedScores.Value)
                                {
                                    requireTeamRule();
                                    WPRegistrationStore store=WPRegistrationCore.Load(saved.TargetCompetitionFile);
                                    WPRegistrationCore.ReplaceTeam(store,saved);
                                    WPRegistrationCore.Save(saved.TargetCompetitionFile,store);
                                }
                            }, WPWorkflowText.T("Mannschaftsentwurf gespeichert")))
                            {
                                return;
                            }
                            // Rebuilds the draft list so new or renamed drafts appear. Setting
                            // SelectedItem raises the selection handler, which marks the saved
                            // draft's rows in the grid again.
                            drafts.Items.Clear();drafts.Items.Add(WV2Text.T("Neue Mannschaft"));foreach(WV2TeamDraft draft in teamStore.Drafts)drafts.Items.Add(draft);drafts.SelectedItem=activeDraft;
                            W500Localization.ShowMessage(WPWorkflowText.T("Mannschaftsentwurf gespeichert"));
                        }
                        catch(Exception error) { W500Localization.ShowMessage(error.Message); }
                    };
                    assign.Enabled=!readOnlyMode && !W6100MultiUser.ClientModeSelected; assign.Click+=delegate
                    {
                        // A hand-off needs a target competition, and this is checked before
                        // anything is written.
                        if(competition.SelectedIndex<0 || competition.SelectedIndex>=competitions.Count) { W500Localization.ShowMessage(WPWorkflowText.T("Der Zielwettkampf fehlt.")); return; }
                        try
                        {
                            CompetitionRecord target=competitions[competition.SelectedIndex];
                            var selected=new List<WV2PerformanceRow>();
                            foreach(DataGridViewRow row in grid.Rows) if(row.Cells["Selected"].Value is bool && (bool)row.Cells["Selected"].Value) selected.Add(row.Tag as WV2PerformanceRow);
                            if(!TryCommitW6100(data, delegate
                            {
                                List<string> selectedIds=selected.Select(x=>x.MemberId).ToList();
                                // Saves the draft like the save button does, but always with the
                                // chosen competition as the target. The counted-score count and
                                // rule are then copied onto the draft before
                                // WV2AnalysisCore.Handoff applies it to the data.
                                WV2TeamDraft saved=WV2AnalysisCore.SaveDraft(teamStore,activeDraft,teamName.Text.Trim(),teamSize.Value==0?Math.Max(1,selected.Count):(int)teamSize.Value,selected,target);
                                WV2AnalysisCore.SaveTeams(dataDirectory,teamStore);
                                activeDraft=saved;
                                requireTeamRule();
                                saved.CountedScores=(int)countedScores.Value;saved.RuleDescription=teamRule.Text;WV2AnalysisCore.Handoff(data,saved);
                                string file=System.IO.Path.Combine(dataDirectory,"Ausschreibungen",RecordFileName.Clean(target.Id+"-"+target.Name)+".xml");
                                WPRegistrationStore store=WPRegistrationCore.Load(file);
                                foreach(string id in selectedIds)
                                {
                                    // Shooters who already have a request in this registration
                                    // file are skipped, so repeating a hand-off adds no
                                    // duplicates.
                                    if(store.Requests.Any(x=>string.Equals(x.PersonId,id,StringComparison.OrdinalIgnoreCase))) continue;
                                    MemberRecord person=data.Members.FirstOrDefault(x=>string.Equals(x.Id,id,StringComparison.OrdinalIgnoreCase));if(person==null) continue;
                                    // Active memberships give the club names. DefaultIfEmpty falls
                                    // back to the member's own club, so the list always has at
                                    // least one entry and clubs.First() below has a value.
                                    List<string> clubs=data.Memberships.Where(x=>x!=null && x.Active && WV2AnalysisCore.Same(x.MemberId,id)).Select(x=>x.OrganizationName).DefaultIfEmpty(person.Club??"").ToList();
                                    string club=string.Join(";",clubs)+" "+string.Join(";",data.StartRegistrations.Where(x=>x!=null && WV2AnalysisCore.Same(x.MemberId,id)).Select(x=>x.GuestClub));
                                    // A request is added only when a start registration exists for
                                    // this member under the team's name in the target competition.
                                    // Both competition ids must parse as GUIDs and be equal,
                                    // otherwise the shooter is skipped.
                                    StartRegistration entry=data.StartRegistrations.FirstOrDefault(x=>string.Equals(x.MemberId,id,StringComparison.OrdinalIgnoreCase) && string.Equals(x.Team,saved.Name,StringComparison.OrdinalIgnoreCase)&&Guid.TryParse(x.CompetitionId??"",out Guid x_id)&&Guid.TryParse(target.Id,out Guid t_id)&&x_id==t_id);if(entry==null) continue;
                                    // When any membership or guest club text contains "Rajon", the
                                    // first club is stored as "Rajon" plus its name with that word
                                    // removed. For example, "Nord Rajon" becomes "Rajon Nord", and
                                    // "SV A" becomes "Rajon SV A" when only a guest club carries
                                    // the word.
                                    WPRegistrationCore.Upsert(store,new WPRegistrationRequest{PersonId=person.Id,Entry=entry,ClubOrRajon=(club.IndexOf("Rajon",StringComparison.OrdinalIgnoreCase)>=0?
                                        ("Rajon "+clubs.First().Replace("Rajon","").Trim()):clubs.First()),DecisionNote=WPWorkflowText.T("Mannschaftsmeldung aus der M-Analyse")});
                                }
                                WPRegistrationCore.ReplaceTeam(store,saved);
                                WPRegistrationCore.Save(file,store);
                            }, WPWorkflowText.T("Mannschaftsentwurf wurde an den Wettkampf übergeben"))) { return; }
                            drafts.Items.Clear();drafts.Items.Add(WV2Text.T("Neue Mannschaft"));foreach(WV2TeamDraft draft in teamStore.Drafts)drafts.Items.Add(draft);drafts.SelectedItem=activeDraft;
                            W500Localization.ShowMessage(WV2Text.Format("TeamAssigned",selected.Count,target.Name));
                        }
                        catch(Exception error) { W500Localization.ShowMessage(error.Message); }
                    };
                }
                form.Controls.Add(root);
                // Rows are first calculated once the window is visible. Team mode also runs the
                // training sync afterwards and recalculates.
                form.Shown+=delegate
                {
                    try { calculate(); } catch(Exception error) { details.Text=error.Message; }
                    if(mode == "teams") safeRefresh();
                };
                W400ThemeManager.ShowDialogPrepared(form,this);
            }
        }

        /// <summary>
        /// Puts every CSV field in double quotes and doubles any embedded quotes, so a"b is written
        /// as "a""b". A field starting with =, +, @ or - gets a leading apostrophe, so "-5" is
        /// written as "'-5" and spreadsheet programs read it as text rather than as a formula.
        /// </summary>
        private static string WV2Csv(string value) { string v=value ?? ""; if(v.Length>0 && "=+@-".IndexOf(v[0])>=0)v="'"+v; return "\""+v.Replace("\"","\"\"")+"\""; }

        private void ShowWV2BackupHub()
        {
            // Opens a hub with three actions: create a full backup, check and restore one, and
            // import an older W XML backup.
            ShowW1805Hub(WV2Text.T("Mannschaften und Daten sichern"),new[]{Tuple.Create<string,EventHandler>("Vollständige W/M-Sicherung erstellen",delegate{CreateWV2Backup();}),Tuple.Create<string,EventHandler>("W/M-Sicherung prüfen und wiederherstellen",delegate{RestoreWV2Backup();}),Tuple.Create<string,EventHandler>("Bisherige W-XML-Sicherung einlesen",delegate{RestoreLegacyWData();})});
        }

        private void CreateWV2Backup()
        {
            // The suggested name carries a date and time down to the second, so repeated backups
            // do not overwrite each other.
            using(SaveFileDialog dialog=new SaveFileDialog { Filter="W/M-Vollsicherung (*.zip)|*.zip", FileName="SOLVEVIK-W-M-Sicherung-"+DateTime.Now.ToString("yyyy-MM-dd-HHmmss")+".zip", OverwritePrompt=true })
            {
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                try
                {
                    // The archive is built from the authoritative stored data, not from the data
                    // held in this window. The training journal is included only when the training
                    // store exists.
                    WV2BackupCore.Create(W6100MultiUser.LoadAuthoritativeData(),dataDirectory,dialog.FileName,wpTrainingStore==null?null:wpTrainingStore.ExportJournal());
                    W500Localization.ShowMessage("Die vollständige W/M-Sicherung wurde erstellt und geprüft.");
                }
                catch(Exception error) { W500Localization.ShowMessage(error.Message); }
            }
        }

        private void RestoreWV2Backup()
        {
            // Restoring is blocked in read-only mode and when the multi-user client mode is
            // selected.
            if(readOnlyMode || W6100MultiUser.ClientModeSelected) { ShowExpiredNotice(); return; }
            using(OpenFileDialog dialog=new OpenFileDialog { Filter="W/M-Vollsicherung (*.zip)|*.zip" })
            {
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                // Keeps everything needed for a rollback. teamsChanged and journalChanged record
                // which files on disk have already been touched, so the catch block undoes only
                // those.
                AppData before=data;WV2TeamStore beforeTeams=null;string temp=null;bool teamsChanged=false;bool journalChanged=false;byte[] beforeJournal=null;
                try
                {
                    Dictionary<string,byte[]> backup=WV2BackupCore.Read(dialog.FileName);
                    // The data entry is written to a uniquely named temp file because the verifier
                    // loads from a path, and the finally block deletes it. A missing "W-Daten.xml"
                    // entry throws, and the error is shown as a message.
                    temp=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"W-V2-Restore-"+Guid.NewGuid().ToString("N")+".xml");File.WriteAllBytes(temp,backup["W-Daten.xml"]);
                    AppData restored;string verificationError;
                    if(!W6100DataSafety.TryLoadVerifiedFullBackup(temp,out restored,out verificationError))throw new InvalidDataException(verificationError);
                    // No is the default button. Declining returns before any file is changed, and
                    // the finally block still removes the temp file.
                    if(W500Localization.ShowMessage("Die geprüfte W/M-Sicherung jetzt wiederherstellen? Vorher wird der aktuelle vollständige Stand gesichert.","W/M-Sicherung",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
                    string prerestore=System.IO.Path.Combine(dataDirectory,"AutoSicherungen","W-M-Vor-Wiederherstellung-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff")+".zip");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(prerestore));
                    // journalChanged is set right after the training journal is closed, before the
                    // pre-restore backup is written. If that backup fails, the catch block still
                    // writes back the old journal and restarts the sync.
                    beforeJournal=CloseWPMTrainingForRestore();journalChanged=true;WV2BackupCore.Create(before,dataDirectory,prerestore,beforeJournal);
                    beforeTeams=WV2AnalysisCore.LoadTeams(dataDirectory);
                    WV2TeamStore restoredTeams=new WV2TeamStore();
                    // A backup without a team file restores an empty team store, which replaces
                    // the current teams.
                    if(backup.ContainsKey("M-Analyse/Mannschaften.xml"))using(MemoryStream memory=new MemoryStream(backup["M-Analyse/Mannschaften.xml"]))restoredTeams=(WV2TeamStore)new XmlSerializer(typeof(WV2TeamStore)).Deserialize(memory);
                    // Originals are only ever added. A file that already exists with identical
                    // content is kept, while one whose hash differs stops the whole restore before
                    // the team file or journal is replaced.
                    foreach(KeyValuePair<string,byte[]> entry in backup.Where(x=>x.Key.StartsWith("M-Originale/",StringComparison.Ordinal)))
                    {
                        string path=W1703DataSeparation.ValidateLocalCStoragePolicy(System.IO.Path.Combine(dataDirectory,entry.Key.Replace('/',System.IO.Path.DirectorySeparatorChar)),"M-Original");
                        if(System.IO.File.Exists(path) && WV2BackupCore.Hash(System.IO.File.ReadAllBytes(path))!=WV2BackupCore.Hash(entry.Value))throw new InvalidDataException("Ein vorhandenes M-Original hat abweichenden Inhalt: "+entry.Key);
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                        if(!System.IO.File.Exists(path))File.WriteAllBytes(path,entry.Value);
                    }
                    WV2AnalysisCore.SaveTeams(dataDirectory,restoredTeams);teamsChanged=true;
                    byte[] restoredJournal;backup.TryGetValue("M-Analyse/Trainingssync/Trainingsjournal.xml",out restoredJournal);
                    // restoredJournal is null when the backup has no journal entry, and it is
                    // passed on in that form.
                    WPMTrainingStore.ReplaceJournal(dataDirectory,restoredJournal,true);
                    data=restored;NormalizeLoadedData(data);
                    if(restoredJournal!=null){EnsureWPMTrainingStore();RefreshWPMTrainingAnalysis();}
                    // After SaveData succeeds, both flags are cleared. A later error in the
                    // refresh calls then no longer rolls back the team file or journal.
                    SaveData();teamsChanged=false;journalChanged=false;
                    RefreshHistory();RefreshParticipantViews();
                    W500Localization.ShowMessage("Die W/M-Sicherung wurde wiederhergestellt. Die Sicherheitskopie liegt hier:\n"+prerestore);
                    if(restoredJournal!=null)W500Localization.ShowMessage(WPMTrainingText.T("Restored"));
                }
                catch(Exception e)
                {
                    // On a generation conflict the restored data stays loaded. Any other error
                    // puts back the data held before the restore.
                    if(!IsW6100GenerationConflict(e))data=before;
                    if(teamsChanged && beforeTeams!=null) { try { WV2AnalysisCore.SaveTeams(dataDirectory,beforeTeams); } catch(Exception rollback) { W500Localization.ShowMessage("Die Mannschaftsdatei muss aus der Sicherheitskopie wiederhergestellt werden.\n"+rollback.Message); } }
                    // When the old journal cannot be written back, data writes are blocked and the
                    // training receipt stays closed. If the journal was never touched, the sync is
                    // simply restarted.
                    if(journalChanged) { try { CloseWPMTrainingForRestore();WPMTrainingStore.ReplaceJournal(dataDirectory,beforeJournal,false);StartWPMTrainingSync(); } catch(Exception rollback) { dataWriteBlocked=true; W500Localization.ShowMessage("Der Trainings-Empfang bleibt gesperrt. Das Journal muss aus der Sicherheitskopie wiederhergestellt werden.\n"+rollback.Message); } }
                    else StartWPMTrainingSync();
                    W500Localization.ShowMessage(e.Message);
                }
                finally { if(temp!=null && File.Exists(temp)) File.Delete(temp); }
            }
        }
    }
}
