using System;

namespace elvezo.Model.Enum
{
    public enum POINTER_STATUS
    {
        None, 
        Pressed, 
        Moving, 
        /// <summary>
        /// Released and Exited are set to 4 and 8 explicitly, so their stored values stay fixed.
        /// </summary>
        Released = 4,
        Exited = 8,
        // The callers test these with '&' as well, so each takes its own bit.
        LeftDown = 16,
        LeftDownOnDataGrid = 32,
        OnBase = 64,
        NORMAL = 128,
        OnFree = 256,
        LeftReleased = 512,
        LeftDraggingBegan = 1024,
        LeftReleasedNow = 2048,
        MovedOnResultsTable = 4096,
        PointerOutside = 8192,
        LeftUpOnDataGrid = 16384,
        MOVED = 32768,
        ON_DATAGRID = 65536,
        OFF_DATAGRID = 131072,
        LEFT_UP = 262144,
    }
}
