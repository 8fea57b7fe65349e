namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>One note in the notes panel.</summary>
    public sealed class NoteView
    {
        public string Label;
        /// <summary>
        /// Wraps in the panel, while Label is cut to one line.
        /// </summary>
        public string Text;
        public bool Emphasis;   // bold, darker color
    }
}
