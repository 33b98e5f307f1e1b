/*
 * Adapts TBufManager to the ExternalProvider interface. Initialize stores the server in a static
 * field that TBufDataTable and TBufManager use, then starts the manager. GetData treats an item's
 * symbol as an integer seccode and strips a single leading underscore from the field symbol before
 * passing both to the manager. Field metadata comes from the configured Fields, and the item
 * listing methods return null.
 */
using System;
using System.Collections.Generic;
using Lanralin.Misc;

namespace Lanralin.Core.TBufProvider
{
    //-------------------------- TbcBufProvider (Provider interface) ---------
    public class TbcBufProvider : ExternalProvider
    {
        internal const string AppConfigSectionName = @"applicationSettings/Lanralin.Core.Properties.TbcBufProvider";
 
        /// <summary>
        /// Static and shared by all instances, so the most recent Initialize call decides which
        /// server is used.
        /// </summary>
        internal static ICoreServer CoreServer;
        
        internal TBufManager m_Manager = new TBufManager();

        public TbcBufProvider()
        {
        }

        public override string GetName()
        {
            return "TbcBuf";
        }

        /// <summary>
        /// When Start fails, the error is logged and true is still returned. The manager's thread
        /// never starts, so every GetData call answers NotFound.
        /// </summary>
        public override bool Initialize(ICoreServer server)
        {
            CoreServer = server;
            if (!m_Manager.Start())
            {
                Logger.WriteError("Failed to initialize {0} - this provider is ignored", GetName());
                return true;
            }
            
            Logger.WriteInfo("TbcBufProvider initialized OK");
            return true;
        }

        public override object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null)
            {
                return CoreResult.InvalidParameters;
            }

            string fieldSymbol = f.Symbol;
            if(fieldSymbol != null && fieldSymbol.StartsWith("_"))
            {
                // Only one underscore is removed, for example "__x" becomes "_x".
                fieldSymbol = fieldSymbol.Remove(0, 1); //remove "_" 
            }

            int seccode = 0;
            // For example, item "1234" with field "_bid" becomes a lookup of (1234, "bid"), while
            // item "ABC" returns NotFound at once.
            if(!int.TryParse(item.Symbol, out seccode))
            {
                return CoreResult.NotFound;
            }
            return m_Manager.GetData(seccode, fieldSymbol);
        }

        public override ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        public override ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public override FieldInfoList GetAllFields(string userId)
        {
            // Builds a new list on each call from the configured Fields only. Metadata cached from
            // the server is not included.
            FieldInfoList list = new FieldInfoList();
            foreach (var fi in m_Manager.TBufFields.Values)
            {
                list.Add(fi);
            }
            return list;
        }

        public override object GetFieldInfo(string userId, Field f)
        {
            FieldInfo fi;
            string fieldSymbol = f.Symbol;
            // As in GetData, a leading underscore is stripped so "_bid" and "bid" give the same field.
            if(fieldSymbol != null && fieldSymbol.StartsWith("_"))
            {
                fieldSymbol = fieldSymbol.Remove(0, 1); //remove "_" 
            }
            // Only configured Fields match here. Symbols resolved through the server in GetData
            // still return NotFound.
            if (m_Manager.TBufFields.TryGetValue(fieldSymbol, out fi))
            {
                return fi;
            }
            return CoreResult.NotFound;
        }
    }
}
