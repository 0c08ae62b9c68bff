/*
 * Builds a karaoke video from a song and a lyrics file. A picked MP3 goes to Demucs, run through
 * the bundled Python, which strips the vocals into a backing track saved beside the song. A text
 * file is shown seven lines at a time, and each Right-arrow press colors the next word letter by
 * letter. Start records a screen rectangle with FFmpeg while the guide song plays, and Stop ends
 * the capture and merges it with the backing track into an MP4. The word state is set by
 * LoadCurrentBlock and advanced by HighlightNextWord, and Start is enabled only after RemoveVocals
 * succeeds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Win32;
using NAudio.Wave;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaRect = System.Windows.Rect;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WinFormsFontDialog = System.Windows.Forms.FontDialog;
using WinBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using System;

namespace BeldaVio
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Decoder for the guide song. StartGuideAudio creates it and StopGuideAudio disposes it
        /// and sets it back to null.
        /// </summary>
        private AudioFileReader? _guideReader;
        /// <summary>
        /// Output device that plays _guideReader. It has the same lifetime as the reader.
        /// </summary>
        private WaveOutEvent? _guidePlayer;
        /// <summary>
        /// Path of the MP3 the user picked. RemoveVocals replaces it with the renamed backup when
        /// the backing track would take the original's name. BtnStart refuses to record while it is
        /// null.
        /// </summary>
        private string _guideAudioPath;
        /// <summary>
        /// Folder of the guide song. RemoveVocals writes the backing track here.
        /// </summary>
        private string directory;
        /// <summary>
        /// Cleaned name plus the original extension, in the guide's folder. When the song's name
        /// has no bracketed parts, this equals the input path, and RemoveVocals then moves the
        /// original aside.
        /// </summary>
        private string outputFile;
        /// <summary>
        /// Guide file name without extension, with groups in (), [] and {} removed. It names the
        /// backing track, and through it the temporary and final videos.
        /// </summary>
        private string audioFinalName;
        private string ext;
        /// <summary>
        /// Backing track made by RemoveVocals. BtnStart and BtnStop take the video names from it,
        /// and BtnStop merges it as the video's audio.
        /// </summary>
        private string _finalAudioPath;
        private string _textFilePath;
        /// <summary>
        /// Folder chosen for the final video. When it is empty or blank, BtnStop writes to the
        /// Desktop.
        /// </summary>
        private string _outputVideoPath;

        /// <summary>
        /// Words of the current block in reading order, split on whitespace by LoadCurrentBlock.
        /// </summary>
        private List<string> _words = new();
        /// <summary>
        /// Index in _words of the next word to highlight. It equals _words.Count once the block is
        /// finished.
        /// </summary>
        private int _currentWordIndex;
        /// <summary>
        /// Offset in _fullText where the next search begins. It makes a repeated word match its
        /// next occurrence: in "la la", the second "la" is searched from offset 2 and is found at
        /// 3.
        /// </summary>
        private int _searchStartIndex;

        /// <summary>
        /// Screen rectangle from SelectionWindow. When it is set, it replaces the panel's bounds in
        /// BtnStart.
        /// </summary>
        private MediaRect? _selectedArea;
        /// <summary>
        /// Temporary capture file set by BtnStart. BtnStop merges it and deletes it only after a
        /// successful merge.
        /// </summary>
        private string _recordedVideoPath;

        private string DemoFile =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BeldaVio",
                "demo.dat");

        public MainWindow()
        {
            InitializeComponent();

            // Reads the stored demo count before any song can be picked, so the limit check in
            // BtnGuideAudio_Click sees earlier runs.
            LoadDemoCounter();

            // A preview event on the window tunnels before the focused RichTextBox handles the
            // key, so Right arrow reaches the highlighter while the text box has focus.
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;

            TxtScript.Document.TextAlignment = TextAlignment.Center;

            // Sets the top padding to a third of the box's height on load and on each resize.
            // LoadCurrentBlock sets a fixed padding instead, so the value in effect depends on
            // which ran last.
            Loaded += (s,e)=>{
                TxtScript.Padding =
                new Thickness(
                    20,
                    TxtScript.ActualHeight / 3.0,
                    20,
                    20);
            };

            SizeChanged += (s,e)=>{
                TxtScript.Padding =
                new Thickness(
                    20,
                    TxtScript.ActualHeight / 3.0,
                    20,
                    20);
            };

            TxtScript.PreviewMouseWheel +=
            TxtScript_PreviewMouseWheel;

            // Both stay disabled until RemoveVocals produces a backing track.
            BtnStart.IsEnabled = false;
            BtnStop.IsEnabled = false;
        }

        // variabili colori
        private MediaBrush _selectedBackground = System.Windows.Media.Brushes.Yellow;
        /// <summary>
        /// Color applied letter by letter to the current word by AnimateWordHighlight.
        /// </summary>
        private MediaBrush _selectedForeground = System.Windows.Media.Brushes.Black;
        /// <summary>
        /// Color last chosen for the karaoke panel background.
        /// </summary>
        private MediaBrush _selectedWindowBackground = System.Windows.Media.Brushes.White;
        /// <summary>
        /// Visible lines of the current block joined with Environment.NewLine, without the gray
        /// preview line. Every match offset is an index into this string, which
        /// GetTextPositionAtOffset maps to a document position.
        /// </summary>
        private string _fullText = string.Empty;
        /// <summary>
        /// Every line of the loaded text file, in order.
        /// </summary>
        private List<string> _allLines = new();

        private int _currentBlock = 0;
        private const int LinesPerBlock = 7;

        private int _blockStartWord = 0;
        private int _blockEndWord = 0;

        private bool _highlightBackground = true;
        private bool _animatedHighlight = true;
        /// <summary>
        /// Color of the halo set by ApplyGlow.
        /// </summary>
        private System.Windows.Media.Color _glowColor = Colors.Yellow;

        // True while a word is being highlighted. Presses that arrive meanwhile are ignored, so
        // two calls never match the same word.
        private bool _isHighlighting = false;

        private async void MainWindow_PreviewKeyDown(object sender,KeyEventArgs e)
        {
            if(e.Key == Key.Right && !_isHighlighting)
            {
            // The flag is cleared only after the whole letter animation finishes, about 30 ms per
            // letter.
            _isHighlighting = true;
            await HighlightNextWord();
            _isHighlighting = false;
            }
        }

        /// <summary>
        /// Each wheel notch changes the font by 2. It shrinks only while the size is above 10, so
        /// 11 goes to 9 and 10 stays put. Setting e.Handled keeps the box from scrolling.
        /// </summary>
        private void TxtScript_PreviewMouseWheel(
        object sender,
        MouseWheelEventArgs e)
        {

            if(e.Delta > 0)
                TxtScript.FontSize += 2;
            else
            {
                if(TxtScript.FontSize > 10)
                    TxtScript.FontSize -= 2;
            }

            // Rebuilding the block resets the word index and search offset, so highlighting
            // restarts at the block's first word after a zoom.
            LoadCurrentBlock();
            LblFontSize.Text =
                TxtScript.FontSize.ToString();

            e.Handled = true;
        }

        /// <summary>
        /// Finds the next word in _fullText from _searchStartIndex and turns its offsets into
        /// TextPointers. It clears earlier coloring, animates the word, then sets its background.
        /// After the block's last word it moves to the next block if lines remain. When none
        /// remain, _currentWordIndex stays at Count, so later presses return at the first check.
        /// </summary>
        private async Task HighlightNextWord()
{
    if (_currentWordIndex >= _words.Count)
        return;

    string word = _words[_currentWordIndex];

    // The gap between the previous word and this token is whitespace only, so the first ordinal
    // match from _searchStartIndex is the token itself, not a substring of a later word.
    int matchIndex = _fullText.IndexOf(
        word,
        _searchStartIndex,
        StringComparison.Ordinal);

    // When nothing matches, it returns with both indices unchanged, so the same word is tried on
    // the next press.
    if (matchIndex < 0)
        return;

    TextPointer? start =
        GetTextPositionAtOffset(
            TxtScript.Document.ContentStart,
            matchIndex);

    TextPointer? finish =
        GetTextPositionAtOffset(
            TxtScript.Document.ContentStart,
            matchIndex + word.Length);

        if(start != null &&
        finish != null)
        {

            // Every press first repaints the current block's text white with no background. This
            // clears the previous word's highlight before the new one is drawn. The range ends at
            // _fullText's end, so the gray preview line keeps its color.
            TextRange fullRange =
            new TextRange(
                TxtScript.Document.ContentStart,
                GetTextPositionAtOffset(
                    TxtScript.Document.ContentStart,
                    _fullText.Length)!);

            fullRange.ApplyPropertyValue(
                TextElement.ForegroundProperty,
                Brushes.White);

            fullRange.ApplyPropertyValue(
                TextElement.BackgroundProperty,
                Brushes.Transparent);

            TextRange selection =
                new TextRange(start,finish);

            // The letters are colored before the background is set, so the background shows only
            // after the whole word has been drawn.
            await AnimateWordHighlight(
                matchIndex,
                word);

            // The checkbox is read on each press, so toggling it affects the next word.
            if(
                ChkHighlightBackground.IsChecked
                == true)
            {
                selection.ApplyPropertyValue(
                    TextElement.BackgroundProperty,
                    _selectedBackground);
            }
            else
            {
                selection.ApplyPropertyValue(
                    TextElement.BackgroundProperty,
                    Brushes.Transparent);
            }

        }

    // The next search starts just after this word.
    _searchStartIndex =
        matchIndex + word.Length;

    _currentWordIndex++;

    if(_currentWordIndex >= _words.Count)
    {
        _currentBlock++;

        // qui NON tocchiamo
        // _currentWordIndex

        if((_currentBlock * LinesPerBlock)
           <
           _allLines.Count)
        {
            LoadCurrentBlock();
        }
    }
}

/// <summary>
/// Colors a growing prefix of the word, one more letter every 30 ms, so a five-letter word takes
/// about 150 ms. Both pointers are resolved again from ContentStart at each step.
/// </summary>
private async Task AnimateWordHighlight(
    int startIndex,
    string word)
{
    for(int i=1;i<=word.Length;i++)
    {
        TextPointer? begin =
            GetTextPositionAtOffset(
                TxtScript.Document.ContentStart,
                startIndex);

        TextPointer? end =
            GetTextPositionAtOffset(
                TxtScript.Document.ContentStart,
                startIndex + i);

        if(begin != null &&
           end != null)
        {
            TextRange tr =
                new TextRange(
                    begin,
                    end);

            tr.ApplyPropertyValue(
                TextElement.ForegroundProperty,
                _selectedForeground);
        }

        await Task.Delay(30);
    }
}

/// <summary>
/// Walks the document's context positions and adds up the lengths of the text runs it passes,
/// skipping element tags. It returns a pointer inside the run that holds the offset. With runs
/// "abc" and "de", offset 4 is not reached in the first run (count becomes 3) and is found at index
/// 1 of "de". The &gt;= test resolves an offset at a run's end inside that run, not at the start of
/// the next one.
/// </summary>
private TextPointer? GetTextPositionAtOffset(
    TextPointer start,
    int characterCount)
{
    TextPointer pointer = start;
    int count = 0;

    while(pointer != null)
    {
        if(pointer.GetPointerContext(
            LogicalDirection.Forward)
            == TextPointerContext.Text)
        {
            string text =
                pointer.GetTextInRun(
                    LogicalDirection.Forward);

            // The offset lies in this run, so the pointer moves within the run by the characters
            // still missing.
            if(count + text.Length >=
               characterCount)
            {
                return
                    pointer.GetPositionAtOffset(
                        characterCount - count);
            }

            count += text.Length;
        }

        // Leaving a text context jumps past the whole run, so each run is counted once.
        pointer =
            pointer.GetNextContextPosition(
                LogicalDirection.Forward);
    }

    // An offset past all the text returns the document start, not null.
    return start;
}

/// <summary>
/// Plays the guide song, vocals included, for the singer to follow. gdigrab captures only the
/// screen, so the finished video's sound comes from the backing track merged in BtnStop.
/// </summary>
private void StartGuideAudio()
        {
            if(string.IsNullOrEmpty(
                 _guideAudioPath))
                return;

            _guideReader =
                new AudioFileReader(
                     _guideAudioPath);

            _guidePlayer =
                new WaveOutEvent();

            _guidePlayer.Init(
                _guideReader);

            _guidePlayer.Play();
        }
        /// <summary>
        /// Each step is null-conditional, so calling this when nothing is playing does nothing.
        /// </summary>
        private void StopGuideAudio()
        {
            _guidePlayer?.Stop();
            _guidePlayer?.Dispose();
            _guideReader?.Dispose();

            _guidePlayer = null;
            _guideReader = null;
        }

        private void BtnStop_Click(
            object sender,
            RoutedEventArgs e)
        {

            string ffmpegPath =
                System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ffmpeg",
                    "ffmpeg.exe");

            // The guide song stops first, even on the early return below.
            StopGuideAudio();

            if(_recordingProcess == null &&
                _finalAudioPath != null)
            {
                return;
            }

            try
            {
                // chiusura pulita FFmpeg
                _recordingProcess!.StandardInput.WriteLine("q");

                // Blocks the UI thread until the capture file is closed.
                _recordingProcess.WaitForExit();
                _recordingProcess.Dispose();
                _recordingProcess = null;

                // controllo esistenza file
                if(_recordedVideoPath == null ||
                    _finalAudioPath == null)
                {
                    MessageBox.Show(
                        "Video o MP3 mancanti.");

                    return;
                }

                BtnStart.IsEnabled = true;
                BtnStop.IsEnabled = false;
                LblStatus.Text = "Registrazione Terminata";

                string finalVideo;

                // The final video is named after the backing track, so "Song.mp3" gives
                // "Song.mp4".
                string audioName =
                System.IO.Path.GetFileNameWithoutExtension(
                    _finalAudioPath);


                if(!string.IsNullOrWhiteSpace(
                    _outputVideoPath))
                {
                    finalVideo =
                    System.IO.Path.Combine(
                        _outputVideoPath,
                        audioName + ".mp4");
                }
                else
                {
                    finalVideo =
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.DesktopDirectory),
                    audioName + ".mp4");
                }

                LblStatus.Text =
                    "Output: " +
                    _recordedVideoPath;

                // comando FFmpeg merge video + mp3
                string args =

                    $"-i \"{_recordedVideoPath}\" " +

                    $"-i \"{_finalAudioPath}\" " +

                    $"-c:v libx264 " +

                    $"-pix_fmt yuv420p " +

                    $"-c:a aac " +

                    $"-shortest " +

                    $"\"{finalVideo}\"";

                // esecuzione FFmpeg
                using Process ffmpegProcess =
                    new Process();

                ffmpegProcess.StartInfo.FileName =
                    ffmpegPath;

                ffmpegProcess.StartInfo.Arguments =
                    args;

                ffmpegProcess.StartInfo.UseShellExecute =
                    false;

                ffmpegProcess.StartInfo.CreateNoWindow =
                    false;

                //avvio

                ffmpegProcess.Start();

                // Blocks the UI thread for the whole merge. FFmpeg's console window is shown,
                // since CreateNoWindow is false.
                ffmpegProcess.WaitForExit();

                // On failure the temporary recording is kept, since it is the only copy.
                if(ffmpegProcess.ExitCode != 0)
                {
                    MessageBox.Show(
                        $"FFmpeg ha terminato con ExitCode {ffmpegProcess.ExitCode}\n\n" +
                        "Registrazione conservata:\n" +
                        _recordedVideoPath);

                    return;
                }

                LblStatus.Text =
                "Video finale creato:\n\n" +
                finalVideo;

                MessageBox.Show(
                    "Video finale creato:\n\n" +
                    finalVideo);

                // ====================================
                // ELIMINA VIDEO TEMPORANEO
                // ====================================

                if(System.IO.File.Exists(
                    _recordedVideoPath))
                {
                    System.IO.File.Delete(_recordedVideoPath);
                }
            }
            catch(Exception ex)
            {
                // Any failure while stopping or merging is shown as its message only.
                MessageBox.Show(ex.Message);
            }
        }

        private void BtnGuideAudio_Click(
            object sender,
            RoutedEventArgs e)
        {
            
            OpenFileDialog dialog =
                new OpenFileDialog();

            dialog.Filter =
                "MP3 Files (*.mp3)|*.mp3";

            // The limit is checked only after a file is chosen. Cancelling the dialog neither
            // counts nor checks.
            if(dialog.ShowDialog()==true)
            {

                    // determina limite demo
                    if(_demoBasesCreated >= MaxDemoBases)
                    {
                    MessageBox.Show(
                        "Versione Demo\n\n" +
                        "Hai raggiunto il limite di basi karaoke generate.",
                        "Demo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // Reaching MaxDemoBases closes the whole application, not just this action.
                    Application.Current.Shutdown();
                    return;
                    }

                    // Writes the unchanged count. The increment happens at the end of
                    // RemoveVocals.
                    SaveDemoCounter();

                    // Not awaited. The click handler returns while the separation runs, and
                    // ElaboraAudio and RemoveVocals report their own errors.
                    _ = ElaboraAudio(dialog);
                    
            }
        }

        private void BtnTextFile_Click(
            object sender,
            RoutedEventArgs e)
        {
            OpenFileDialog dialog =
                new OpenFileDialog();

            dialog.Filter =
                "Text Files (*.txt)|*.txt";

            if(dialog.ShowDialog()==true)
            {
                _textFilePath =
                    dialog.FileName;

                LblTextFile.Text =
                    _textFilePath;

                // The whole file is read at once. Highlighting restarts from the first block.
                _allLines =
                    System.IO.File.ReadAllLines(
                        _textFilePath)
                        .ToList();

                _currentBlock = 0;

                LoadCurrentBlock();
            }
        }

        /// <summary>
        /// Rebuilds the document as one centered paragraph: a run with the block's lines, then, if
        /// more lines follow, two line breaks and the next block's first line in gray. It then
        /// resets the word state for the new block. When the block starts past the last line, as
        /// with an empty file, it returns and leaves the document and word state as they were.
        /// </summary>
        private void LoadCurrentBlock()
        {
            int startLine =
                _currentBlock * LinesPerBlock;

            if(startLine >= _allLines.Count)
                return;

            TxtScript.Document.Blocks.Clear();

            Paragraph paragraph =
                new Paragraph
                {
                    TextAlignment =
                        TextAlignment.Center
                };

            // Replaces the third-of-height padding set on load and resize with fixed margins.
            TxtScript.Padding =
                new Thickness(
                    10,
                    100,
                    10,
                    100);

            var visibleLines =
                _allLines
                    .Skip(startLine)
                    .Take(LinesPerBlock)
                    .ToList();

            string currentText =
                string.Join(
                    Environment.NewLine,
                    visibleLines);

            paragraph.Inlines.Add(
                new Run(currentText));

            int nextStart =
                startLine + LinesPerBlock;

            if(nextStart < _allLines.Count)
            {
                paragraph.Inlines.Add(
                    new LineBreak());

                paragraph.Inlines.Add(
                    new LineBreak());

                Run previewRun =
                    new Run(
                        _allLines[nextStart])
                    {
                        Foreground =
                            Brushes.Gray
                    };

                paragraph.Inlines.Add(
                    previewRun);
            }

            TxtScript.Document.Blocks.Add(
                paragraph);

            // The preview line is left out of _fullText, so match offsets never reach the gray
            // run.
            _fullText = currentText;

            // RemoveEmptyEntries drops the gaps between consecutive separators, so blank lines and
            // double spaces yield no words.
            _words =
                currentText
                .Split(
                    new[]
                    {
                        ' ',
                        '\r',
                        '\n',
                        '\t'
                    },
                    StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            _currentWordIndex = 0;
            _searchStartIndex = 0;
        }

        /// <summary>
        /// Reads the song's tags with TagLib and cleans its file name for the output names. It
        /// shows the duration, then waits for RemoveVocals. An unreadable file stops here with an
        /// error, before any state other than the guide path and label is changed.
        /// </summary>
        private async Task ElaboraAudio(OpenFileDialog dialog)
        {
            _guideAudioPath =
                dialog.FileName;

            LblGuideFile.Text =
            "Guida: " +
            Path.GetFileName(_guideAudioPath);

            TagLib.File file;
            try
            {
                file =
                TagLib.File.Create(_guideAudioPath);
            }
            catch(Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Errore",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }
            
            directory =
            Path.GetDirectoryName(_guideAudioPath);

            audioFinalName =
            Path.GetFileNameWithoutExtension(_guideAudioPath);

            ext =
            Path.GetExtension(_guideAudioPath);

            string titolo =
            file.Tag.Title;

            string artista =
            file.Tag.FirstPerformer;

                // The lazy match stops at the first closing bracket. "My Song (Live) [Remastered]"
                // becomes "My Song" after this and the bracket step below.
                audioFinalName =
                Regex.Replace(
                    audioFinalName,
                    @"\s*\(.*?\)",
                    "");

                audioFinalName =
                Regex.Replace(
                    audioFinalName,
                    @"\s*\{.*?\}",
                    "");

                audioFinalName =
                Regex.Replace(
                    audioFinalName,
                    @"\s*\[.*?\]",
                    "");

                // Collapses runs of whitespace left by the removals into one space, then trims the
                // ends.
                audioFinalName =
                Regex.Replace(
                    audioFinalName,
                    @"\s{2,}",
                    " ").Trim();

                outputFile =
                Path.Combine(
                    directory,
                    audioFinalName + ext);

                TimeSpan d =
                file.Properties.Duration;

                // The mm specifier holds only the minutes within the hour, so 1:05:30 is shown as
                // 05:30.
                TxtDuration.Text =
                $"Durata: {d:mm\\:ss}";

              await RemoveVocals(_guideAudioPath);

        }

        /// <summary>
        /// Runs Demucs through the bundled Python and reports the percentages it prints as
        /// progress. It copies no_vocals.mp3 into the guide's folder as the backing track, and
        /// enables Start and Stop only on success. The demo counter is incremented after the
        /// try/catch, so a failed separation is counted too.
        /// </summary>
        private async Task RemoveVocals(string inputFile)
        {
            string tempRoot =
                System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "AudioVoiceRemover");

            string output = "";
            try
            {
                // Each UI change goes through Dispatcher.Invoke, because the stderr handler below
                // runs off the UI thread.
                Dispatcher.Invoke(() =>
                {
                    BtnStart.IsEnabled = false;
                    BtnStop.IsEnabled = false;
                    PrgProgress.Value = 0;
                    TxtPercent.Text = "0%";
                    LblStatus.Text = "Preparazione...";
                });

                // Earlier results are removed so that only this run's output is found. A failed
                // delete is ignored.
                if(Directory.Exists(tempRoot))
                {
                    try
                    {
                        Directory.Delete(
                            tempRoot,
                            true);
                    }
                    catch { }
                }

                Directory.CreateDirectory(tempRoot);

                string pythonPath =
                    System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        "Tools",
                        "Python",
                        "python.exe");

                // --two-stems vocals splits the song into vocals and no_vocals, and --mp3 writes
                // both as MP3 under tempRoot.
                ProcessStartInfo psi =
                    new ProcessStartInfo
                    {
                        FileName = pythonPath,

                        Arguments =
                            $"-m demucs --two-stems vocals --mp3 -o \"{tempRoot}\" \"{inputFile}\"",

                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                string modelsPath =
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "Models");

                // Sets HF_HOME for the child process only, pointing it at the bundled Tools\Models
                // folder.
                psi.EnvironmentVariables["HF_HOME"] = modelsPath;

                using Process process = new Process
                {
                    StartInfo = psi
                };

                // Standard output is only logged to the console.
                process.OutputDataReceived +=
                    (_, e) =>
                    {
                        if(!string.IsNullOrWhiteSpace(e.Data))
                            Console.WriteLine("[OUT] " + e.Data);
                    };

                // Progress is read from stderr. The first number before a % in a line is taken, so
                // a line starting "45%|" sets the bar to 45.
                process.ErrorDataReceived +=
                    (_, e) =>
                    {
                        if(string.IsNullOrWhiteSpace(e.Data))
                            return;

                        Console.WriteLine("[ERR] " + e.Data);

                        Match m =
                            Regex.Match(
                                e.Data,
                                @"(\d+)%");

                        if(m.Success)
                        {
                            int percent =
                                int.Parse(
                                    m.Groups[1].Value);

                            Dispatcher.Invoke(() =>
                            {
                                PrgProgress.Value =
                                    percent;

                                TxtPercent.Text =
                                    percent + "%";

                                LblStatus.Text =
                                    $"Elaborazione {percent}%";
                            });
                        }
                    };

                Dispatcher.Invoke(() =>
                {
                    LblStatus.Text =
                        "Rimozione voce in corso...";
                });

                // Both streams must be read asynchronously after Start, or the handlers above
                // receive nothing.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The await keeps the UI responsive while Demucs runs.
                await process.WaitForExitAsync();

                // A non-zero exit code goes to the catch block, which shows the error and leaves
                // Start and Stop disabled, since no backing track was made.
                if(process.ExitCode != 0)
                    throw new Exception(
                        $"Demucs ha terminato con ExitCode {process.ExitCode}");

                Dispatcher.Invoke(() =>
                {
                    LblStatus.Text =
                        "Recupero file generato...";
                });

                // Demucs writes under the model's folder and a folder named after the input file.
                // The path is built to match that layout.
                string generatedFile =
                    System.IO.Path.Combine(
                        tempRoot,
                        "htdemucs",
                        System.IO.Path.GetFileNameWithoutExtension(inputFile),
                        "no_vocals.mp3");

                if(!System.IO.File.Exists(generatedFile))
                    throw new FileNotFoundException(
                        "File generato da Demucs non trovato.",
                        generatedFile);

                // The backing track takes the cleaned name with .mp3, in the guide's folder.
                output =
                System.IO.Path.Combine(
                    directory,
                    audioFinalName +
                    ".mp3");

                // When the cleaned name equals the input's own name, the copy would overwrite the
                // guide song. The original is moved to " - originale", so "Song.mp3" becomes "Song
                // - originale.mp3" and the track is written as "Song.mp3". The guide path follows
                // the move so playback still finds the song.
                if(Path.GetFullPath(inputFile)
                    .Equals(
                        Path.GetFullPath(outputFile),
                        StringComparison.OrdinalIgnoreCase))
                {
                    string backupFile =
                        Path.Combine(
                            Path.GetDirectoryName(
                                inputFile),
                            Path.GetFileNameWithoutExtension(
                                inputFile)
                            + " - originale" +
                            Path.GetExtension(
                                inputFile));

                    System.IO.File.Move(
                        inputFile,
                        backupFile,
                        true);

                    _guideAudioPath =
                        backupFile;
                }

                _finalAudioPath = output;

                Dispatcher.Invoke(() =>
                {
                    LblStatus.Text =
                        "Copia file finale...";
                });

                // Overwrites any existing file with the same name.
                System.IO.File.Copy(
                    generatedFile,
                    output,
                    true);

                // Cleanup is done on a best-effort basis. A failure here does not undo the
                // finished track.
                try
                {
                    if(Directory.Exists(tempRoot))
                        Directory.Delete(
                            tempRoot,
                            true);
                }
                catch { }

                Dispatcher.Invoke(() =>
                {
                    PrgProgress.Value = 100;
                    TxtPercent.Text = "100%";
                    LblStatus.Text = "Completato";
                    LblFinalAudio.Text =
                    "Base: " +
                    Path.GetFileName(output);

                    // This is the only place Start and Stop are enabled.
                    BtnStart.IsEnabled = true;
                    BtnStop.IsEnabled = true;
                });

                MessageBox.Show(
                    "Base karaoke generata correttamente.",
                    "Completato",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch(Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    LblStatus.Text = "Errore";
                    BtnStart.IsEnabled = false;
                    BtnStop.IsEnabled = false;
                });

                MessageBox.Show(
                    ex.ToString(),
                    "Errore",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // eseguita alla fine di elabora audio
        _demoBasesCreated++;

        SaveDemoCounter();
        }

        private void BtnOutput_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Cancelling leaves the previous folder in place.
            using(WinBrowserDialog dialog =
                new WinBrowserDialog())
            {
                if(dialog.ShowDialog()
                    == WinFormsDialogResult.OK)
                {
                    _outputVideoPath =
                        dialog.SelectedPath;

                    LblOutput.Text =
                        _outputVideoPath;
                }
            }
        }

        private void BtnSelectionColor_Click(
            object sender,
            RoutedEventArgs e)
        {
            WinFormsColorDialog dlg =
                new WinFormsColorDialog();

            if(dlg.ShowDialog()==WinFormsDialogResult.OK)
            {
                // This brush becomes the background of the highlighted word when the checkbox is
                // ticked.
                _selectedBackground =
                    new SolidColorBrush(
                        MediaColor.FromArgb(
                            dlg.Color.A,
                            dlg.Color.R,
                            dlg.Color.G,
                            dlg.Color.B));
            }
        }

        private void BtnTextColor_Click(
            object sender,
            RoutedEventArgs e)
        {
            WinFormsColorDialog dlg =
                new WinFormsColorDialog();

            if(dlg.ShowDialog()==WinFormsDialogResult.OK)
            {
                // Used as the letter color by AnimateWordHighlight.
                _selectedForeground =
                    new SolidColorBrush(
                        MediaColor.FromArgb(
                            dlg.Color.A,
                            dlg.Color.R,
                            dlg.Color.G,
                            dlg.Color.B));
            }
        }

        private void BtnBackgroundColor_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Yes picks an image, No picks a color, and Cancel changes nothing.
            MessageBoxResult answer =
                System.Windows.MessageBox.Show(
                    "Vuoi scegliere un'immagine?\n\nSì = Immagine\nNo = Colore",
                    "Sfondo Karaoke",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

            if(answer == MessageBoxResult.Cancel)
                return;

            if(answer == MessageBoxResult.Yes)
            {
                Microsoft.Win32.OpenFileDialog openFileDialog =
                    new Microsoft.Win32.OpenFileDialog();

                openFileDialog.Filter =
                    "Immagini|*.jpg;*.jpeg;*.png;*.bmp";

                if(openFileDialog.ShowDialog()==true)
                {
                    ImageBrush imageBrush=
                        new ImageBrush();

                    imageBrush.ImageSource =
                        new BitmapImage(
                            new Uri(
                                openFileDialog.FileName));

                    // UniformToFill keeps the image's proportions and crops it to cover the whole
                    // panel.
                    imageBrush.Stretch =
                        Stretch.UniformToFill;

                    KaraokePanel.Background = imageBrush;
                }
            }
            else
            {
                WinFormsColorDialog dlg =
                    new WinFormsColorDialog();

                if(dlg.ShowDialog()==WinFormsDialogResult.OK)
                {
                    _selectedWindowBackground =
                        new SolidColorBrush(
                            MediaColor.FromArgb(
                                dlg.Color.A,
                                dlg.Color.R,
                                dlg.Color.G,
                                dlg.Color.B));

                    KaraokePanel.Background =
                        _selectedWindowBackground;
                }
            }
        }

        private void BtnFont_Click(
            object sender,
            RoutedEventArgs e)
        {
            WinFormsFontDialog dlg =
                new WinFormsFontDialog();

            if(dlg.ShowDialog()==WinFormsDialogResult.OK)
            {
                TxtScript.FontFamily =
                    new FontFamily(
                        dlg.Font.FontFamily.Name);

                // The dialog gives points and WPF sizes are in 1/96 inch, so 12 pt becomes 16. The
                // label below shows the size in points.
                TxtScript.FontSize =
                    dlg.Font.Size * 96.0 / 72.0;
                  LblFontName.Text =
                    dlg.Font.FontFamily.Name;
                    LblFontSize.Text =
                        dlg.Font.Size.ToString("0");
            }
        }

        private void BtnGlowColor_Click(
            object sender,
            RoutedEventArgs e)
        {
            WinFormsColorDialog dlg =
                new WinFormsColorDialog();

            if(dlg.ShowDialog()==WinFormsDialogResult.OK)
            {
                _glowColor =
                    MediaColor.FromArgb(
                        dlg.Color.A,
                        dlg.Color.R,
                        dlg.Color.G,
                        dlg.Color.B);

                ApplyGlow();
            }
        }

        /// <summary>
        /// A drop shadow with zero depth draws a halo of _glowColor around all the text in
        /// TxtScript, not just the current word.
        /// </summary>
        private void ApplyGlow()
        {
            TxtScript.Effect =
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = _glowColor,
                    BlurRadius = 15,
                    ShadowDepth = 0,
                    Opacity = 1
                };
        }

        private void BtnSelectRegion_Click(
            object sender,
            RoutedEventArgs e)
        {
            SelectionWindow window =
                new SelectionWindow();

            // Cancelling keeps any earlier selection.
            if(window.ShowDialog()==true)
            {
                _selectedArea =
                    window.SelectedArea;
            }
        }

       /// <summary>
       /// Records the karaoke panel, or the chosen area, to a temporary MP4 on the Desktop with
       /// FFmpeg, then starts the guide song. The process stays in _recordingProcess so BtnStop can
       /// end it.
       /// </summary>
       private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if(_guideAudioPath == null)
            {
                MessageBox.Show("Seleziona un MP3 guida");
                return;
            }
            // A song that failed separation leaves _finalAudioPath null, which gives an empty name
            // and a file called "_temp.mp4".
            string audioName = System.IO.Path.GetFileNameWithoutExtension(_finalAudioPath);

            _recordedVideoPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                audioName + "_temp.mp4");

            string ffmpegPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ffmpeg",
                "ffmpeg.exe");

            // PointToScreen gives the panel's top-left corner in screen pixels, which gdigrab uses
            // as its offsets.
            Point topLeft =
            KaraokePanel.PointToScreen(
                new Point(0,0));

            int x =
                (int)topLeft.X;

            int y =
                (int)topLeft.Y;

            int renderWidth =
                (int)KaraokePanel.ActualWidth;

            int renderHeight =
                (int)KaraokePanel.ActualHeight;

            // An area chosen with "Seleziona area" is recorded in place of the panel.
            if(_selectedArea.HasValue)
            {
                x = (int)_selectedArea.Value.X;
                y = (int)_selectedArea.Value.Y;
                renderWidth = (int)_selectedArea.Value.Width;
                renderHeight = (int)_selectedArea.Value.Height;
            }

            // H.264 richiede dimensioni pari
            renderWidth = renderWidth - (renderWidth % 2);
            // A 1281x721 area becomes 1280x720: each odd side loses one pixel at its right or
            // bottom edge.
            renderHeight = renderHeight - (renderHeight % 2);

            // gdigrab records a screen rectangle, not the control itself. Any window covering the
            // panel is recorded too. ultrafast keeps capture at 30 fps, and the merge re-encodes
            // afterwards. -y overwrites a temporary video kept by an earlier failed merge, where
            // FFmpeg would otherwise wait on its overwrite prompt.
            string args =
                $"-y " +
                $"-f gdigrab " +
                $"-framerate 30 " +
                $"-offset_x {x} " +
                $"-offset_y {y} " +
                $"-video_size {renderWidth}x{renderHeight} " +
                $"-i desktop " +
                $"-c:v libx264 " +
                $"-pix_fmt yuv420p " +
                $"-preset ultrafast " +
                $"\"{_recordedVideoPath}\"";

            // Checked only after the arguments are built. BtnStop uses the same bundled path for
            // the merge.
            if(!System.IO.File.Exists(ffmpegPath))
            {
                MessageBox.Show(
                    "FFmpeg non trovato:\n" + ffmpegPath);
            
                return;
            }

            _recordingProcess = new Process();
            _recordingProcess.StartInfo.FileName = ffmpegPath;
            _recordingProcess.StartInfo.Arguments = args;
            _recordingProcess.StartInfo.CreateNoWindow = true;
            _recordingProcess.StartInfo.UseShellExecute = false;
            // Redirected input lets BtnStop send the q that ends the capture.
            _recordingProcess.StartInfo.RedirectStandardInput = true;
            _recordingProcess.Start();

             LblStatus.Text =
            "Registrazione in corso...";

            BtnStart.IsEnabled = false;

            BtnStop.IsEnabled = true;
            
            // The song starts after FFmpeg is launched, so the capture can begin slightly before
            // the audio.
            StartGuideAudio();
        }

        /// <summary>
        /// Non-null from a successful Start until Stop finishes with it.
        /// </summary>
        private Process? _recordingProcess;

        private bool _isPremium;

        // =========================================
        // DEMO
        // =========================================

        // variabile quante basi può creare
        // in versione demo
        private int _demoBasesCreated = 0;

        // limite massimo basi demo
        private const int MaxDemoBases = 3;

        /// <summary>
        /// Reads the stored count under the current user's registry hive and subtracts 37, so a
        /// stored 39 gives 2. A missing key or value leaves the count at 0, and any error is
        /// swallowed.
        /// </summary>
        private void LoadDemoCounter()
        {
            try
            {
                var key =
                    Microsoft.Win32.Registry.CurrentUser.
                    OpenSubKey(
                        @"Software\Microsoft\MediaServices");

                if(key != null)
                {
                    if(key.GetValue("CacheIndex") != null)
                    {
                        _demoBasesCreated =
                            Convert.ToInt32(
                                key.GetValue("CacheIndex"))
                            - 37;
                    }

                    key.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the count plus 37, so 3 is written as 40. CreateSubKey creates the key if it is
        /// missing, and errors are swallowed, so a failed write leaves the limit unenforced on the
        /// next start.
        /// </summary>
        private void SaveDemoCounter()
        {
            try
            {
                var key =
                    Microsoft.Win32.Registry.CurrentUser.
                    CreateSubKey(
                        @"Software\Microsoft\MediaServices");

                key.SetValue(
                    "CacheIndex",
                    _demoBasesCreated + 37);

                key.Close();
            }
            catch
            {
            }
        }
    }
}
