/*
 * Loads an XML configuration and serves value lookups from it. The configuration lists buffer
 * files, maps field symbols to BrValKind values (globally or per seccode) and gives field
 * metadata. Start must succeed before GetData returns anything, because GetData uses the started
 * thread as its readiness flag. A background thread repeatedly calls DoRead on every TBufFile and
 * then sleeps until the earliest NextReadTime. GetData maps the symbol to a value kind, fetches
 * the field's metadata for its DataType and asks each file in configuration order, returning the
 * first value found.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Solvelin.CSL;
using Lanralin.Misc;

namespace Lanralin.Core.TBufProvider
{
    public class TBufManager
    {
        /// <summary>
        /// Stays null unless Start loaded the configuration, and GetData treats null as not ready.
        /// </summary>
        private Thread m_Thread;

        /// <summary>
        /// Two-level map from seccode to a case-insensitive symbol-to-kind table. Seccode 0 holds
        /// the global mappings.
        /// </summary>
        class BvkTable : Dictionary<int/*seccode*/, Dictionary<string/*symbol*/, BrValKind>>
        {
            /// <summary>
            /// A repeated symbol for the same seccode is logged and overwritten, so the last
            /// matching Row in the configuration wins.
            /// </summary>
            internal void AddSymbol(int seccode, BrValKind bvk, string symbol)
            {
                Dictionary<string, BrValKind> dict = null;
                if(!TryGetValue(seccode, out dict))
                {
                    dict = new Dictionary<string,BrValKind>(StringComparer.OrdinalIgnoreCase);
                    Add(seccode, dict);
                }
                if(dict.ContainsKey(symbol))
                {
                    Logger.WriteWarning("TBufManager: BvkTable already contains {0} with {1}. Will overwrite with {2}", 
                        symbol, dict[symbol], bvk);
                }
                dict[symbol] = bvk;
            }


            //--> BVK internal! Use GetBVK, it will check the item first and then the general symbol table (seccode 0)
            private BrValKind getBVK(int seccode, string symbol)
            {
                // Returns NULL both when the seccode has no table and when the symbol is missing
                // from it.
                Dictionary<string, BrValKind> dict = null;
                if (!this.TryGetValue(seccode, out dict))
                {
                    return BrValKind.NULL;
                }

                BrValKind bvk = BrValKind.NULL;
                if(!dict.TryGetValue(symbol, out bvk))
                {
                    return BrValKind.NULL;
                }
                return bvk;
            }

            /// <summary>
            /// A positive seccode is checked first and then the global table. For example, with
            /// "bid" mapped globally and also for seccode 1234, seccode 1234 gets its own kind and
            /// every other seccode gets the global one. A per-seccode row parsed as NULL counts as
            /// absent and falls through to the global table.
            /// </summary>
            internal BrValKind GetBVK(int seccode, string symbol)
            {
                if(seccode > 0)
                {
                    //look at seccode first
                    BrValKind bvk = getBVK(seccode, symbol);
                    if(bvk != BrValKind.NULL)
                    {
                        return bvk;
                    }
                }
                //look at global
                return getBVK(0/*global*/, symbol);
            }
            /// <summary>
            /// Sums across all seccodes, so a symbol mapped both globally and for one seccode
            /// counts twice.
            /// </summary>
            internal int BvkCount
            {
                get
                {  
                    int n = 0;
                    foreach(var dictBySeccode in this.Values)
                    {
                        n += dictBySeccode.Values.Count;
                    }
                    return n;
                }
            }

        }

        private List<TBufFile> m_TbufList = new List<TBufFile>();
        /// <summary>
        /// Filled only in LoadConfig, after being cleared there.
        /// </summary>
        private BvkTable m_BvkTable = new BvkTable(); //BVK can be repeated per SECURITY but others are GLOBAL
        /// <summary>
        /// Holds metadata fetched from the server, or built as a placeholder, for symbols not in
        /// the configured Fields. Access to it is locked.
        /// </summary>
        private Dictionary<string, FieldInfo> m_FieldInfoCache = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Configured field metadata, keyed case-insensitively. It is filled in LoadConfig and read
        /// without a lock.
        /// </summary>
        private Dictionary<string, FieldInfo> m_TbufFields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);

        public bool Start()
        {

            // The configuration path comes from the application settings section, with a default
            // file name when that setting is absent.
            string configFile = Misc.Misc.GetAppConfigString(TbcBufProvider.AppConfigSectionName, "ConfigFile", "TbcBufConfig.xml");
            if(!LoadConfig(configFile))
            {
                Logger.WriteError("TbcBufProvider: Failed to load config file {0}", configFile);
                return false;
            }

            // The thread starts only after the configuration loads, so the file list it walks is
            // already set up and non-empty. A new Thread is a foreground thread by default, and
            // its loop never ends.
            m_Thread = new Thread(TBufThread);
            m_Thread.Name = "TbcBufThread";
            m_Thread.Start();
            return true;
        }

        internal Dictionary<string, FieldInfo> TBufFields
        {
            get { return m_TbufFields; }
        }

        /// <summary>
        /// Looks in the configured fields, then the cache, then asks the server. If the server has
        /// nothing, it builds a placeholder that uses the symbol for both arguments. Whatever it
        /// finds or builds is cached, so the server is asked at most once per unknown symbol.
        /// </summary>
        private FieldInfo getFieldInfoInternal(string fieldid)
        {
            FieldInfo fi = null;
            m_TbufFields.TryGetValue(fieldid, out fi);
            if (fi == null)
            {
                lock (m_FieldInfoCache)
                {
                    m_FieldInfoCache.TryGetValue(fieldid, out fi);
                }
            }

            if (fi == null) //try asking the server!
            {
                fi = TbcBufProvider.CoreServer.GetFieldInfo(fieldid, "");
                if (fi == null)
                {
                    fi = new FieldInfo(fieldid, fieldid);
                }
                lock (m_FieldInfoCache)
                {
                    m_FieldInfoCache[fieldid] = fi;
                }
            }
            return fi;
        }

        public Object GetData(int seccode, string fieldid)
        {
            if(m_Thread == null)
            {
                return CoreResult.NotFound;
            }
            
            //convert fieldid -> BRVK_::XXX
            BrValKind bvk = m_BvkTable.GetBVK(seccode, fieldid);
            if(bvk == BrValKind.NULL)
            {
                return CoreResult.NotFound;
            }
            
            //get the field METADATA
            FieldInfo fi = getFieldInfoInternal(fieldid);
            
            //look for the field in all buffers (e.g we will have a tt17/18 buffer + tt09 buffer)
            foreach (var tbuf in m_TbufList)
            {
                // The field's DataType chooses the conversion in TBufFile.ConvertToType. If two
                // files hold the same seccode and kind, the file listed first in the configuration
                // wins.
                object v = tbuf.GetValue(fi.DataType, seccode, bvk);
                if (v != CoreResult.NotFound)
                {
                    return v;
                }
            }
            return CoreResult.NotFound;
        }

        private void TBufThread()
        {
            while(true)
            {
                // Because Start only runs this thread when SetupBuffers found at least one file,
                // this maximum is always replaced by a real read time.
                DateTime nextThreadReadTime = DateTime.MaxValue;
                foreach (var tbuf in m_TbufList)
                {
                    //read several recs for each file
                    tbuf.DoRead(); //will wait idle time when at end of s file

                    //next read time is min of the buffer files
                    if(tbuf.NextReadTime < nextThreadReadTime)
                    {
                        nextThreadReadTime = tbuf.NextReadTime;
                    }
                }

                // For example, if one file returned 0 and another is idling for 100 ms, the
                // earliest time is already now or past, so the loop runs again without sleeping.
                int sleepmils = (int)(nextThreadReadTime - DateTime.Now).TotalMilliseconds;
                if(sleepmils > 0)
                {
                    Thread.Sleep(sleepmils);
                }
            }
        }

        private bool LoadConfig(string configname)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external references in the document, such as a DTD, are not
            // fetched.
            doc.XmlResolver = null;

            try
            {
                doc.Load(configname);
            }
            catch (Exception ex)
            {
                Logger.WriteError("TbufManager: Failed to load XML {0}, {1}", configname, ex.Message);
                return false;
            }

            XmlElement root = doc.DocumentElement;
            if (root == null)
            {
                return false;
            }

            XmlElement buffersEl = root.SelectSingleNode("Buffers") as XmlElement;
            if (buffersEl == null)
            {
                Logger.WriteError("TbufManager: LoadConfig {0} - no buffers specified", configname);
                return false;
            }
            // Buffers are set up before the BvkTable check, so a configuration missing BvkTable
            // returns false with the file list already replaced.
            if (!SetupBuffers(buffersEl))
            {
                Logger.WriteError("TbufManager: LoadConfig {0} - SetupBuffers failed", configname);
                return false;
            }

            m_BvkTable.Clear();
            
            XmlElement bvkTableElement = root.SelectSingleNode("BvkTable") as XmlElement;
            if (bvkTableElement == null)
            {
                return false;
            }

            // Only Row elements count. A Row without a Field is skipped, an unknown Bvk (matched
            // case-insensitively) is logged and skipped, and a missing or non-numeric Seccode
            // gives 0, which makes the row global.
            foreach (var n in bvkTableElement.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el == null || el.Name != "Row") continue;

                string fieldName = el.GetAttribute("Field");
                string brvkSValue = el.GetAttribute("Bvk");
                string seccodeSValue = el.GetAttribute("Seccode");
                int seccode = 0;
                if(!string.IsNullOrEmpty(seccodeSValue))
                {
                    int.TryParse(seccodeSValue, out seccode);
                }

                if (string.IsNullOrEmpty(fieldName))
                {
                    continue;
                }

                BrValKind bvk;
                if (!Enum.TryParse(brvkSValue, true, out bvk))
                {
                    Logger.WriteError("TBufManager: LoadConfig: unknown bvk value: {0}", brvkSValue);
                }
                else
                {
                    m_BvkTable.AddSymbol(seccode, bvk, fieldName);
                }
            }

            Logger.WriteInfo("TBufManager: LoadConfig: Loaded {0} BVK values", m_BvkTable.BvkCount);

            // Fields is optional. Without it, only server or placeholder metadata is used, and
            // GetData still works.
            XmlElement fieldsElement = root.SelectSingleNode("Fields") as XmlElement;
            if (fieldsElement == null)
            {
                Logger.WriteInfo("TBufManager: LoadConfig - Fields not found");
                return true;
            }

            XmlNodeList fieldsList = fieldsElement.SelectNodes("Field");
            foreach (var n in fieldsList)
            {
                FieldInfo fi = CreateFieldInfo(n as XmlElement);
                if (fi != null)
                {
                    // Symbols are lower-cased and the dictionary ignores case, so a repeated
                    // Symbol makes Add throw, and LoadConfig does not catch that.
                    m_TbufFields.Add(fi.Symbol, fi);
                }
            }
            return true;
        }

        /// <summary>
        /// Defaults are DeltaHours 0 and IdleSleep 100 ms. RecThreshold is 100 when the attribute
        /// is absent and 500 when it can't be parsed. A Buf with no File attribute gives an empty
        /// path, which fails in Read and is retried every three seconds. No Buf elements at all
        /// makes this return false.
        /// </summary>
        private bool SetupBuffers(XmlElement be)
        {
            if(be == null)
            {
                return false;
            }
            m_TbufList.Clear();

            XmlNodeList bnList = be.SelectNodes("Buf");
            foreach (var bn in bnList)
            {
                XmlElement el = bn as XmlElement;
                if (el == null) continue;

                string file = el.GetAttribute("File");

                int deltaHours = 0;
                string selem = el.GetAttribute("DeltaHours");
                if(!string.IsNullOrEmpty(selem))
                {
                    if(!int.TryParse(selem, out deltaHours))
                    {
                        deltaHours = 0;
                    }
                }
                int recThreshold = 100;
                selem = el.GetAttribute("RecThreshold");
                if(!string.IsNullOrEmpty(selem))
                {
                    if(!int.TryParse(selem, out recThreshold))
                    {
                        recThreshold = 500;
                    }
                }
                int idleSleep = 100;

                selem = el.GetAttribute("IdleSleep");
                if (!string.IsNullOrEmpty(selem))
                {
                    if (!int.TryParse(selem, out idleSleep))
                    {
                        idleSleep = 100; //default wait for eof...
                    }
                }

                m_TbufList.Add(new TBufFile(file, deltaHours, recThreshold, idleSleep)); //threshold recs per thread-loop-read-op
            }
            return m_TbufList.Count == 0 ? false : true;
        }

        /// <summary>
        /// Builds metadata from one Field element. Missing or unparseable attributes fall back as
        /// follows: Category to the enum default, Width to 0, Format to the default for the
        /// resolved type, and Align to Right. IsInternal is set only when Category parses to
        /// Internal.
        /// </summary>
        private FieldInfo CreateFieldInfo(XmlElement el)
        {
            if(el == null) return null;

            string s = el.GetAttribute("Symbol");
            if(string.IsNullOrEmpty(s))
            {
                Logger.WriteError("TBufManager: LoadConfig -  Symbol is missing for a field - field ignored");
                return null;
            }
            //Symbol should be lower
            s = s.ToLower();
            string internalSymbol = el.GetAttribute("InternalSymbol");
            string caption = el.GetAttribute("Caption");

            string scat = el.GetAttribute("Category");
            FieldCategory fcat = FieldCategory.Normal;
            Enum.TryParse(scat, out fcat);

            string stypeName = el.GetAttribute("DataType");
            // An unknown type name gives null here, and GetData's conversion then treats the field
            // as double.
            Type t = Type.GetType(stypeName);

            string header = el.GetAttribute("Header");

            string swid = el.GetAttribute("Width");
            int w;
            if (!int.TryParse(swid, out w))
            {
                w = 0;
            }

            //stance
            string stance = el.GetAttribute("StanceType");
            StanceType stanceType = StanceType.None;
            Enum.TryParse(stance, out stanceType);
            string stanceCmp = el.GetAttribute("CompareField");
            Stance fieldStance = new Stance(stanceType, stanceCmp);

            //format
            Formatter formatter = new Formatter(el.GetAttribute("Format"));
            if(string.IsNullOrEmpty(formatter.FormatString))
            {
                //default formatter for type if nothing specified
                formatter = Formatter.GetDefault(t); 
            }

            //aggfunc
            string saggFunc = el.GetAttribute("AggFunc");
            AggFunc aggFunc = AggFunc.None;
            Enum.TryParse(saggFunc, out aggFunc);

            string rtl = el.GetAttribute("RTL");
            bool bLTR = (t != typeof(string) && t != typeof(DateTime));
            bool RTL = false;
            if (string.IsNullOrEmpty(rtl))
            {
                RTL = !bLTR;
            }

            string salign = el.GetAttribute("Align");
            FieldAlignment align = FieldAlignment.Left;
            if (!Enum.TryParse(salign, out align))
            {
                align = FieldAlignment.Right;
            }

            string source = el.GetAttribute("Source");

            double multiplier = 1;
            string m = el.GetAttribute("Multiplier");
            if (!string.IsNullOrEmpty(m))
            {
                double.TryParse(m, out multiplier);
            }

            FieldInfo fieldInfo = new FieldInfo(s, null, caption, null, null, t, formatter);
            fieldInfo.Source = source;
            fieldInfo.InternalId = internalSymbol;
            fieldInfo.IsInternal = (fcat == FieldCategory.Internal);
            fieldInfo.Header = header;
            fieldInfo.Width = w;
            fieldInfo.Stance = fieldStance;
            fieldInfo.Formatter = formatter;
            fieldInfo.AggFunc = aggFunc;
            fieldInfo.RightToLeft = RTL;
            fieldInfo.Align = align;

            return fieldInfo;
        }

    }
}
