/*
 * Models a two-octave virtual keyboard that holds at most one MIDI note at a time and forwards key
 * presses to the TweakerRoot singleton as play and stop calls. NoteOn and NoteOff keep the held
 * note and the sound in step, using -1 to mean nothing is held, and the static helpers classify
 * and name note numbers for drawing the keys.
 */
using ReactiveUI;
using elvezo.Model;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Tweaker パネルに表示する仮想キーボードノード。
    /// 2 オクターブ分の鍵盤ウィジェットを表す。
    /// </summary>
    public class TweakerKeyboardItem : ChildItemBase
    {
        public TweakerKeyboardItem()
        {
            Id = "TWEAKER_KEYBOARD";
            Title = "Virtual Keyboard";
        }

        // ---------- MIDI note constants ----------

        /// <summary>C3。表示開始ノート番号。</summary>
        public const int FIRST_NOTE = 48; // C3
        /// <summary>最終ノート番号（B4）。</summary>
        public const int LAST_NOTE = 71; // B4
        /// <summary>表示するキー数（2 オクターブ = 24 白黒キー）。</summary>
        public const int NUM_KEYS = 24; // C3–B4 inclusive

        // ---------- state ----------

        private int _currentlyPressedNote = -1;
        /// <summary>
        /// 現在押鍵中の MIDI ノート番号。押鍵なしは -1。
        /// RaiseAndSetIfChanged は同値代入をスキップするため、
        /// 同じキーを再クリックしても PropertyChanged は発火しない。
        /// UI 側は NoteOn / NoteOff のみを呼ぶこと。
        /// </summary>
        public int CurrentlyPressedNote
        {
            get => _currentlyPressedNote;
            set => this.RaiseAndSetIfChanged(ref _currentlyPressedNote, value);
        }

        // ---------- methods ----------

        /// <summary>
        /// 仮想鍵盤が指定ノートを押鍵したとき呼ぶ。
        /// 前のキーが離されていなければ先に NoteOff を発行する。
        /// 必ず PropertyChanged を発火させて ViewModel の状態を確実に更新する。
        /// </summary>
        public void NoteOn(int midiNote)
        {
            // The previous note gets its stop call before the new one plays, so no earlier note is
            // left without one; if TweakerRoot.Instance is null, both calls are skipped but the
            // held note still updates.
            if (_currentlyPressedNote >= 0)
            {
                TweakerRoot.Instance?.StopVirtualNote(_currentlyPressedNote);
            }
            _currentlyPressedNote = midiNote;
            this.RaisePropertyChanged(nameof(CurrentlyPressedNote));
            // Velocity is fixed at 100 for every virtual key press.
            TweakerRoot.Instance?.PlayVirtualNote(midiNote, 100);
        }

        /// <summary>
        /// 仮想鍵盤のキー押下を解除したとき呼ぶ。押鍵中のキーがなければ何もしない。
        /// </summary>
        public void NoteOff()
        {
            if (_currentlyPressedNote >= 0)
            {
                TweakerRoot.Instance?.StopVirtualNote(_currentlyPressedNote);
                _currentlyPressedNote = -1;
                this.RaisePropertyChanged(nameof(CurrentlyPressedNote));
            }
        }

        /// <summary>指定ノートが現在押鍵中かを返す。</summary>
        public bool IsNotePressed(int midiNote) => _currentlyPressedNote == midiNote;

        // ---------- helpers ----------

        /// <summary>指定ノート番号が黒鍵かを返す。</summary>
        public static bool IsBlackKey(int midiNote)
        {
            // For example, 61 % 12 = 1 marks C#4 as black; a negative note gives a negative
            // remainder and returns false.
            int pitchClass = midiNote % 12;
            return pitchClass == 1 || pitchClass == 3 || pitchClass == 6 || pitchClass == 8 || pitchClass == 10;
        }

        /// <summary>ノート番号から音名文字列（例: C4、D#4）を返す。</summary>
        public static string GetNoteName(int midiNote)
        {
            string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            int pitchClass = midiNote % 12;
            // Note 60 lands in octave 4 (60 / 12 - 1 = 4, giving C4), and FIRST_NOTE 48 lands in
            // octave 3; midiNote must be non-negative, since a negative remainder would index
            // outside names.
            int octave = (midiNote / 12) - 1;
            return $"{names[pitchClass]}{octave}";
        }
    }
}
