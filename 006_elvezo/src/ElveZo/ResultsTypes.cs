/*
 * Two identical result holders, each carrying a numeric code, a total, error messages, item names
 * and a folder string; the constructor fills in defaults and Dispose empties both string
 * collections and drops them.
 */
using System;
using System.Collections.Specialized;

namespace ElveZo
{
    public class ImportResults : IDisposable
    {
        public int code;
        public int total;
        public StringCollection errors;
        public StringCollection ImportItems;
        public string folder;

        public ImportResults()
        {
            this.code = 0;
            // The total starts at 1, not 0, so a fresh result reports one item before any caller
            // sets it.
            this.total = 1;
            this.errors = new StringCollection();
            this.ImportItems = new StringCollection();
            this.folder = "";
        }

        public void Dispose()
        {
            this.errors.Clear();
            this.ImportItems.Clear();
            // After Dispose both collections are null, so any later use of them, or a second
            // Dispose, throws NullReferenceException.
            this.ImportItems = null;
            this.errors = null;
        }
    }

    public class OpenResults : IDisposable
    {
        public int code;
        public int total;
        public StringCollection errors;
        public StringCollection ImportItems;
        public string folder;

        public OpenResults()
        {
            this.code = 0;
            this.total = 1;
            this.errors = new StringCollection();
            this.ImportItems = new StringCollection();
            this.folder = "";
        }

        public void Dispose()
        {
            // The same rule holds here: call Dispose once, and only after the collections are no
            // longer read.
            this.errors.Clear();
            this.ImportItems.Clear();
            this.ImportItems = null;
            this.errors = null;
        }
    }
}
