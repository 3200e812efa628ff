namespace elvezo.Models
{
    /// <summary>
    /// Represents sound metadata.
    /// </summary>
    public class SoundData
    {
        /// <summary>
        /// Display name of the sound.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// File name of the sound.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// First-level category (optional).
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Second-level category (optional).
        /// </summary>
        public string SubCategory { get; set; }

        /// <summary>
        /// Root folder of the sound.
        /// </summary>
        public string Folder { get; set; }
    }
}
