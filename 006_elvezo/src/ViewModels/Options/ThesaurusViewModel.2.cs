using elvezo.Model;
using ReactiveUI;

namespace elvezo.ViewModels.Options;

public class ThesaurusViewModel : ReactiveObject
{
    private Thesaurus _thesaurus;
    
    public Thesaurus Thesaurus => _thesaurus;
    
    public int Id
    {
        get => _thesaurus.Id;
        // The wrapped model's members are passed by ref, so they must be fields on Thesaurus; a
        // property could not be passed this way.
        set => this.RaiseAndSetIfChanged(ref _thesaurus.Id, value);
    }
    
    public bool IsSelected
    {
        get => _thesaurus.IsSelected;
        set
        {
            // The disable list is keyed by ToString(), which joins Root and all synonyms. If any
            // of them is edited while the entry is disabled, the stored key is updated to match.
            this.RaiseAndSetIfChanged(ref _thesaurus.IsSelected, value);
            
            // If selected, remove from InternalDisableList
            if (value)
            {
                // The list is only changed when needed, so repeated toggles never add the same key
                // twice.
                if (elvezo.Models.elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(this.ToString()))
                {
                    elvezo.Models.elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Remove(this.ToString());
                }
            }
            else
            {
                // Add to InternalDisableList if not already there
                if (!elvezo.Models.elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Contains(this.ToString()))
                {
                    elvezo.Models.elvezoOptions.Instance.ThesaurusOption.InternalDisableList.Add(this.ToString());
                }
                
                // Remove from SearchBarViewModel PillControl
                if (elvezo.ViewModels.Tools.SearchBarViewModel.Instance != null)
                {
                    // The search bar may not exist yet, so the null check lets entries be disabled
                    // before it is created.
                    elvezo.ViewModels.Tools.SearchBarViewModel.Instance.RemoveThesaurusPill(this.ToString());
                }
            }
        }
    }
    
    public string Root
    {
        get => _thesaurus.Root;
        set => SetWord(ref _thesaurus.Root, value, nameof(Root));
    }
    
    public string syn1
    {
        get => _thesaurus.syn1;
        set => SetWord(ref _thesaurus.syn1, value, nameof(syn1));
    }
    
    public string syn2
    {
        get => _thesaurus.syn2;
        set => SetWord(ref _thesaurus.syn2, value, nameof(syn2));
    }
    
    public string syn3
    {
        get => _thesaurus.syn3;
        set => SetWord(ref _thesaurus.syn3, value, nameof(syn3));
    }
    
    public string syn4
    {
        get => _thesaurus.syn4;
        set => SetWord(ref _thesaurus.syn4, value, nameof(syn4));
    }
    
    public string syn5
    {
        get => _thesaurus.syn5;
        set => SetWord(ref _thesaurus.syn5, value, nameof(syn5));
    }
    
    public string syn6
    {
        get => _thesaurus.syn6;
        set => SetWord(ref _thesaurus.syn6, value, nameof(syn6));
    }
    
    public string syn7
    {
        get => _thesaurus.syn7;
        set => SetWord(ref _thesaurus.syn7, value, nameof(syn7));
    }
    
    public string syn8
    {
        get => _thesaurus.syn8;
        set => SetWord(ref _thesaurus.syn8, value, nameof(syn8));
    }
    
    private void SetWord(ref string field, string value, string propertyName)
    {
        var oldKey = ToString();
        this.RaiseAndSetIfChanged(ref field, value, propertyName);
        var newKey = ToString();
        var list = elvezo.Models.elvezoOptions.Instance.ThesaurusOption.InternalDisableList;
        if (!_thesaurus.IsSelected && oldKey != newKey && list.Contains(oldKey))
        {
            list.Remove(oldKey);
            if (!list.Contains(newKey))
            {
                list.Add(newKey);
            }
        }
    }
    
    /// <summary>
    /// The parameterless constructor leaves _thesaurus null, so every property other than Thesaurus
    /// throws until a model is supplied.
    /// </summary>
    public ThesaurusViewModel()
    {
    }
    
    public ThesaurusViewModel(Thesaurus thesaurus)
    {
        _thesaurus = thesaurus;
    }

    /// <summary>
    /// Check if any field in the thesaurus contains the specified filter string (case-insensitive)
    /// </summary>
    /// <param name="filter">The search term to look for</param>
    /// <returns>True if any field contains the filter string, false otherwise</returns>
    public bool Contains(string filter)
    {
        // A null filter throws here. An empty filter matches any entry that has at least one
        // non-empty field.
        var filterLower = filter.ToLower();
        
        // Check root
        if (!string.IsNullOrEmpty(Root) && Root.ToLower().Contains(filterLower))
            return true;
        
        // Check all synonym fields
        if (!string.IsNullOrEmpty(syn1) && syn1.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn2) && syn2.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn3) && syn3.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn4) && syn4.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn5) && syn5.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn6) && syn6.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn7) && syn7.ToLower().Contains(filterLower))
            return true;
        
        if (!string.IsNullOrEmpty(syn8) && syn8.ToLower().Contains(filterLower))
            return true;
        
        return false;
    }

    /// <summary>
    /// Get the equal rank of the thesaurus based on the filter string.
    /// Root = 9, syn1 = 8, syn2 = 7, syn3 = 6, syn4 = 5, syn5 = 4, syn6 = 3, syn7 = 2, syn8 = 1
    /// Returns the highest rank if multiple fields match.
    /// </summary>
    /// <param name="filter">The filter string to search for</param>
    /// <returns>The highest rank number for matching fields, or 0 if no match</returns>
    public int GetEqualRank(string filter)
    {
        // Both the filter and each field are trimmed and lowercased before comparing, so " Boom "
        // equals "boom". An exact match is required here, unlike Contains.
        var filterTrimmed = filter.Trim().ToLower();
        
        // Check root (highest rank = 9)
        if (!string.IsNullOrEmpty(Root) && Root.ToLower().Trim() == filterTrimmed)
            return 9;
        
        // Check synonym fields in order (rank decreases as we go down)
        if (!string.IsNullOrEmpty(syn1) && syn1.ToLower().Trim() == filterTrimmed)
            return 8;
        
        if (!string.IsNullOrEmpty(syn2) && syn2.ToLower().Trim() == filterTrimmed)
            return 7;
        
        if (!string.IsNullOrEmpty(syn3) && syn3.ToLower().Trim() == filterTrimmed)
            return 6;
        
        if (!string.IsNullOrEmpty(syn4) && syn4.ToLower().Trim() == filterTrimmed)
            return 5;
        
        if (!string.IsNullOrEmpty(syn5) && syn5.ToLower().Trim() == filterTrimmed)
            return 4;
        
        if (!string.IsNullOrEmpty(syn6) && syn6.ToLower().Trim() == filterTrimmed)
            return 3;
        
        if (!string.IsNullOrEmpty(syn7) && syn7.ToLower().Trim() == filterTrimmed)
            return 2;
        
        if (!string.IsNullOrEmpty(syn8) && syn8.ToLower().Trim() == filterTrimmed)
            return 1;
        
        return 0; // No exact match found
    }
    
    public override string ToString()
    {
        // Empty synonyms are skipped so no double spaces appear. For example, Root "hit" with syn1
        // "punch" and syn3 "slam" gives "hit punch slam".
        var result = Root;
        if (!string.IsNullOrEmpty(syn1))
            result += " " + syn1;
        if (!string.IsNullOrEmpty(syn2))
            result += " " + syn2;
        if (!string.IsNullOrEmpty(syn3))
            result += " " + syn3;
        if (!string.IsNullOrEmpty(syn4))
            result += " " + syn4;
        if (!string.IsNullOrEmpty(syn5))
            result += " " + syn5;
        if (!string.IsNullOrEmpty(syn6))
            result += " " + syn6;
        if (!string.IsNullOrEmpty(syn7))
            result += " " + syn7;
        if (!string.IsNullOrEmpty(syn8))
            result += " " + syn8;
        return result;
    }
}
