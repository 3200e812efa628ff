using elvezo.Model;
using ReactiveUI;

namespace elvezo.ViewModels.Documents;

/// <summary>
/// One entry of a taglist: the TagModel that the list file stores, with the values the list shows.
/// A change of IsChecked is written into the model and, unless IsPreventSave is set, the selected
/// list is saved at once.
/// </summary>
public class TagViewModel : ReactiveObject
{
    public TagModel TagModel { get; set; }

    /// <summary>
    /// The sound built for a cloud entry the first time it is played, kept for the next time.
    /// </summary>
    public SoundViewModel SVM { get; set; }

    public bool IsPreventSave { get; set; }

    public TagViewModel(TagModel model)
    {
        TagModel = model;
    }

    private string _FileName = "";
    public string FileName
    {
        get => _FileName;
        set => this.RaiseAndSetIfChanged(ref _FileName, value);
    }

    private string _Path = "";
    public string Path
    {
        get => _Path;
        set => this.RaiseAndSetIfChanged(ref _Path, value);
    }

    private string _Description = "";
    public string Description
    {
        get => _Description;
        set => this.RaiseAndSetIfChanged(ref _Description, value);
    }

    private string _Category = "";
    public string Category
    {
        get => _Category;
        set => this.RaiseAndSetIfChanged(ref _Category, value);
    }

    private string _SubCategory = "";
    public string SubCategory
    {
        get => _SubCategory;
        set => this.RaiseAndSetIfChanged(ref _SubCategory, value);
    }

    private int _Channels;
    public int Channels
    {
        get => _Channels;
        set => this.RaiseAndSetIfChanged(ref _Channels, value);
    }

    private double _Length;
    public double Length
    {
        get => _Length;
        set => this.RaiseAndSetIfChanged(ref _Length, value);
    }

    private bool _IsRegion;
    public bool IsRegion
    {
        get => _IsRegion;
        set => this.RaiseAndSetIfChanged(ref _IsRegion, value);
    }

    private double _Start;
    public double Start
    {
        get => _Start;
        set => this.RaiseAndSetIfChanged(ref _Start, value);
    }

    private double _End;
    public double End
    {
        get => _End;
        set => this.RaiseAndSetIfChanged(ref _End, value);
    }

    private bool _IsExistsFile = true;
    public bool IsExistsFile
    {
        get => _IsExistsFile;
        set => this.RaiseAndSetIfChanged(ref _IsExistsFile, value);
    }

    private bool _IsCloudDownloadFailed;
    /// <summary>
    /// The cloud file of this entry could not be downloaded for a transfer.
    /// </summary>
    public bool IsCloudDownloadFailed
    {
        get => _IsCloudDownloadFailed;
        set => this.RaiseAndSetIfChanged(ref _IsCloudDownloadFailed, value);
    }

    private bool _IsChecked;
    /// <summary>
    /// Checked means transferred.
    /// </summary>
    public bool IsChecked
    {
        get => _IsChecked;
        set
        {
            bool changed = _IsChecked != value;
            this.RaiseAndSetIfChanged(ref _IsChecked, value);
            if (TagModel != null)
                TagModel.isChecked = value;
            // An entry still being built (not yet in the selected list) saves nothing.
            if (changed && !IsPreventSave && TaglistViewModel.Instance?.SelectedTag?.TagChildren.Contains(this) == true)
            {
                TaglistViewModel.Instance.Save(TaglistViewModel.Instance.SelectedTag);
                TaglistViewModel.Instance.RefreshTitle();
            }
        }
    }

    public override string ToString()
    {
        return FileName;
    }
}
