/*
 * Lets the user export member or ranking data and import members from XLSX, CSV or JSON into the
 * main data. Import runs through a chain of modal dialogs: a sheet or delimiter picker, a
 * column-mapping dialog for tabular files, and a review grid where each planned change can be
 * switched on or off. The review writes the user's choices into the plan's Apply flags, which
 * ImportW2510Members later reads when applying and logging. Before writing, the import checks
 * generation and fingerprint, saves a backup with a checksum file, and checks again. It then
 * applies and saves, and on failure hands the pre-review clone to recovery.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Linq;
namespace SchiesssportManagerW
{
public partial class MainForm : Form
{
/// <summary>
/// Builds the formats dialog. Scope index 0 (Members) is passed as true to ExportW2510Data, so the
/// order of the two scope items matters. Export errors are shown in a message box and the dialog
/// stays open.
/// </summary>
void ShowW2510Formats(){
  using(Form form=new Form{Text=F2510("Title"),StartPosition=FormStartPosition.CenterParent,Size=new Size(920,570),MinimumSize=new Size(700,450),Font=new Font("Segoe UI",10F),Tag="NO_LOCALIZE"}){
    TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16)};
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
    FlowLayoutPanel controls=new FlowLayoutPanel{Dock=DockStyle.Fill};
    ComboBox scope=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=280,Tag="NO_LOCALIZE"};scope.Items.AddRange(new object[]{F2510("Members"),F2510("Ranking")});scope.SelectedIndex=0;
    ComboBox format=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=130,Tag="NO_LOCALIZE"};format.Items.AddRange(new object[]{"XLSX","PDF","CSV","JSON"});format.SelectedIndex=0;
    controls.Controls.Add(scope);controls.Controls.Add(format);
    controls.Controls.Add(F2510Button("Export",(se,ea)=>{try{ExportW2510Data(scope.SelectedIndex==0,format.SelectedItem.ToString(),form);}catch(Exception ex){MessageBox.Show(form,ex.Message,F2510("Title"),MessageBoxButtons.OK,MessageBoxIcon.Error);}}));
    TextBox help=new TextBox{Text=F2510("Help"),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BorderStyle=BorderStyle.FixedSingle};
    FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
    buttons.Controls.Add(F2510Button("Close",(se,ea)=>form.Close()));
    // The Import button ignores ImportW2510Members' return value, so this dialog stays open
    // whether the import succeeded, was cancelled or failed.
    buttons.Controls.Add(F2510Button("Import",(se,ea)=>ImportW2510Members()));
    root.Controls.Add(controls,0,0);root.Controls.Add(help,0,1);root.Controls.Add(buttons,0,2);form.Controls.Add(root);
    W400ThemeManager.ApplyNow(form);form.ShowDialog(this);
  }
}
/// <summary>
/// Shows a one-choice picker and returns the chosen item as text, or null when cancelled or closed.
/// With an empty list the Next button is disabled, so the only possible result is null. Otherwise
/// the first item is preselected, so OK always yields a value.
/// </summary>
static string F2510Choose(IWin32Window owner,string title,IEnumerable<string> values){
  using(Form form=new Form{Text=title,StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(620,150),MinimumSize=new Size(460,180),Font=new Font("Segoe UI",10F),Tag="NO_LOCALIZE"}){
    ComboBox choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top,Height=38,Tag="NO_LOCALIZE"};
    choice.Items.AddRange(values.Cast<object>().ToArray());if(choice.Items.Count>0)choice.SelectedIndex=0;
    FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};
    Button cancel=F2510Button("Cancel",(se,ea)=>form.DialogResult=DialogResult.Cancel);Button ok=F2510Button("Next",(se,ea)=>form.DialogResult=DialogResult.OK);ok.Enabled=choice.Items.Count>0;
    // Cancel is also the form's CancelButton, so Escape returns null the same way.
    bottom.Controls.Add(cancel);bottom.Controls.Add(ok);form.Controls.Add(choice);form.Controls.Add(bottom);form.CancelButton=cancel;W400ThemeManager.ApplyNow(form);return form.ShowDialog(owner)==DialogResult.OK?Convert.ToString(choice.SelectedItem,CultureInfo.InvariantCulture):null;
  }
}
/// <summary>
/// Lets the user assign a source column to each known field and returns field name to zero-based
/// column index. Ignored fields are absent from the result, and null means the dialog was
/// cancelled.
/// </summary>
static Dictionary<string,int> F2510Map(IWin32Window owner,W2510Table input){
  using(Form form=new Form{Text=F2510("Mapping"),StartPosition=FormStartPosition.CenterParent,Size=new Size(1000,780),MinimumSize=new Size(740,550),Font=new Font("Segoe UI",10F),Tag="NO_LOCALIZE"}){
    TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12)};
    root.RowStyles.Add(new RowStyle(SizeType.Percent,60));root.RowStyles.Add(new RowStyle(SizeType.Percent,40));root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
    TableLayoutPanel mapping=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=W2510FormatsCore.Fields.Length,AutoScroll=true};mapping.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));mapping.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));
    Dictionary<string,int> guesses=W2510FormatsCore.GuessMapping(input);Dictionary<string,ComboBox> boxes=new Dictionary<string,ComboBox>(StringComparer.Ordinal);
    foreach(string field in W2510FormatsCore.Fields){
      int row=boxes.Count;mapping.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
      // FirstName and LastName only get an asterisk here; this dialog does not check them itself.
      mapping.Controls.Add(new Label{Text=F2510(field)+((field=="FirstName"||field=="LastName")?" *":""),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,row);
      // Item 0 of each combo is the Ignore entry, so a guessed column index g is shown at g+1. For
      // example, a guess of column 2 selects item 3, and a field with no guess starts on Ignore.
      ComboBox box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};box.Items.Add(F2510("Ignore"));box.Items.AddRange(input.Headers.Cast<object>().ToArray());int g;box.SelectedIndex=guesses.TryGetValue(field,out g)?g+1:0;
      mapping.Controls.Add(box,1,row);boxes.Add(field,box);
    }
    DataGridView preview=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,Tag="NO_LOCALIZE"};
    // The preview shows the header captions and at most the first 20 data rows.
    for(int c=0;c<input.Headers.Count;c++)preview.Columns.Add("c"+c.ToString(CultureInfo.InvariantCulture),input.Headers[c]);
    foreach(List<string> row in input.Rows.Take(20))preview.Rows.Add(row.Cast<object>().ToArray());
    FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};Button cancel=F2510Button("Cancel",(se,ea)=>form.DialogResult=DialogResult.Cancel);
    // Next undoes the +1 offset, then runs Map on the whole table as a trial. If Map throws, its
    // message is shown and the dialog stays open, so only a mapping that Map accepts is returned.
    Dictionary<string,int> result=null;Button next=F2510Button("Next",(se,ea)=>{try{result=boxes.Where(x=>x.Value.SelectedIndex>0).ToDictionary(x=>x.Key,x=>x.Value.SelectedIndex-1,StringComparer.Ordinal);W2510FormatsCore.Map(input,result);form.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(form,ex.Message,F2510("Mapping"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}});
    buttons.Controls.Add(cancel);buttons.Controls.Add(next);root.Controls.Add(mapping,0,0);root.Controls.Add(preview,0,1);root.Controls.Add(buttons,0,2);form.Controls.Add(root);form.CancelButton=cancel;W400ThemeManager.ApplyNow(form);
    return form.ShowDialog(owner)==DialogResult.OK?result:null;
  }
}
/// <summary>
/// Shows each planned change with a Use checkbox and a field-by-field diff, and returns true only
/// when Apply is pressed. Checkbox states are written straight into the plan's changes, so the plan
/// is modified even if the user then cancels.
/// </summary>
static bool F2510Review(IWin32Window owner,AppData original,W2510MemberPlan plan){
  using(Form form=new Form{Text=F2510("Preview"),StartPosition=FormStartPosition.CenterParent,Size=new Size(1150,800),MinimumSize=new Size(800,580),Font=new Font("Segoe UI",10F),Tag="NO_LOCALIZE"}){
    TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(12)};
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,86));root.RowStyles.Add(new RowStyle(SizeType.Percent,55));root.RowStyles.Add(new RowStyle(SizeType.Percent,45));root.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
    TextBox blank=new TextBox{Text=F2510("BlankRule"),Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical};
    DataGridView grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,Tag="NO_LOCALIZE"};
    grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="apply",HeaderText=F2510("Use"),FillWeight=14});
    grid.Columns.Add("row",F2510("Row"));grid.Columns.Add("name",F2510("Name"));grid.Columns.Add("club",F2510("Club"));grid.Columns.Add("status",F2510("Status"));
    grid.Columns[1].FillWeight=12;grid.Columns[4].FillWeight=80;
    foreach(DataGridViewColumn c in grid.Columns.Cast<DataGridViewColumn>().Skip(1))c.ReadOnly=true;
    // Status is Same for unchanged rows, New when ExistingId is empty, otherwise Conflict. Rows
    // marked Same get a read-only checkbox. Each row's Tag holds its change for update and
    // showDiff.
    foreach(W2510MemberChange c in plan.Changes){int i=grid.Rows.Add(c.Apply,c.Input.Number,c.Input.Fields["FirstName"]+" "+c.Input.Fields["LastName"],c.Input.Fields.ContainsKey("Club")?c.Input.Fields["Club"]:"",F2510(c.Same?"Same":(c.ExistingId==""?"New":"Conflict")));grid.Rows[i].Tag=c;if(c.Same)grid.Rows[i].Cells[0].ReadOnly=true;}
    DataGridView diff=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,Tag="NO_LOCALIZE"};
    diff.Columns.Add("field",F2510("Field"));diff.Columns.Add("before",F2510("Before"));diff.Columns.Add("after",F2510("After"));
    // Before values come from the member in the given data whose Id equals ExistingId. For a new
    // row no member matches, so every Before cell is blank. Id and empty input values are left
    // out, so a blank input cell never appears as a change.
    Action showDiff=()=>{diff.Rows.Clear();if(grid.CurrentRow==null)return;W2510MemberChange change=(W2510MemberChange)grid.CurrentRow.Tag;MemberRecord live=original.Members.SingleOrDefault(x=>x.Id==change.ExistingId);Dictionary<string,string> before=live==null?new Dictionary<string,string>():W2510FormatsCore.MemberFields(live);foreach(KeyValuePair<string,string> p in change.Input.Fields.Where(x=>x.Key!="Id"&&x.Value!="")){string old;before.TryGetValue(p.Key,out old);diff.Rows.Add(F2510(p.Key),old??"",p.Value);}};
    grid.SelectionChanged+=(se,ea)=>showDiff();
    FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};Label summary=new Label{AutoSize=true,Margin=new Padding(10,14,10,0),Tag="NO_LOCALIZE"};
    // EndEdit commits any pending cell edit before the dialog closes.
    Button cancel=F2510Button("Cancel",(se,ea)=>form.DialogResult=DialogResult.Cancel);Button apply=F2510Button("Apply",(se,ea)=>{grid.EndEdit();form.DialogResult=DialogResult.OK;});
    // Apply becomes true only for a checked row that is not Same. n counts chosen new members, u
    // counts chosen updates, and everything else counts as skipped. For example, 10 changes with 3
    // new and 2 updates checked show 3, 2 and 5. Apply is enabled only when n+u is above zero.
    Action update=()=>{foreach(DataGridViewRow row in grid.Rows){W2510MemberChange c=(W2510MemberChange)row.Tag;c.Apply=!c.Same&&Equals(row.Cells[0].Value,true);}int n=plan.Changes.Count(x=>x.Apply&&!x.Same&&x.ExistingId=="");int u=plan.Changes.Count(x=>x.Apply&&!x.Same&&x.ExistingId!="");summary.Text=String.Format(CultureInfo.CurrentCulture,F2510("Summary"),n,u,plan.Changes.Count-n-u);apply.Enabled=n+u>0;};
    // A checkbox edit stays pending until the cell is committed. Committing on the dirty state
    // makes CellValueChanged, and thus update, fire on each click instead of only when the cell
    // loses focus.
    grid.CurrentCellDirtyStateChanged+=(se,ea)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};grid.CellValueChanged+=(se,ea)=>update();
    // update and showDiff run once before showing, so the summary, the Apply button and the diff
    // match the initial rows.
    actions.Controls.Add(cancel);actions.Controls.Add(apply);actions.Controls.Add(summary);root.Controls.Add(blank,0,0);root.Controls.Add(grid,0,1);root.Controls.Add(diff,0,2);root.Controls.Add(actions,0,3);form.Controls.Add(root);form.CancelButton=cancel;update();showDiff();W400ThemeManager.ApplyNow(form);
    return form.ShowDialog(owner)==DialogResult.OK;
  }
}
/// <summary>
/// Runs the import end to end and returns true once the data has been saved, even if later refresh
/// steps fail. It returns false on cancel, on plan errors or on any exception, which the outer
/// handler shows as an error. The generation read here, after W2500Authority(true), is the baseline
/// for both later checks and for the save.
/// </summary>
bool ImportW2510Members(){try{W2500Authority(true);long expectedGeneration=w6100LoadedGeneration;using(OpenFileDialog selected=new OpenFileDialog{Title=F2510("Import"),Filter="XLSX (*.xlsx)|*.xlsx|CSV UTF-8 (*.csv)|*.csv|W-MEMBERS-1 (*.json)|*.json",CheckFileExists=true}){
  if(selected.ShowDialog(this)!=DialogResult.OK)return false;
  // The file type is chosen by its lowercased extension alone. Anything other than .json, .xlsx or
  // .csv throws.
  string extension=Path.GetExtension(selected.FileName).ToLowerInvariant();List<W2510ImportRow> rows;
  if(extension==".json")rows=W2510FormatsCore.ReadMembersJson(selected.FileName);
  else if(extension==".xlsx"){string sheet=F2510Choose(this,F2510("Sheet"),W2510FormatsCore.SheetNames(selected.FileName));if(sheet==null)return false;W2510Table table=W2510FormatsCore.ReadXlsx(selected.FileName,sheet);Dictionary<string,int> map=F2510Map(this,table);if(map==null)return false;rows=W2510FormatsCore.Map(table,map);}
  else if(extension==".csv"){string delimiter=F2510Choose(this,F2510("Delimiter"),new[]{";",",","TAB"});if(delimiter==null)return false;W2510Table table=W2510FormatsCore.ReadCsv(selected.FileName,delimiter=="TAB"?'\t':delimiter[0]);Dictionary<string,int> map=F2510Map(this,table);if(map==null)return false;rows=W2510FormatsCore.Map(table,map);}
  else throw new InvalidDataException(F2510("JsonSchema"));
  // If the plan has any errors, they are shown as text and nothing is applied.
  W2510MemberPlan plan=W2510FormatsCore.Plan(data,rows);if(plan.Errors.Count>0){ShowTextPreview(F2510("Preview"),String.Join(Environment.NewLine,plan.Errors));return false;}
  // Review works on a clone taken before any change. The same clone is passed to recovery if
  // applying or saving fails.
  AppData transaction=W6100MultiUser.CloneForTransaction(data);if(!F2510Review(this,transaction,plan))return false;
  // The consent question defaults to No.
  if(MessageBox.Show(this,F2510("Consent"),F2510("Title"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return false;
  W2500Authority(true);
  // Stops if the loaded generation or the data fingerprint differs from what the plan was built
  // against, so a plan computed on older data is never applied.
  if(expectedGeneration!=w6100LoadedGeneration||W2510FormatsCore.Fingerprint(data)!=plan.Fingerprint)throw new InvalidOperationException(F2510("Changed"));
  string backupFolder=W1703DataSeparation.ValidateLocalCStoragePolicy(Path.Combine(dataDirectory,"Import-Sicherungen"),F2510("Import"));Directory.CreateDirectory(backupFolder);
  // The name combines a millisecond timestamp with eight hex characters of a new GUID. Two imports
  // in the same millisecond therefore still get distinct backup files.
  string backup=Path.Combine(backupFolder,"VOR-FORMAT-IMPORT-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".xml");
  string backupSha=W6100DataSafety.SaveVerifiedFullBackup(data,backup);
  // The sidecar line is the hash, two spaces and the file name, written as UTF-8 without a byte
  // order mark, the layout sha256sum-style tools read.
  File.WriteAllText(backup+".sha256.txt",backupSha+"  "+Path.GetFileName(backup)+Environment.NewLine,new UTF8Encoding(false));
  W2500Authority(true);
  // The same checks run again because the data may have changed while the backup was written.
  if(expectedGeneration!=w6100LoadedGeneration||W2510FormatsCore.Fingerprint(data)!=plan.Fingerprint)throw new InvalidOperationException(F2510("Changed"));
  // The current competition's Id is captured before Apply so it can be found again afterwards.
  bool saved=false;string currentId=current==null?"":current.Id;
  // The log counts use the same rules as the review summary, and Details holds the backup path.
  // SaveAuthoritativeData receives the generation read at the start.
  try{W2510FormatsCore.Apply(data,plan);data.ImportLogs.Add(new ImportLogRecord{SourceSystem="W-Formate",SourceFile=Path.GetFileName(selected.FileName),ImportType="W-MEMBERS-1",NewRecords=plan.Changes.Count(x=>x.Apply&&!x.Same&&x.ExistingId==""),UpdatedRecords=plan.Changes.Count(x=>x.Apply&&!x.Same&&x.ExistingId!=""),SkippedRecords=plan.Changes.Count(x=>!x.Apply||x.Same),Details=backup});NormalizeLoadedData(data);W6100MultiUser.SaveAuthoritativeData(data,expectedGeneration);saved=true;w6100LoadedGeneration=W6100MultiUser.KnownGeneration;}
  catch(Exception saveFailure){if(saved){MessageBox.Show(this,F2510("Done")+Environment.NewLine+backup+Environment.NewLine+saveFailure.Message,F2510("Title"),MessageBoxButtons.OK,MessageBoxIcon.Warning);return true;}string safety=RecoverFailedDataMutation(transaction,saveFailure,"W-MEMBERS-1");throw new InvalidOperationException(saveFailure.Message+safety,saveFailure);}
  // The data is already stored here, so any failure in this block only produces a warning and the
  // method still returns true. current is looked up again by Id, keeping the old object if no
  // competition matches.
  try{if(currentId!="")current=data.Competitions.FirstOrDefault(x=>x!=null&&x.Id==currentId)??current;CreateAutomaticSnapshot();W2500LocalState.Track(W2500Xml(data),W2500LocalState.LoadSettings());RefreshClubCombos();UpdateStatus(F2510("Done"));MessageBox.Show(this,F2510("Done")+Environment.NewLine+backup,F2510("Title"),MessageBoxButtons.OK,MessageBoxIcon.Information);}
  catch(Exception afterSave){MessageBox.Show(this,F2510("Done")+Environment.NewLine+backup+Environment.NewLine+afterSave.Message,F2510("Title"),MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  // Reached only after a successful save.
  return true;
}}catch(Exception error){MessageBox.Show(this,error.Message,F2510("Title"),MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}}
}}
