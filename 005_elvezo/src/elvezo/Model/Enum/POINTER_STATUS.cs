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
    }
}
