using System;

namespace elvezo
{
    /// <summary>
    /// Raised in the running copy when another copy of the program starts; Args are the command-line
    /// arguments of that other copy.
    /// </summary>
    public class NewInstanceEventArgs : EventArgs
    {
        public NewInstanceEventArgs(string[] args)
        {
            Args = args ?? Array.Empty<string>();
        }

        public string[] Args { get; }
    }
}
