/*
 * Reads fixed-size 126-byte records from a binary file that another process keeps appending to,
 * and stores each decoded record in a TBufDataTable keyed by seccode. The record position,
 * m_CurrPos, is a record index rather than a byte offset. DoRead runs Read only once
 * m_NextReadTime has passed, and Read's return value sets the next delay: 0 after a full batch,
 * the idle wait at end of file, 1000 on a transNo mismatch and 3000 on an exception. Reset rewinds
 * to record 0 and replaces the table, so values vanish until the file is read again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Solvelin.CSL;
using Logger = Lanralin.Logger;
using Lanralin.Misc;


namespace Lanralin.Core.TBufProvider
{
    // TBuf = TBC Buffer
    public class TBufFile
    {
        internal enum TFileStatus
        {
            OK,
            EOF,
            FORMAT_ERR,
            EXCEPTION_ERR,
        };

        /// <summary>
        /// Size of one record slot. The header takes 16 bytes and each (bvk, value) pair takes 5,
        /// so 22 pairs fill a slot.
        /// </summary>
        private const int TrecReadSize = 126;

        private string m_FileName;
        private int m_CurrPos;
        private int m_IdleWait;
        
        internal ConvertTime CSLConvertTime = new ConvertTime();
        /// <summary>
        /// Number of records per batch. Read stops when m_CurrPos reaches a multiple of this value.
        /// </summary>
        internal int RecsThreshold = 100;
        private TBufDataTable m_DataTable = new TBufDataTable();
        /// <summary>
        /// Starting at the current time makes the first DoRead call read at once.
        /// </summary>
        private DateTime m_NextReadTime = DateTime.Now;

        public TBufFile(string name, int dhours, int rthresh, int idleWait)
        {
            m_FileName = name;
            CSLConvertTime.UseTimezoneDaylight = Misc.Misc.GetAppConfigBool(TbcBufProvider.AppConfigSectionName, "UseDaylightSavings", true);
            CSLConvertTime.DeltaHours = dhours;
            // Read's loop condition takes m_CurrPos modulo RecsThreshold, so a zero or negative
            // threshold is raised to 1, which gives one record per Read call.
            if (rthresh <= 0) rthresh = 1;
            this.RecsThreshold = rthresh;
            m_IdleWait = idleWait;
        }

        public String Name { get { return m_FileName; } }

        internal TBufDataTable DataTable { get { return m_DataTable; } }

        /// <summary>
        /// A NotFound result is passed through unconverted, and the check is by reference against
        /// CoreResult.NotFound. Any other value, including null, goes through ConvertToType.
        /// </summary>
        internal Object GetValue(System.Type type, int seccode, BrValKind bvk)
        {
            object v = m_DataTable.GetValue(seccode, bvk);
            if(v != CoreResult.NotFound)
            {
                v = ConvertToType(type, v);
            }
            return v;
        }

        /// <summary>
        /// Stored values are boxed ints. A null type is treated as double. A type that isn't
        /// listed, or a failed conversion (which is logged), returns the raw int unchanged.
        /// </summary>
        private object ConvertToType(Type type, object v)
        {
            if(type == null)
            {
                type = typeof(double);
            }

            if(v == null)
            {
                return null;
            }

            try
            {
                if (type == typeof(double))
                {
                    return BrUtil.svtod((int)v);
                }
                if (type == typeof(int))
                {
                    return BrUtil.svtoi((int)v);
                }
                if (type == typeof(DateTime))
                {
                    // LAST_UPD holds the record's dtS, so a DateTime request for that kind turns
                    // the raw seconds value into a time using the configured DeltaHours and
                    // daylight setting.
                    return CSLConvertTime.ToDateTime((int)v);
                }
                if (type == typeof(string))
                {
                    return v.ToString();
                }
            }
            catch(Exception ex)
            {
                Logger.WriteError("TBufManager: ConvertToType {0} of {1} exception {2}", type.Name, v, ex.Message);
            }
            return v;
        }

        internal Int32 CurrPos { get { return m_CurrPos; } }

        internal void Reset(TFileStatus stat, string msg)
        {
            Logger.WriteInfo("TbcBufProvider: TbufFile {0} RESET {1}:{2}", this.Name, stat, msg);
            m_CurrPos = 0;
            // The table is replaced rather than cleared, so the whole file is re-read from record
            // 0 to rebuild it.
            m_DataTable = new TBufDataTable(); //reset!
        }

        internal DateTime NextReadTime 
        { 
            get { return m_NextReadTime; } 
        }

        internal void DoRead()
        {
            if(DateTime.Now < m_NextReadTime)
            {
                return;
            }
            
            // If Read returns 0, the next read time is now and the next DoRead call reads again at
            // once.
            int interval = Read();
            m_NextReadTime = DateTime.Now.AddMilliseconds(interval);
        }

        internal class TBuf
        {
            private int m_Seccode;
            private int m_UpdTime;
            private List<Tuple<byte, int>> m_Values;
            private TbcTransKind m_TransKind;

            internal TBuf(int seccode, int dtS, TbcTransKind transKind, List<Tuple<byte, int>> values)
            {
                this.m_Seccode = seccode;
                this.m_UpdTime = dtS;
                this.m_TransKind = transKind;
                this.m_Values = values;
            }

            internal int SecCode { get { return m_Seccode; } }
            internal int UpdTime { get { return m_UpdTime; } }
            internal List<Tuple<byte, int>> Values { get { return m_Values; } }

        }

        private int Read()
        {
            Stream strm = null;
            try
            {
                strm = new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(strm, Encoding.UTF8);

                do
                {
                    // Converts the record index to a byte offset, for example record 5 starts at
                    // byte 630.
                    int recStartPos = m_CurrPos * TrecReadSize;
                    // The end of file, or a last record that the feed is still writing, is waited
                    // for; a file shorter than the position throws on the read, resetting the file.
                    if(recStartPos <= strm.Length && strm.Length < recStartPos + TrecReadSize)
                    {
                        //we are at end of file? NOTE: tbc keeps appending so wait some time before re-checking the end-of-file
                        return m_IdleWait;
                    }
                    
                    long actualPos = strm.Seek(recStartPos, SeekOrigin.Begin);
                    Int32 transNo = br.ReadInt32();
                    // The expected transNo is derived from the record's index. A mismatch means
                    // the position no longer lines up with the file, so the file is reset and
                    // re-read after about a second.
                    int xorTransNo = (int)((actualPos / TrecReadSize) ^ 3467427567);
                    if (transNo != xorTransNo)
                    {
                        this.Reset(TFileStatus.FORMAT_ERR, "transNo mismatch");
                        return 1000; //retry 1sec
                    }
                    Int32 dtS = br.ReadInt32();
                    Int32 seccode = br.ReadInt32();
                   
                    Int16 transKind = br.ReadInt16();
                    TbcTransKind tt = (TbcTransKind)transKind;
                    List<Tuple<byte, int>> values = new List<Tuple<byte, int>>();

                    //valkinds
                    Int16 valCount = br.ReadInt16();

                    int i;
                    byte bvk;
                    Int32 value;
                    // Each pair is a one-byte value kind followed by a four-byte value. Update
                    // casts the byte to BrValKind.
                    for (i = 0; i < valCount; i++)
                    {
                        bvk = br.ReadByte();
                        value = br.ReadInt32();
                        values.Add(new Tuple<byte, int>(bvk, value));
                    }
                    m_DataTable.Update(new TBuf(seccode, dtS, tt, values));

                    m_CurrPos++;
                }
                while (m_CurrPos % RecsThreshold != 0);

                return 0; //wait nothing and retry!
            }
            catch(Exception ex)
            {
               // Any failure, such as a missing file or a read past a short file, rewinds to
               // record 0 and waits three seconds.
               this.Reset(TFileStatus.EXCEPTION_ERR, ex.Message);
               return 3000;
            }
            finally
            {
                if(strm != null)
                {
                    strm.Close();
                }
            }
        }
    }
}
