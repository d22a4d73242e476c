/*
 * Builds a modal hub for invitations and club communication, plus a smaller dialog for starter
 * list exchange, both as members of MainForm. ShowW2007InvitationCenter first reads the stored
 * communication settings. If they are disabled, it offers to open the settings instead of the hub.
 * The hub has a left column of seven buttons made by W2007Button, each opening another dialog, and
 * a grid on the right that lists invitation campaigns from data.InvitationCampaigns. The grid is
 * rebuilt whenever the hub is shown or activated again, so changes made in child dialogs appear
 * once they close.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using System.Security.Cryptography;
using CellAlignment = System.Windows.Forms.DataGridViewContentAlignment;

namespace SchiesssportManagerW {
    public partial class MainForm : Form {
        private void ShowW2007InvitationCenter() {
            // Settings are reloaded from dataDirectory on every call, so enabling them takes
            // effect on the next call. The method returns in this branch even after the settings
            // dialog closes, so the hub never opens in the same call.
            if (!W2007CommunicationStorage.Load(dataDirectory).Enabled) {
                if (W500Localization.ShowMessage("Der Bereich 8.0 ist derzeit deaktiviert. Einstellungen jetzt öffnen?", "8.0", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) ShowW2007CommunicationSettings();
                return;
            }
            // The using block disposes the form and its controls once ShowDialogPrepared returns.
            using(Form form=new Form()) {
                form.Text="8.0 "+W2007Text.T("Einladungen und Vereinskommunikation")+" – "+W400Edition.VersionText;
                form.StartPosition=FormStartPosition.CenterParent; form.Size=new Size(1180,760); form.MinimumSize=new Size(940,620);
                // There are three rows: a 72 px title, a stretching content row and a 62 px back
                // bar. The columns split 42/58 between the button column and the campaign grid.
                TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(16)};
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,42f)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,58f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute,72f)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,62f));
                Label title=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",12f,FontStyle.Bold),Text="8.0 "+W2007Text.T("Einladungen und Vereinskommunikation")+"\r\n"+W500Localization.ProgramText("Persönliche Einladungen, PDF, Übergabe an das Standard-Mailprogramm und Rückmeldungen."),Tag="NO_LOCALIZE"};
                root.Controls.Add(title,0,0); root.SetColumnSpan(title,2);
                TableLayoutPanel left=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Margin=new Padding(0),Padding=new Padding(0)}; left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
                // Each of the seven rows gets an equal 100/7 ≈ 14.29 percent share, so the buttons
                // divide the column height evenly.
                for(int i=0;i<7;i++) left.RowStyles.Add(new RowStyle(SizeType.Percent,100f/7f));
                Button newInvitation=W2007Button("8.1–8.4 "+W2007Text.T("Neue Einladung erstellen"),true,(a,b)=>ShowW2007InvitationWizard());
                Button clubs=W2007Button("8.2 "+W2007Text.T("Vereinsverzeichnis und Kontaktdaten"),false,(a,b)=>ShowClubDirectory());
                // The status view and the reminder view below open the same overview and differ
                // only in the flag, false here and true for reminders.
                Button status=W2007Button("8.5 "+W2007Text.T("Versandstatus und Rückmeldungen"),false,(a,b)=>ShowW2007CampaignOverview(false));
                Button reminders=W2007Button("8.6 "+W2007Text.T("Erinnerungen und Fristen"),false,(a,b)=>ShowW2007CampaignOverview(true));
                Button exchange=W2007Button("8.7 "+W2007Text.T("W-zu-W-/Excel-Starterlistenaustausch"),false,(a,b)=>ShowW2007ExchangeCenter());
                Button settings=W2007Button("9.7 "+W2007Text.T("E-Mail- und Ausgabeeinstellungen"),false,(a,b)=>ShowW2007CommunicationSettings());
                Button cleanup=W2007Button("8.8 "+W500Localization.ProgramText("Aufbewahrung und alte Durchläufe"),false,(a,b)=>CleanupW2007Retention());
                // Setting Dock to Fill and Width to 0 overrides the fixed 430 px width set by
                // W2007Button, so each table cell decides the button size. Array.IndexOf looks up
                // the button by reference in an array built in the same order, which gives row
                // indices 0 to 6, one button per row.
                foreach(Button b in new[]{newInvitation,clubs,status,reminders,exchange,settings,cleanup}) { b.AutoSize=false; b.Dock=DockStyle.Fill; b.Width=0; left.Controls.Add(b,0,Array.IndexOf(new[]{newInvitation,clubs,status,reminders,exchange,settings,cleanup},b)); }
                DataGridView campaigns=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect}; campaigns.BorderStyle=BorderStyle.None; campaigns.AccessibleDescription="W_NO_UNIFORM_FRAME"; campaigns.Columns.Add("Date","Termin"); campaigns.Columns.Add("Competition",W2007Text.T("Wettkampf")); campaigns.Columns.Add("Clubs",W2007Text.T("Vereine")); campaigns.Columns.Add("Mode",W2007Text.T("Versandart")); campaigns.Columns.Add("State",W2007Text.T("Status"));
                Action refresh=()=> {
                    campaigns.Rows.Clear();
                    // Null campaigns are skipped, and the newest CreatedAt comes first.
                    foreach(InvitationCampaignRecord campaign in data.InvitationCampaigns.Where(x=>x!=null).OrderByDescending(x=>x.CreatedAt)) {
                        // Recipients are counted by exact match on the status strings. Any other
                        // status falls into none of the three buckets. For example, 5 recipients
                        // with 2 drafts and 1 local invitation show "2 Entwurf / 1 lokal / 0
                        // Fehler", and the other 2 appear only in the total in the Clubs column.
                        string st=campaign.Recipients.Count(x=>x.DispatchStatus=="E-Mail-Entwurf geöffnet")+" Entwurf / "+campaign.Recipients.Count(x=>x.DispatchStatus=="Einladung erstellt")+" lokal / "+campaign.Recipients.Count(x=>x.DispatchStatus=="Versand fehlgeschlagen")+" Fehler";
                        // The Clubs column shows the total recipient count, not a count of
                        // distinct clubs.
                        campaigns.Rows.Add(campaign.CompetitionDate.ToString("dd.MM.yyyy"),campaign.CompetitionName,campaign.Recipients.Count,campaign.OutputMode,st);
                    }
                };
                Button back=MakeButton("← "+W2007Text.T("Zurück"),null,false); back.Click+=(a,b)=>form.Close(); FlowLayoutPanel backPanel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft}; backPanel.Controls.Add(back);
                var rightContent=new W2309FixedInsetPanel(new Padding(W2309LogicalMillimetres(1.0),W2309LogicalMillimetres(4.0),W2309LogicalMillimetres(1.0),W2309LogicalMillimetres(1.0)),true);
                rightContent.AddContent(campaigns);
                root.Controls.Add(left,0,1); root.Controls.Add(rightContent,1,1); root.Controls.Add(backPanel,0,2); root.SetColumnSpan(backPanel,2); form.Controls.Add(root);
                // Shown fills the grid the first time. Rows.Clear at the start of refresh keeps
                // repeated calls from adding duplicate rows.
                form.Shown += (a,b) => refresh();
                // Activated fires again when a child dialog closes and focus returns, so campaigns
                // created or changed there are read in again.
                form.Activated += (a,b) => refresh();
                W400ThemeManager.ShowDialogPrepared(form, this);
            }
        }


        /// <summary>
        /// Gives every hub button a fixed 430×64 size, a 6 px margin and a bold 10.5 pt font.
        /// Callers that dock the button to fill its cell reset Width to 0.
        /// </summary>
        private Button W2007Button(string text, bool primary, EventHandler click) { Button button=MakeButton(text,click,primary); button.Width=430; button.Height=64; button.Margin=new Padding(6); button.Font=new Font("Segoe UI",10.5f,FontStyle.Bold); return button; }


        private void ShowW2007ExchangeCenter() {
            using(Form form=new Form()) {
                form.Text="8.7 "+W2007Text.T("W-zu-W-/Excel-Starterlistenaustausch"); form.StartPosition=FormStartPosition.CenterParent; form.ClientSize=new Size(780,360);
                TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(18)}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,70f)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,60f));
                Label label=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="W-zu-W-Pakete bleiben mit UUID, Revision und SHA-256 geschützt. Excel steht als Ersatzweg bereit."};
                // As with the hub buttons, Dock Fill with Width 0 lets the 50 percent column set
                // the width instead of the 430 px default.
                Button w=W2007Button("8.7.1 W-zu-W-Pakete und Startermeldungen",true,(a,b)=> ShowW1800StarterExchange()); w.Dock=DockStyle.Fill; w.Width=0;
                Button excel=W2007Button("8.7.2 Excel-Meldungen",false,(a,b)=> ShowExcelRegistrationHub()); excel.Dock=DockStyle.Fill; excel.Width=0; Button back=MakeButton("← "+W2007Text.T("Zurück"),(a,b)=>form.Close(),false); back.Dock=DockStyle.Fill;
                // The label spans both columns in the top row, the two choices sit side by side,
                // and the back button spans the bottom row.
                root.Controls.Add(label,0,0); root.SetColumnSpan(label,2); root.Controls.Add(w,0,1); root.Controls.Add(excel,1,1); root.Controls.Add(back,0,2); root.SetColumnSpan(back,2); form.Controls.Add(root); W400ThemeManager.ShowDialogPrepared(form,this);
            }
        }
    }
}
