/*
 * Supplies tooltip texts for the user interface as read-only properties. Each getter builds its
 * text on every read, so the texts pick up the current shortcut names from KeyBindingService and
 * localized strings from LocalizationService. Some texts differ between macOS and other systems,
 * and others are fixed English.
 */
using System.IO;
using Avalonia.Media.Imaging;
using elvezo.Services;
using Avalonia;
using Avalonia.Media;
using elvezo.Helper;

namespace elvezo.MenuBinding;

public class ToolTipService
{
    private static ToolTipService instance = null;

    /// <summary>
    /// Created lazily on first read; the constructor is public, so other instances can still be
    /// made.
    /// </summary>
    public static ToolTipService Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new ToolTipService();
            }
            return instance;
        }
    }
    public ToolTipService()
    {

    }

    public string TransferPathBtnToolTip
    {
        get
        {
            if(Utils.IsMacOS())
            {
                return "";
            }
            return "";
        }
    }

    public string SliderPitchToolTip
    {
        get
        {
            // On macOS the modifier is named CMD, elsewhere Ctrl.
            if (Utils.IsMacOS())
            {
                return "Pitch Slider (CMD+MouseWheel)";
            }
            return "Pitch Slider (Ctrl+MouseWheel)";
        }
    }

    public string ReverseBtnToolTip
    {
        get
        {
            // The shortcut text from KeyBindingService is appended in brackets, and this text is
            // not localized.
            return "Reverse Current File (" + KeyBindingService.Instance.Ctrl_R + ")";
        }
    }

    public string PreviousResultBtnToolTip
    {
        get
        {
            // Only the modifier name differs between platforms; the rest of the text is the same.
            if (Utils.IsMacOS())
            {
                return "Previous Results (hold CMD to go Forward)";
            }
            return "Previous Results (hold Ctrl to go Forward)";
        }
    }

    public string CreateNewSearchBlockBtnToolTip
    {
        get
        {
            // The localized string serves as a format string with the shortcut text as its
            // argument. The other block tooltips below follow the same pattern with their own key
            // and shortcut.
            return (string.Format(LocalizationService.Instance.GetString("CreateSearchBlockTooltip"), KeyBindingService.Instance.Ctrl_Shift_F));
        }
    }

    public string StoreCurrentSearchResultToolTip
    {
        get
        {
            return (string.Format(LocalizationService.Instance.GetString("StoreCurrentSearchResultTooltip"), KeyBindingService.Instance.Ctrl_Shift_L));
        }
    }
    public string ClearAllSearchBlocksToolTip
    {
        get
        {
            return (string.Format(LocalizationService.Instance.GetString("ClearAllSearchBlocksTooltip"), KeyBindingService.Instance.Ctrl_Shift_Alt_C));
        }
    }
    public string DisableAllBlocksToolTip
    {
        get
        {
            return (string.Format(LocalizationService.Instance.GetString("DisableAllBlocksTooltip"), KeyBindingService.Instance.Ctrl_Shift_D));
        }
    }

    public string EnableAllBlocksToolTip
    {
        get
        {
            return (string.Format(LocalizationService.Instance.GetString("EnableAllBlocksTooltip"), KeyBindingService.Instance.Ctrl_Shift_E));
        }
    }

    public string StoreCurrentBlockAndSearchToolTip
    {
        get
        {
            return (string.Format(LocalizationService.Instance.GetString("StoreBlocksAsFavoriteTooltip"), KeyBindingService.Instance.Ctrl_B));
        }
    }

    public string PrimaryWaveEditoDefaultToolTip
    {
        get
        {
            // Fixed English text, not looked up through LocalizationService.
            return ("Choose Primary Wave Editor");
        }
    }

    public string SecondaryWaveEditorDefaultToolTip
    {
        get
        {
            return ("Choose Secondary Wave Editor");
        }
    }

    public string DnDApplicationDefaultToolTip
    {
        get
        {
            return "Choose any Application to 'Bring to Foreground' when Drag and Drop is initiated if a Target DAW is not set or detected running on your system.";
        }
    }
}
