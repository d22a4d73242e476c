using System;
using System.IO;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm
    {
        internal void VerifyW2510ClubImportEditor(AppData authoritative)
        {
            if(readOnlyMode || dataWriteBlocked || hasUnsavedChanges)throw new InvalidOperationException(dataWriteBlocked ? dataLoadFailure : W2510ClubText.T(hasUnsavedChanges?"Changed":"ReadOnly"));
            // The stored data is compared as this window holds it once taken over: normalised.
            AppData stored=W2510ClubImportPlan.Clone(authoritative);NormalizeLoadedData(stored);
            if(!string.Equals(W2510ClubImportPlan.Fingerprint(data),W2510ClubImportPlan.Fingerprint(stored),StringComparison.Ordinal))throw new InvalidDataException(W2510ClubText.T("Changed"));
        }

        internal string AdoptW2510ClubImport(W2510ClubCommitResult result,AppData prepared)
        {
            W2510ClubCommit.AdoptPreparedClubSections(data,prepared);
            w6100LoadedGeneration=result.Generation;
            if(result.WriteBlocked){ dataWriteBlocked=true; dataLoadFailure=result.Receipt; }
            try { RefreshClubCombos(); }
            catch(Exception error){ dataWriteBlocked=true; dataLoadFailure=result.Receipt+"\r\n"+error.Message; return W2510ClubCommitText.Committed+"\r\n"+error.Message; }
            return "";
        }

        internal void BlockW2510ClubWrites(string message){ dataWriteBlocked=true; dataLoadFailure=message??""; }
        private static string F2510(string key){return W2510FormatsText.T(key);} 
        private static Button F2510Button(string key,EventHandler action) { Button b=new Button { Text=F2510(key),AutoSize=true,MinimumSize=new System.Drawing.Size(145,38),Margin=new Padding(6),Tag="NO_LOCALIZE" }; b.Click+=action; return b; }
    }
}
