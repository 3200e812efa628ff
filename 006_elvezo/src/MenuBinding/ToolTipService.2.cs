/*
 * Supplies tooltip strings for the UI through one shared ToolTipService instance. Each property
 * builds its text on every read. A platform check picks "CMD" on macOS and "Ctrl" elsewhere.
 * Shortcut labels come from KeyBindingService at read time, so the text shows the bindings current
 * at that moment. The rest return fixed text.
 */
using elvezo.Helper;

namespace elvezo.MenuBinding;

public class ToolTipService
{
    private static ToolTipService instance;
    /// <summary>
    /// Created on the first read and returned unchanged on every later read.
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
    /// <summary>
    /// Returns an empty string on every platform.
    /// </summary>
    public string TransferPathBtnToolTip {
        get {
            var isMac = Utils.IsMacOS();
            return "";
        }
    }
    /// <summary>
    /// macOS shows CMD and other systems show Ctrl; both use the mouse wheel.
    /// </summary>
    public string SliderPitchToolTip {
        get {
            if (Utils.IsMacOS())
                return "Pitch Slider (CMD+MouseWheel)";
        return "Pitch Slider (Ctrl+MouseWheel)";
        }
    }
    public string ReverseBtnToolTip {
        get {
            // The shortcut label is read from KeyBindingService each time, giving text like
            // "Reverse Current File (<Ctrl_R label>)".
            return "Reverse Current File (" + KeyBindingService.Instance.Ctrl_R + ")";
        }
    }
    public string PreviousResultBtnToolTip {
        get {
            // Holding the modifier turns this button's direction from back to forward.
            if (Utils.IsMacOS())
                return "Previous Results (hold CMD to go Forward)";
            return "Previous Results (hold Ctrl to go Forward)";
        }
    }
    public string CreateNewSearchBlockBtnToolTip {
        get {
            return "Create Search Block (" + KeyBindingService.Instance.Ctrl_Shift_F + ")";
        }
    }
    public string StoreCurrentSearchResultToolTip {
        get {
            return "Stores the Current Search Results in a Block (" + KeyBindingService.Instance.Ctrl_Shift_L + ")";
        }
    }
    public string ClearAllSearchBlocksToolTip {
        get {
            return "Clear Search and All Blocks (" + KeyBindingService.Instance.Ctrl_Shift_Alt_C + ")";
        }
    }
    public string DisableAllBlocksToolTip {
        get {
            return "Disable All Blocks (" + KeyBindingService.Instance.Ctrl_Shift_D + ")";
        }
    }
    public string EnableAllBlocksToolTip {
        get {
            return "Enable All Blocks (" + KeyBindingService.Instance.Ctrl_Shift_E + ")";
        }
    }
    public string StoreCurrentBlockAndSearchToolTip {
        get {
            return "Store the Current Blocks and Search as a Favorite (" + KeyBindingService.Instance.Ctrl_B + ")";
        }
    }
    /// <summary>
    /// Fixed text with no shortcut, the same on every platform.
    /// </summary>
    public string PrimaryWaveEditoDefaultToolTip {
        get {
            return "Choose Primary Wave Editor";
        }
    }
    public string SecondaryWaveEditorDefaultToolTip {
        get {
            return "Choose Secondary Wave Editor";
        }
    }
    public string DnDApplicationDefaultToolTip {
        get {
            // This tooltip describes a fallback: the chosen application is brought forward on drag
            // and drop only when no target DAW is set or detected.
            return "Choose any Application to 'Bring to Foreground' when Drag and Drop is initiated if a Target DAW is not set or detected running on your system.";
        }
    }
}
