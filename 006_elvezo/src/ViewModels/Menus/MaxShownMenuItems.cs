/*
 * Radio menu items that set how many entries the node tree's recent-search, play-history, path,
 * transfer and Wwise lists may show. Each item's Text is the number it offers. When the item is
 * checked, it parses the stored option and the new Text, trims the matching list through
 * ResetMaxShownItems only when the limit shrinks, and then stores Text as the new option string.
 * The paths item can also pass the choice on to the other view model that shows the same limit.
 */
using elvezo.Model.Menu;
using elvezo.Models;
using elvezo.ViewModels.Tools;

namespace elvezo.ViewModels.Menus;

public class MaxShownRecentSearchMenuItem : BHRadioMenuItem
{
    public MaxShownRecentSearchMenuItem()
    {
    }

    /// <summary>
    /// Unchecking does nothing; only the newly checked item acts. Any exception from parsing or
    /// from the trim call is swallowed, so the option is still written below.
    /// </summary>
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int previousVal = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches);
                int newVal = int.Parse(Text);
                // Only a lower limit trims: a stored "20" with Text "10" calls
                // ResetMaxShownItems(10), while going from "10" to "20" just stores "20".
                if (previousVal > newVal)
                {
                    await NodeTreeViewModel.Instance.RecentSearches.ResetMaxShownItems(newVal);
                }
            }
            catch
            {
            }

            elvezoOptions.Instance.NodeTreeOption.MaxShownRSearches = Text;
        }
    }
}

public class MaxShownPlayHistoryMenuItem : BHRadioMenuItem
{
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int previousVal = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory);
                int newVal = int.Parse(Text);
                if (previousVal > newVal)
                {
                    await NodeTreeViewModel.Instance?.History.ResetMaxShownItems(newVal);
                }
            }
            catch
            {
            }

            elvezoOptions.Instance.NodeTreeOption.MaxShownPlayHistory = Text;
        }
    }
}

public class MaxShownPathsMenuItem : BHRadioMenuItem
{
    /// <summary>
    /// Names the view that owns this item. "InfoStrip" and "NodeTree" are the only values acted on;
    /// any other value stores the option without passing it on.
    /// </summary>
    public string From = "";
    /// <summary>
    /// When true, the item stops right after storing the option and makes no call to the other view
    /// model.
    /// </summary>
    public bool IsSkip = false;
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int previousVal = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownPaths);
                int newVal = int.Parse(Text);
                if (previousVal > newVal)
                {
                    if(NodeTreeViewModel.Instance != null)
                        await NodeTreeViewModel.Instance.Paths.ResetMaxShownItems(newVal);
                }
            }
            catch
            {
            }

            elvezoOptions.Instance.NodeTreeOption.MaxShownPaths = Text;
            if (IsSkip) return;
            // Hands Text to the view model that did not raise this change, through its
            // CheckMaxShownItem.
            if (From == "InfoStrip")
            {
                if (NodeTreeViewModel.Instance != null)
                    NodeTreeViewModel.Instance.Paths.CheckMaxShownItem(Text);
            }else if (From == "NodeTree")
            {
                if (InfoStripViewModel.Instance != null)
                    InfoStripViewModel.Instance.CheckMaxShownItem(Text);
            }
        }
    }
}

public class MaxShownXfersMenuItem : BHRadioMenuItem
{
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int previousVal = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownXfers);
                int newVal = int.Parse(Text);
                if (previousVal > newVal)
                {
                    await NodeTreeViewModel.Instance.Xfers?.ResetMaxShownItems(newVal);
                }
            }
            catch
            {
            }

            elvezoOptions.Instance.NodeTreeOption.MaxShownXfers = Text;
        }
    }
}

public class MaxShownWwiseMenuItem : BHRadioMenuItem
{
    public override async void SetCheckValue(bool isChecked)
    {
        if (isChecked)
        {
            try
            {
                int previousVal = int.Parse(elvezoOptions.Instance.NodeTreeOption.MaxShownWwise);
                int newVal = int.Parse(Text);
                if (previousVal > newVal)
                {
                    await NodeTreeViewModel.Instance.Wwise?.ResetMaxShownItems(newVal);
                }
            }
            catch
            {
            }

            elvezoOptions.Instance.NodeTreeOption.MaxShownWwise = Text;
        }
    }
}
