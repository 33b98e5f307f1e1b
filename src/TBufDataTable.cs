using System;
using System.Collections.Generic;
using Solvelin.CSL;
using Logger = Lanralin.Logger;

namespace Lanralin.Core.TBufProvider
{
    /// <summary>
    /// Latest value per seccode and value kind for one buffer file; replaced wholesale when the
    /// file reader resets.
    /// </summary>
    internal class TBufDataTable
    {
        // 1st-level is a seccode -> one row per seccode
        // within the row we have "columns" of bvk -> value
        // locking is per-seccode!
        sealed class TbufDataRow : Dictionary<BrValKind, object> {}
        /// <summary>
        /// The outer lock guards only row lookup and creation; each row has its own lock, so
        /// readers of one seccode never block writers of another.
        /// </summary>
        private Dictionary<int, TbufDataRow> m_Table = new Dictionary<int, TbufDataRow>();

        internal void Update(TBufFile.TBuf tbuf)
        {
            if (tbuf == null)
            {
                return;
            }

            //each tbuf entry contains seccode + updtime
            //so make sure we have an entry for seccode+updtime
            SetValue(tbuf.SecCode, BrValKind.LAST_UPD, tbuf.UpdTime);

            BrValKind bvk;
            try
            {
                //and update all values (usually only 1) returned by this tbuf entry
                foreach (var tbufEntry in tbuf.Values)
                {
                    bvk = (BrValKind)tbufEntry.Item1;
                    SetValue(tbuf.SecCode, bvk, tbufEntry.Item2);
                }
            }
            catch(Exception ex)
            {
                // A bad cast stops the remaining values of this record only; earlier ones in the
                // same record stay stored.
                Logger.WriteError("TBufDataTable Update exception {0}", ex.Message);
            }
        }

        private void SetValue(int seccode, BrValKind bvk, Object v)
        {
            TbufDataRow row = null;
            lock(m_Table)
            {
                if(!m_Table.TryGetValue(seccode, out row))
                {
                    row = new TbufDataRow();
                    m_Table.Add(seccode, row);
                }
            }
            
            // The row is locked after leaving the table lock; a row is never removed, so the
            // reference stays valid.
            lock(row)
            {
                if(!row.ContainsKey(bvk))
                {
                    row.Add(bvk, v);
                    // Only a newly seen seccode/kind pair clears the server cache; plain
                    // overwrites do not, so a cached NotFound is not left stale.
                    TbcBufProvider.CoreServer.ClearProvidersCache();
                }
                else
                {
                    row[bvk] = v;
                }
            }
        }

        internal Object GetValue(int seccode, BrValKind bvk)
        {
            TbufDataRow row = null;
            lock(m_Table)
            {
                if (!m_Table.TryGetValue(seccode, out row))
                {
                    return CoreResult.NotFound;
                }
            }

            lock(row) //per-seccode lock
            {
                object v = null;
                if(row.TryGetValue(bvk, out v))
                {
                    return v;
                }
            }
            return CoreResult.NotFound;
        }
    }
}
