/*
 * Bundles the state of a row deletion: the removed DataRows, an id starting at -1, two flags
 * starting false and a file counter starting at zero.
 */
using ElveZo;
using System;
using System.Collections.Generic;
using System.Data;

namespace ElveZo
{
    public class DeleteParams : IDisposable
    {
        public List<DataRow> deletedRows;
        public int id;
        public bool bDeleteFiles;
        public bool bFound2;
        public int iFile;

        public DeleteParams()
        {
            this.deletedRows = new List<DataRow>();
            this.id = -1;
            this.bDeleteFiles = false;
            this.bFound2 = false;
            this.iFile = 0;
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reachable only through an IDisposable reference
        /// or a using block; it only clears the row list.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this.deletedRows != null)
            {
                this.deletedRows.Clear();
            }
        }
    }
}
