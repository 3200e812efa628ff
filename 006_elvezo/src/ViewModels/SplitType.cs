namespace elvezo.ViewModels;

/// <summary>
/// Values of a sound's is_split that the result list tests by name. HEAD_TAIL is the virtual row
/// (is_split -2) that stands for a group of split files.
/// </summary>
public enum SplitType : long
{
    HEAD_TAIL = -2
}
