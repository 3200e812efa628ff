namespace elvezo.Models.Options
{
    /// <summary>
    /// Messaage indicating general options have been changed and the UI needs to be reloaded if necessary.
    /// </summary>
    public class GeneralOptionChangedMessage
    {
        /// <summary>
        /// True when only database editing changed; false unless explicitly set.
        /// </summary>
        public bool IsEditDatabaseOnly { get; set; }
    }
}
