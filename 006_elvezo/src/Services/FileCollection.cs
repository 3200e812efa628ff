namespace elvezo.Services
{
    /// <summary>
    /// One sound of a collection folder; its public fields are what the collection file stores.
    /// </summary>
    public class FileCollection : Collection
    {
        #region // Fields

        public string FullPath;
        public double Length;
        public long Channels;
        public string Desc;
        public string Cat;
        public string SubCat;
        public string Comments;
        public int Sample;
        public int Bit;
        public long Sync;
        public int IsSplit;
        public int IsCloudPacks;
        public int IsStrata;
        public string SoundId;
        public string PSELibId;

        #endregion

        #region // Constructors

        public FileCollection() : base()
        {
        }

        #endregion
    }
}
