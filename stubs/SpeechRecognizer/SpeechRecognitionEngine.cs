// Stand-in for the Windows speech recogniser (System.Speech.Recognition), built into the program
// where Windows is not there. Its "microphone" is the text file W-Spracheingabe.txt in the user's
// home folder: each line written to it while listening is delivered as one recognised phrase.
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class Grammar { }

    public class DictationGrammar : Grammar { }

    public sealed class RecognitionResult
    {
        internal RecognitionResult(string text) { Text = text; }
        public string Text { get; }
    }

    public sealed class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; }
    }

    public sealed class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) { }
    }

    public sealed class SpeechRecognitionEngine : IDisposable
    {
        internal static string InputFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "W-Spracheingabe.txt"); } }

        private Grammar grammar;
        private string input;
        private volatile bool cancelled;
        private Thread listener;

        /// <summary>
        /// The culture is ignored in this stub; the System.Speech engine throws ArgumentException
        /// when no installed recogniser supports it.
        /// </summary>
        public SpeechRecognitionEngine(CultureInfo culture) { }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public void LoadGrammar(Grammar grammar) { this.grammar = grammar; }

        public void SetInputToDefaultAudioDevice() { input = InputFile; }

        /// <summary>Only text written after the start counts, as with a microphone.</summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            if (grammar == null || input == null || listener != null) throw new InvalidOperationException("No grammar, no input or already recognising.");
            long offset = File.Exists(input) ? new FileInfo(input).Length : 0;
            listener = new Thread(() =>
            {
                Exception error = null;
                try
                {
                    while (!cancelled)
                    {
                        Thread.Sleep(100);
                        if (!File.Exists(input) || new FileInfo(input).Length <= offset) continue;
                        byte[] bytes;
                        using (FileStream stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            stream.Position = offset;
                            bytes = new byte[stream.Length - offset];
                            bytes = bytes.Length == 0 ? bytes : new BinaryReader(stream).ReadBytes(bytes.Length);
                        }
                        int end = Array.LastIndexOf(bytes, (byte)'\n');
                        if (end < 0) continue;
                        offset += end + 1;
                        foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                        {
                            if (cancelled || line.Trim().Length == 0) continue;
                            SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(new RecognitionResult(line.Trim())));
                            if (mode == RecognizeMode.Single) cancelled = true;
                        }
                    }
                }
                catch (Exception ex) { error = ex; }
                RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(error, error == null));
            }) { IsBackground = true, Name = "Spracheingabe" };
            listener.Start();
        }

        public void RecognizeAsyncCancel() { cancelled = true; }

        public void Dispose()
        {
            cancelled = true;
            if (listener != null && listener != Thread.CurrentThread) listener.Join(1000);
        }
    }
}
