/*
 * Builds two views for the main form: an embedded page for switching training reception on and
 * off, creating time-limited invitations and revoking paired devices, and a modal dialog that
 * compares active mobile sessions. The page sends every action through one wrapper that checks the
 * installation and the write block, records any error in wpTrainingFailure and rebuilds the device
 * list. The comparison dialog copies its filter controls into a WV2FilterState, selects sessions
 * through WV2AnalysisCore, and turns them into grid rows whose shape depends on the mode. In teams
 * mode it also lets the user tick shooters who share one comparison profile and saves them as team
 * drafts in the data directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        void WPTrainingPage()
        {
            Panel p = Page(W500Localization.T("WPTrainingEnable"));
            ListBox devices = new ListBox(); devices.SetBounds(540, 300, 580, 300);
            // Holds the devices in the same order as the list box items, so a selected index maps
            // straight to a device.
            List<WPMTrainingDevice> displayed = new List<WPMTrainingDevice>();
            Action refresh = delegate {
                // The selected device id is remembered before the rebuild; with no valid selection
                // it is "".
                string selected = devices.SelectedIndex >= 0 && devices.SelectedIndex < displayed.Count ? displayed[devices.SelectedIndex].DeviceId : "";
                devices.Items.Clear(); displayed.Clear();
                // Newest devices come first.
                foreach (WPMTrainingDevice device in wpTrainingStore.Devices().OrderByDescending(d => d.CreatedUtc)) {
                    // Status "revoked" shows the revoked text and "pending" the expired text; any
                    // other status counts as active. DeviceId needs at least 8 characters, because
                    // Substring(0, 8) throws otherwise.
                    devices.Items.Add(W500Localization.T(device.Status == "revoked" ? "WPTrainingRevoked" : device.Status == "pending" ? "WPTrainingExpired" : "WPTrainingActive") + " · " + device.DeviceId.Substring(0, 8) + " · " + device.DeviceName);
                    displayed.Add(device);
                }
                // FindIndex gives -1 when the remembered device is gone or nothing was selected,
                // and -1 clears the selection.
                devices.SelectedIndex = displayed.FindIndex(delegate(WPMTrainingDevice x) { return x.DeviceId == selected; });
            };
            // On success the stored failure is cleared, and any exception only replaces it. The
            // list is rebuilt either way. The page shows the stored message in red the next time
            // it is built.
            Action<Action> run = delegate(Action action) {
                try {
                    W2520InstallationGuard.Check();
                    // The write block is checked before the action, so a locked data set leaves
                    // the store unchanged.
                    if (dataWriteBlocked) throw new IOException("WP ist wegen eines Datenfehlers schreibgesperrt.");
                    action();
                    wpTrainingFailure = "";
                } catch (Exception ex) {
                    wpTrainingFailure = ex.Message;
                }
                refresh();
            };
            TextBox club = TextField(W500Localization.T("WPTrainingClub"), data.ClubName ?? "", 640);
            club.Tag = new W500ApiSettingControl("ClubName", club, null, null);
            // The server is only created when none exists, so repeated clicks do not start a
            // second one.
            Button start = Button(W500Localization.T("WPTrainingEnable"), delegate {
                run(delegate {
                    wpTrainingStore.SetClubName(club.Text);
                    wpTrainingStore.SetEnabled(true);
                    if (wpTrainingServer == null)
                        wpTrainingServer = new WPMTrainingServer(wpTrainingStore, null, WPMTrainingServer.Port, false, -1);
                });
            });
            // The store is disabled first, and then the server is disposed and the field cleared.
            Button stop = Button(W500Localization.T("WPTrainingDisable"), delegate {
                run(delegate {
                    wpTrainingStore.SetEnabled(false);
                    if (wpTrainingServer != null) wpTrainingServer.Dispose();
                    wpTrainingServer = null;
                });
            });
            TextBox credentials = TextField(W500Localization.T("WPTrainingInvitation"), string.Empty, 800);
            credentials.Multiline = true; credentials.ReadOnly = true;
            ComboBox address = Choice(W500Localization.T("DeviceInfo"), WPTrainingAddresses());
            ComboBox members = MemberChoice(W500Localization.T("WPTrainingTargetMember") + ":");
            // A value of 0 means there is no invitation to expire.
            long invitationExpires = 0L;
            // Declared before create because create's delegate refers to it. It is assigned below
            // before any click can run that delegate.
            Button copy = null;
            Label hint = Label(W500Localization.T("WPTrainingInvitationHint"));
            Button create = Button(W500Localization.T("WPTrainingCreateInvitation"), delegate {
                run(delegate {
                    // Without a running server no invitation is created, and the "Paused" text
                    // becomes the recorded failure.
                    if (wpTrainingServer == null) throw new IOException(WPMTrainingText.T("Paused"));
                    wpTrainingStore.SetClubName(club.Text);
                    credentials.Text = wpTrainingStore.CreateInvitation((string)address.SelectedItem, (MemberRecord)members.SelectedItem);
                    // The expiry is measured on the same WPMTrainingStore.Now clock that the timer
                    // handler below compares against.
                    invitationExpires = WPMTrainingStore.Now + 900000L;
                    copy.Enabled = true;
                    hint.Text = WPMTrainingText.T("InvitationHint");
                });
            });
            // Empty text is not copied. A clipboard error goes through run and is recorded rather
            // than thrown.
            copy = Button(W500Localization.T("Copy"), delegate { if (credentials.Text.Length > 0) run(delegate { Clipboard.SetText(credentials.Text); }); });
            copy.Enabled = false;
            // With no valid selection nothing is revoked.
            Button revoke = Button(W500Localization.T("Delete"), delegate { if (devices.SelectedIndex >= 0 && devices.SelectedIndex < displayed.Count) run(delegate { wpTrainingStore.Revoke(displayed[devices.SelectedIndex].DeviceId); }); });
            WPMTrainingTimer.Tick += delegate {
                // Once the expiry is reached the invitation text is cleared and copying is
                // disabled. Resetting to 0 stops this from running again.
                if (invitationExpires > 0L && WPMTrainingStore.Now >= invitationExpires) { credentials.Clear(); copy.Enabled = false; invitationExpires = 0L; }
                refresh();
            };
            p.Controls.Add(Info(W500Localization.T("WPTrainingIntro")).Control);
            p.Controls.Add(club.Parent); p.Controls.Add(start); p.Controls.Add(stop);
            // The locked notice and the stored failure are only added when the page is built, in
            // the same red.
            if (dataWriteBlocked) { Control locked = Info(W500Localization.T("WPTrainingDataLocked")).Control; locked.ForeColor = Color.FromArgb(176,0,32); p.Controls.Add(locked); }
            if (!string.IsNullOrEmpty(wpTrainingFailure)) { Control failure = Info(wpTrainingFailure).Control; failure.ForeColor = Color.FromArgb(176,0,32); p.Controls.Add(failure); }
            p.Controls.Add(address); p.Controls.Add(members); p.Controls.Add(create); p.Controls.Add(credentials); p.Controls.Add(copy); p.Controls.Add(hint); p.Controls.Add(devices); p.Controls.Add(revoke);
            Adjust(OverviewPage(W500Localization.T("WPTrainingSubtitle"), p));
            // Fills the device list once the controls are in place.
            refresh();
        }

        /// <summary>
        /// Known modes are "weapons", "disciplines", "teams" and "trend". Any other value gives the
        /// plain comparison with the default twelve-month window.
        /// </summary>
        void WV2ComparisonPage(string mode)
        {
            // The ordinal Id tie-break keeps the order stable for members with equal names. The
            // member filter's indexes below depend on this list.
            List<MemberRecord> members = data.Members.Where(x=>x.Active).OrderBy(x=>x.Category).ThenBy(x=>x.LastName).ThenBy(x=>x.FirstName).ThenBy(x=>x.Id, StringComparer.Ordinal).ToList();
            // The loaded range runs from the earliest to the latest dated active session. With no
            // dated session it falls back to thirteen months ago and today.
            DateTime loadedFrom = data.MobileSessions.Where(WV2AnalysisCore.Active).Select(WV2AnalysisCore.DateOf).Where(x=>x.HasValue).Select(x=>x.Value.Date).DefaultIfEmpty(DateTime.Today.AddMonths(-13)).Min();
            DateTime loadedTo = data.MobileSessions.Where(WV2AnalysisCore.Active).Select(WV2AnalysisCore.DateOf).Where(x=>x.HasValue).Select(x=>x.Value.Date).DefaultIfEmpty(DateTime.Today).Max();
            // The default window ends at the latest session, but no later than today. It starts
            // twelve months back plus one day, so an end on the 10th gives a start on the 11th
            // twelve months earlier.
            DateTime defaultTo = loadedTo < DateTime.Today ? loadedTo : DateTime.Today;
            DateTime defaultFrom = defaultTo.AddMonths(-12).AddDays(1);
            // Profile summaries cover the whole loaded range. Teams always use the last twelve
            // months up to today.
            if (mode == "weapons" || mode == "disciplines") { defaultTo = loadedTo; defaultFrom = loadedFrom; }
            if (mode == "teams") { defaultTo = DateTime.Today; defaultFrom = DateTime.Today.AddMonths(-12).AddDays(1); }
            WV2FilterState state = new WV2FilterState();
            state.From = defaultFrom; state.To = defaultTo;
            bool teams = mode == "teams";
            // Setting MinimumSize and MaximumSize to the same size keeps the dialog from being
            // resized.
            Form form = new Form(); form.Text = WV2Text.T(null); form.Width = teams ? 980 : 800; form.Height = teams ? 720 : 560; form.StartPosition = FormStartPosition.CenterParent; form.MinimumSize = form.MaximumSize = form.Size;
            DataGridView grid = WV2AnalysisCore.Grid(teams);
            // Committing a dirty checkbox when the selection moves makes CellValueChanged fire for
            // the tick.
            grid.SelectionChanged += delegate { if(teams && grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            ComboBox competition = new ComboBox();
            // Competitions without a start date sort as DateTime.MinValue and so come last.
            List<CompetitionRecord> competitions = data.Competitions.Where(x=>x.Active).OrderByDescending(x=>x.StartDate==null?DateTime.MinValue:x.StartDate.Value).ThenBy(x=>x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            string previousCompetition = data.WPWorkflow == null ? "" : data.WPWorkflow.CompetitionId;
            // Preselects the workflow's competition when the id is found.
            foreach(CompetitionRecord record in competitions) competition.Items.Add(record); WV2AnalysisCore.TrySelectById(competition, previousCompetition);
            NumericUpDown size = Number(WV2Text.T(""),0,1000,2); NumericUpDown countedScores = Number(WV2Text.T(""), 0, 1000, 1); TextBox teamRule = TextField(WV2Text.T(""), WPWorkflowState.Normalise(data.WPWorkflow).TeamRule, 600);
            // The values are clamped to 0..1000 because setting a NumericUpDown Value outside its
            // Minimum or Maximum throws. With no competition selected, null is passed to
            // WPWorkflowCore.State.
            Action applyCompetitionRule = delegate {
                WPWorkflowState normalized = WPWorkflowCore.State(competition.SelectedIndex < 0 ? null : competitions[competition.SelectedIndex]);
                size.Value = (decimal)Math.Max(0,Math.Min(1000,normalized.TeamSize));
                countedScores.Value = (decimal)Math.Max(0,Math.Min(1000,normalized.CountedScores)); teamRule.Text = normalized.TeamRule ?? "";
            };
            competition.SelectedIndexChanged += delegate { if(teams) applyCompetitionRule(); };
            DateTimePicker from = Date(WV2Text.T(""), state.From); DateTimePicker to = Date(WV2Text.T(""), state.To); from.Width = to.Width = 130;
            CheckBox training = Check(WV2Text.T("Nur Training"), state.TrainingOnly);
            List<MobileSessionRecord> loadedSessions = data.MobileSessions.Where(WV2AnalysisCore.Active).ToList();
            // Index 0 is the empty entry, meaning no discipline filter. Codes are distinct
            // ignoring case.
            List<string> codes = new List<string>{""}; codes.AddRange(loadedSessions.Select(x=>x.DisciplineCode).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase));
            // A filter value that is not found gives -1, which becomes 0, the unfiltered entry.
            int disciplineIndex = Math.Max(0, codes.FindIndex(delegate(string x){ return WV2AnalysisCore.Same(x, state.Discipline); }));
            ComboBox discipline = teams ? Combo(WV2Text.T("Genau eine Disziplin"), codes, disciplineIndex) : Combo(WV2Text.T("Disziplin"), codes, disciplineIndex);
            List<string> weapons = new List<string>{""}; weapons.AddRange(loadedSessions.Select(x=>x.WeaponType).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase));
            int weaponIndex = Math.Max(0, weapons.FindIndex(delegate(string x){ return WV2AnalysisCore.Same(x, state.Weapon); }));
            ComboBox weapon = teams ? Combo(WV2Text.T("Genau eine Waffenart"), weapons, weaponIndex) : Combo(WV2Text.T("Waffenart"), weapons, weaponIndex);
            ComboBox member = Members(WV2Text.T("Schütze"), members, false);
            // Index 0 of the member box is the entry for all members, so member i sits at i+1. An
            // id that is not found gives -1+1 = 0.
            if(member.Items.Count>0) member.SelectedIndex=state.Member=="" ? 0 : Math.Max(0,members.FindIndex(delegate(MemberRecord x){return WV2AnalysisCore.Same(x.Id,state.Member);})+1);
            List<WV2PerformanceRow> visibleRows = new List<WV2PerformanceRow>();
            TextBox details = ReadOnly(WV2Text.T("Ausgewertete Einheiten") + ": " + data.MobileSessions.Where(WV2AnalysisCore.Active).Count() + " · " + WV2Text.T(""));
            Action calculate = delegate {
                state.From=from.Value.Date; state.To=to.Value.Date; state.TrainingOnly=training.Checked;
                // Teams mode ignores the member filter, because the team is built from all
                // shooters.
                state.Discipline = codes[discipline.SelectedIndex]; state.Weapon = weapons[weapon.SelectedIndex]; state.Member = teams || member.SelectedIndex<=0 ? "" : members[member.SelectedIndex-1].Id;
                List<MobileSessionRecord> sessions = WV2AnalysisCore.Sessions(data,state.From,state.To,state.Discipline,state.Weapon,state.Member,state.TrainingOnly);
                visibleRows = WV2AnalysisCore.Compare(data,sessions);
                // Rows are grouped by profile, ignoring case. The shooter column shows the number
                // of distinct members, and the average is weighted by count: averages 9.0 over 10
                // and 8.0 over 30 give (90+240)/40 = 8.25. Best is the minimum when the profile's
                // direction counts lower as better, otherwise the maximum.
                if(mode=="weapons" || mode=="disciplines") visibleRows = visibleRows.GroupBy(x=>x.Profile, StringComparer.OrdinalIgnoreCase).Select(g=>new WV2PerformanceRow{Profile=g.Key,Shooter=g.Select(x=>x.MemberId).Distinct().Count().ToString()+" "+WV2Text.T("Schützen"),Discipline=g.First().Discipline,Weapon=g.First().Weapon,Count=g.Sum(x=>x.Count),Average=g.Sum(x=>x.Average*x.Count)/g.Sum(x=>x.Count),Best=WV2AnalysisCore.Lower(g.First().Direction)?g.Min(x=>x.Best):g.Max(x=>x.Best),Latest=g.Max(x=>x.Latest),Unit=g.First().Unit}).ToList();
                // Sessions are grouped by member, profile and month, and each group is compared on
                // its own, which gives one row per shooter, profile and month. DateOf(x).Value
                // requires every selected session to have a date.
                if(mode=="trend") visibleRows = sessions.GroupBy(x=>x.MemberId+"\n"+WV2AnalysisCore.Profile(x)+"\n"+WV2AnalysisCore.DateOf(x).Value.ToString("yyyy-MM")).SelectMany(g=>WV2AnalysisCore.Compare(data,g)).OrderBy(x=>x.Shooter).ThenBy(x=>x.Latest).ToList();
                grid.Rows.Clear();
                foreach(WV2PerformanceRow row in visibleRows){
                    // Summary modes show "–" instead of the last value, and trend rows show only
                    // month and year.
                    object[] values = new object[]{row.Shooter,row.Discipline,row.Weapon,row.Count,row.Average.ToString("0.##"),row.Best.ToString("0.##"),mode=="weapons" || mode=="disciplines"?"–":row.Last.ToString("0.##"),mode=="trend"?row.Latest.ToString("MM.yyyy"):row.Latest.ToString("dd.MM.yyyy"),row.Profile};
                    // In teams mode a leading unticked checkbox cell is added. The row object is
                    // kept in Tag for selection, export and drafts.
                    int i=grid.Rows.Add(teams?new object[]{false}.Concat(values).ToArray():values); grid.Rows[i].Tag=row;
                }
                details.Text=WV2Text.T("Ausgewertete Einheiten")+": "+sessions.Count+" · "+WV2Text.T("")+": "+visibleRows.Count;
            };
            // Errors from filtering or comparing are shown as a message instead of escaping the
            // event handler.
            Action safeRefresh = delegate {
                try { calculate(); }
                catch(Exception ex) { W500Localization.ShowMessage(ex.Message); }
            };
            from.ValueChanged += delegate { safeRefresh(); }; to.ValueChanged += delegate { safeRefresh(); };
            discipline.SelectedIndexChanged += delegate { safeRefresh(); }; weapon.SelectedIndexChanged += delegate { safeRefresh(); }; member.SelectedIndexChanged += delegate { safeRefresh(); };
            training.CheckedChanged += delegate { safeRefresh(); };
            // Column 0 is the checkbox, so ticking a shooter does not trigger a recalculation,
            // which would clear the ticks.
            if (teams) grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e) { if (e.ColumnIndex > 0) safeRefresh(); };
            // Shows the selected row's shooter, profile and unit in the details box.
            grid.SelectionChanged += delegate { if(grid.SelectedRows.Count>0 && grid.SelectedRows[0].Tag is WV2PerformanceRow){ WV2PerformanceRow row=(WV2PerformanceRow)grid.SelectedRows[0].Tag; details.Text=row.Shooter+Environment.NewLine+row.Profile+Environment.NewLine+WV2Text.T("Einheit")+": "+row.Unit; } };
            Button export = Button(WV2Text.T("CSV exportieren"), delegate {
                using (SaveFileDialog save = new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="M-Analyse-"+DateTime.Today.ToString("yyyy-MM-dd")+".csv",OverwritePrompt=true}) {
                    if (save.ShowDialog(form) != DialogResult.OK) return;
                    try {
                        // The checkbox column named "Selected" is left out of both the header and
                        // the rows. Each field goes through WV2Csv and is separated by semicolons.
                        List<string> lines = new List<string>{string.Join(";", grid.Columns.Cast<DataGridViewColumn>().Where(x=>x.Name!="Selected").Select(x=>WV2Csv(x.HeaderText)).ToArray())};
                        // Cell values are formatted in the current culture, so the numbers match
                        // what the grid shows.
                        lines.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r=>string.Join(";", r.Cells.Cast<DataGridViewCell>().Where(c=>c.OwningColumn.Name!="Selected").Select(c=>WV2Csv(Convert.ToString(c.Value, CultureInfo.CurrentCulture))).ToArray())));
                        // new UTF8Encoding(true) writes a byte order mark at the start of the
                        // file.
                        File.WriteAllLines(save.FileName, lines, new UTF8Encoding(true));
                    } catch(Exception ex) { W500Localization.ShowMessage(ex.Message); }
                }
            });
            WV2TeamDraft activeDraft = null;
            ComboBox drafts = new ComboBox(); drafts.DropDownStyle = ComboBoxStyle.DropDownList; drafts.Width = 520;
            TextBox teamName = TextField(WV2Text.T(""), "", 520);
            WV2TeamStore store = WV2AnalysisCore.LoadTeams(dataDirectory);
            // Index 0 is the empty entry that stands for no draft. Drafts follow in stored order.
            drafts.Items.Add(WV2Text.T("")); foreach(WV2TeamDraft item in store.Drafts) drafts.Items.Add(item); drafts.SelectedIndex = 0;
            FlowLayoutPanel commands = new FlowLayoutPanel(); commands.AutoSize = true; commands.Margin = new Padding(4, 10, 4, 4);
            commands.Controls.Add(export);
            if (teams) {
                Action requireTeamRule = delegate {
                    // Both counts must be positive, the counted scores may not exceed the team
                    // size, and a rule text is required. For example, size 3 with 4 counted scores
                    // fails.
                    if (size.Value <= 0 || countedScores.Value <= 0 || countedScores.Value > size.Value || string.IsNullOrWhiteSpace(teamRule.Text))
                        throw new InvalidOperationException(WPWorkflowText.T("Mannschaftsgröße und gewertete Leistungen ausdrücklich festlegen."));
                };
                // Selecting the empty entry clears activeDraft and leaves the controls as they
                // are.
                drafts.SelectedIndexChanged += delegate {
                    activeDraft = drafts.SelectedItem as WV2TeamDraft;
                    if (activeDraft == null) return;
                    from.Value=activeDraft.From;to.Value=activeDraft.To;teamName.Text=activeDraft.Name;size.Value=Math.Max(size.Minimum,Math.Min(size.Maximum,(decimal)activeDraft.TeamSize));
                    int selectedCompetition=competitions.FindIndex(delegate(CompetitionRecord c){return WV2AnalysisCore.Same(c.Id,activeDraft.CompetitionId);});
                    // Changing the competition runs applyCompetitionRule, which overwrites size,
                    // counted scores and rule. That is why the draft's values are set again on the
                    // next line. A competition that is not found gives -1 and clears the
                    // selection.
                    competition.SelectedIndex=selectedCompetition;
                    size.Value=Math.Max(size.Minimum,Math.Min(size.Maximum,(decimal)activeDraft.TeamSize));countedScores.Value=Math.Max(countedScores.Minimum,Math.Min(countedScores.Maximum,(decimal)activeDraft.CountedScores));
                    teamRule.Text=activeDraft.RuleDescription??""; int di=codes.FindIndex(delegate(string c){return WV2AnalysisCore.Same(c,activeDraft.DisciplineCode);});
                    // The grid is rebuilt with the draft's filters before the rows are ticked
                    // below.
                    discipline.SelectedIndex=Math.Max(0,di); int wi=weapons.FindIndex(delegate(string c){return WV2AnalysisCore.Same(c,activeDraft.WeaponType);});weapon.SelectedIndex=Math.Max(0,wi);safeRefresh();
                    // A row is ticked only when its member is in the draft and its profile matches
                    // the draft's profile.
                    foreach (DataGridViewRow row in grid.Rows) { WV2PerformanceRow item=(WV2PerformanceRow)row.Tag;row.Cells[0].Value=activeDraft.MemberIds.Contains(item.MemberId)&&WV2AnalysisCore.Same(item.Profile,activeDraft.Profile);}
                    details.Text=activeDraft.Status+Environment.NewLine+activeDraft.Receipt;
                };
                Button chooseProfile = Button(WV2Text.T("Vergleichsprofil wählen"), delegate {
                    try { requireTeamRule(); }
                    catch (Exception ex) { W500Localization.ShowMessage(ex.Message); return; }
                    // Index 0 means no discipline filter, and a team needs exactly one discipline.
                    if(discipline.SelectedIndex==0){W500Localization.ShowMessage(WV2Text.T("Bitte zuerst genau eine Disziplin wählen."));return;}
                    safeRefresh();
                    // The first row with a member decides the profile that is ticked.
                    WV2PerformanceRow selected=visibleRows.FirstOrDefault(r=>!string.IsNullOrWhiteSpace(r.MemberId));
                    if(selected!=null){HashSet<string> ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Because of && short-circuiting, ids.Add only runs for rows that are
                        // still eligible, and it returns false for a repeated member. With size 2
                        // and rows A, B, A, C of the same profile, A and B are ticked.
                        foreach(DataGridViewRow row in grid.Rows){WV2PerformanceRow item=(WV2PerformanceRow)row.Tag;row.Cells[0].Value=WV2AnalysisCore.Same(selected.Profile,item.Profile)&&ids.Count<size.Value&&!string.IsNullOrWhiteSpace(item.MemberId)&&ids.Add(item.MemberId);}
                    }
                });
                // EndEdit commits a pending checkbox edit first. true.Equals also treats null cell
                // values as not ticked.
                Button completeAnalysis=Button(WV2Text.T("Nur dieses Mannschaftsergebnis anzeigen"),delegate{try{requireTeamRule();grid.EndEdit();List<WV2PerformanceRow> chosen=grid.Rows.Cast<DataGridViewRow>().Where(r=>true.Equals(r.Cells[0].Value)).Select(r=>(WV2PerformanceRow)r.Tag).ToList();
                        // Exactly the team size must be ticked, each with its own non-blank member
                        // and all with one profile.
                        if(chosen.Count!=(int)size.Value || chosen.Select(x=>x.MemberId).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=chosen.Count || chosen.Any(x=>string.IsNullOrWhiteSpace(x.MemberId)) || chosen.Select(x=>x.Profile).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=1) throw new InvalidOperationException(WV2Text.T("Bitte die gewünschte Anzahl unterschiedlicher Schützen mit demselben Vergleichsprofil auswählen."));
                        if(string.IsNullOrWhiteSpace(teamName.Text)) throw new InvalidOperationException(WV2Text.T(""));
                        // First throws when no active session matches, and the catch below shows
                        // that as a message. The session supplies discipline, federation, weapon,
                        // distance and profile for the draft.
                        MobileSessionRecord s=data.MobileSessions.Where(WV2AnalysisCore.Active).First(x=>WV2AnalysisCore.Same(x.MemberId,chosen[0].MemberId)&&WV2AnalysisCore.Same(WV2AnalysisCore.Profile(x),chosen[0].Profile));
                        WV2TeamDraft draft=new WV2TeamDraft{TeamSize=(int)size.Value,CountedScores=(int)countedScores.Value,RuleDescription=teamRule.Text.Trim(),Name=teamName.Text.Trim(),CompetitionId=competition.SelectedIndex<0?"":competitions[competition.SelectedIndex].Id,DisciplineCode=s.DisciplineCode,Federation=s.Federation,WeaponType=s.WeaponType,Distance=s.Distance,Profile=chosen[0].Profile,MemberIds=chosen.Select(x=>x.MemberId).ToList(),From=from.Value.Date,To=to.Value.Date,ModifiedUtc=DateTime.UtcNow};
                        // Only a draft in status "Entwurf" is replaced in place. For any other
                        // status the new draft does not take over its Id.
                        if(activeDraft!=null && activeDraft.Status=="Entwurf") draft.Id=activeDraft.Id;
                        // Removing by Id before adding keeps one entry per Id, and the whole store
                        // is then saved.
                        store.Drafts.RemoveAll(x=>x.Id==draft.Id);store.Drafts.Add(draft);WV2AnalysisCore.SaveTeams(dataDirectory,store);
                        // Setting SelectedItem after the rebuild raises SelectedIndexChanged,
                        // which reloads the draft into the controls. The saved message is written
                        // afterwards, so it wins.
                        drafts.Items.Clear();drafts.Items.Add(WV2Text.T(""));foreach(WV2TeamDraft v in store.Drafts)drafts.Items.Add(v);drafts.SelectedItem=draft;details.Text=WV2Text.T("Entwurf gespeichert")+" · "+draft.Name;
                    }catch(Exception ex){W500Localization.ShowMessage(ex.Message);}});
                completeAnalysis.AutoSize=true;completeAnalysis.MaximumSize=new Size(900,0);completeAnalysis.Width=900;completeAnalysis.Height=38;
                commands.Controls.Add(chooseProfile);
                commands.Controls.Add(completeAnalysis);
            }
            Button refresh = Button(WV2Text.T("M-Analyse aktualisieren"), delegate { safeRefresh(); });
            commands.Controls.Add(refresh);
            Button close = Button(W500Localization.T("Close"), delegate { form.Close(); });
            FlowLayoutPanel layout = new FlowLayoutPanel(); layout.Dock = DockStyle.Fill; layout.FlowDirection = FlowDirection.TopDown; layout.WrapContents = false; layout.AutoScroll = true;
            layout.Controls.Add(WV2AnalysisCore.Row(WV2Text.T("Von")+":",from,WV2Text.T("Bis")+":",to));
            // Teams mode shows the competition, rule and draft controls in place of the training
            // checkbox. The member filter appears only outside teams mode.
            if (teams) { layout.Controls.Add(competition); layout.Controls.Add(size); layout.Controls.Add(countedScores); layout.Controls.Add(teamRule); layout.Controls.Add(drafts); layout.Controls.Add(teamName); }
            else layout.Controls.Add(training);
            layout.Controls.Add(discipline); layout.Controls.Add(weapon);
            if (!teams) layout.Controls.Add(member);
            layout.Controls.Add(commands);
            layout.Controls.Add(grid); layout.Controls.Add(details); layout.Controls.Add(close);
            form.Controls.Add(layout);
            // No calculation runs before the dialog opens. The grid fills on the first filter
            // change or refresh click.
            form.ShowDialog(this);
        }
    }
}
