// Stand-in for the host "core server" types (Lanralin.Core) that a data provider plug-in is built against.
using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>The base of a provider plug-in that the host loads and calls.</summary>
    public abstract class ExternalProvider
    {
        public abstract string GetName();
        public abstract bool Initialize(ICoreServer server);
        public abstract object GetData(string userId, Item item, Field f, Context context = null);
        public abstract ItemInfoList GetAllItems(string userId);
        public abstract ItemInfo GetItemInfo(string userId, string symbol);
        public abstract FieldInfoList GetAllFields(string userId);
        public abstract object GetFieldInfo(string userId, Field f);
    }

    /// <summary>What the host offers its providers.</summary>
    public interface ICoreServer
    {
        void ClearProvidersCache();
        FieldInfo GetFieldInfo(string symbol, string userId);
    }

    public class Item
    {
        public Item(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }

    public class Field
    {
        public Field(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }

    public class Context
    {
    }

    public class ItemInfo
    {
    }

    public class ItemInfoList : List<ItemInfo>
    {
    }

    public class FieldInfoList : List<FieldInfo>
    {
    }

    /// <summary>Markers returned in place of a value; compared by reference.</summary>
    public sealed class CoreResult
    {
        public static readonly CoreResult NotFound = new CoreResult("NotFound");
        public static readonly CoreResult InvalidParameters = new CoreResult("InvalidParameters");

        private readonly string m_Name;

        private CoreResult(string name)
        {
            m_Name = name;
        }

        public override string ToString()
        {
            return m_Name;
        }
    }

    public enum FieldCategory
    {
        Normal = 1,
        Internal = 2,
    }

    public enum StanceType
    {
        None,
    }

    public enum AggFunc
    {
        None,
    }

    public enum FieldAlignment
    {
        Left,
        Right,
    }

    public class Stance
    {
        public Stance(StanceType type, string compareField)
        {
        }
    }

    public class Formatter
    {
        public Formatter(string format)
        {
            FormatString = format;
        }

        public string FormatString { get; private set; }

        /// <summary>A .NET format string that suits the type; none for string.</summary>
        public static Formatter GetDefault(Type type)
        {
            if (type == null || type == typeof(double))
            {
                return new Formatter("0.####");
            }
            if (type == typeof(int))
            {
                return new Formatter("0");
            }
            if (type == typeof(DateTime))
            {
                return new Formatter("yyyy-MM-dd HH:mm:ss");
            }
            return new Formatter(null);
        }
    }

    /// <summary>A field's metadata as the host shows it.</summary>
    public class FieldInfo
    {
        public FieldInfo(string symbol, string caption)
            : this(symbol, null, caption, null, null, null, null)
        {
        }

        /// <param name="name">The host's own name for the field; not kept by this stand-in.</param>
        /// <param name="description">The host's description; not kept by this stand-in.</param>
        /// <param name="group">The host's field group; not kept by this stand-in.</param>
        public FieldInfo(string symbol, string name, string caption, string description, string group, Type dataType, Formatter formatter)
        {
            Symbol = symbol;
            Caption = caption;
            DataType = dataType;
            Formatter = formatter;
        }

        public string Symbol { get; private set; }
        public string Caption { get; private set; }
        public Type DataType { get; private set; }
        public Formatter Formatter { get; set; }
        public string Source { get; set; }
        public string InternalId { get; set; }
        public bool IsInternal { get; set; }
        public string Header { get; set; }
        public int Width { get; set; }
        public Stance Stance { get; set; }
        public AggFunc AggFunc { get; set; }
        public bool RightToLeft { get; set; }
        public FieldAlignment Align { get; set; }
    }
}
