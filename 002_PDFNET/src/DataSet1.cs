// DataSet1: the typed DataSet of the placed objects, the stamp catalogue and the undo log.
// Hand-written in the shape of a Visual Studio typed DataSet (System.Data only, no WPF), with the
// tables, column orders and types that the program's code reads and writes.
// Like a generated DataSet, it is nullable-oblivious: string setters take null, which is stored as DBNull.
#nullable disable
using System;
using System.Data;

namespace PDFNET;

/// <summary>
/// Each table class passes its column list as (name, type, default) tuples to TypedTable, which
/// creates the columns in that order. Each table's NewRowFromBuilder override makes its own row
/// class, so NewRow() and Rows.Add(values) yield rows that can be cast to the typed row. Typed row
/// getters read cells through TypedRow, which turns DBNull into "" or the column default. The
/// DataSet constructor adds one instance of each of the eight tables, and the accessor properties
/// find them again by TableName, so a table's name string and its accessor's key must stay
/// identical.
/// </summary>
public class DataSet1 : DataSet
{
    public DataSet1()
    {
        // DataSet uses DataSetName and Namespace as the root element name and XML namespace when
        // it writes or reads itself as XML.
        DataSetName = "DataSet1";
        Namespace = "http://tempuri.org/DataSet1.xsd";
        // Every table's name is set in its own constructor before it is added here, and
        // Tables[...] below looks tables up by those names. A table missing from this list makes
        // its accessor return null, because Tables[name] returns null for an unknown name.
        Tables.AddRange(new DataTable[]
        {
            new DataTableStampPlacementDataTable(), new DataTableTextPlacementDataTable(),
            new DataTableRectPlacementDataTable(), new DataTableStampDataTable(),
            new DataTableTempStampDataTable(), new DataTableLOGDataTable(),
            new DataTableRedoDataTable(), new DataTableAcroFieldMasterDataTable(),
        });
    }

    /// <summary>
    /// The cast never fails for a table added above, since each table is registered under the name
    /// its own constructor sets.
    /// </summary>
    public DataTableStampPlacementDataTable DataTableStampPlacement => (DataTableStampPlacementDataTable)Tables["DataTableStampPlacement"];
    public DataTableTextPlacementDataTable DataTableTextPlacement => (DataTableTextPlacementDataTable)Tables["DataTableTextPlacement"];
    public DataTableRectPlacementDataTable DataTableRectPlacement => (DataTableRectPlacementDataTable)Tables["DataTableRectPlacement"];
    public DataTableStampDataTable DataTableStamp => (DataTableStampDataTable)Tables["DataTableStamp"];
    public DataTableTempStampDataTable DataTableTempStamp => (DataTableTempStampDataTable)Tables["DataTableTempStamp"];
    public DataTableLOGDataTable DataTableLOG => (DataTableLOGDataTable)Tables["DataTableLOG"];
    public DataTableRedoDataTable DataTableRedo => (DataTableRedoDataTable)Tables["DataTableRedo"];
    public DataTableAcroFieldMasterDataTable DataTableAcroFieldMaster => (DataTableAcroFieldMasterDataTable)Tables["DataTableAcroFieldMaster"];

    // Columns as (name, type, default). Every value column has a default, because rows are made
    // with some columns unset, undo writes values back by position and snapshot restore converts
    // int and double cells, none of which accepts DBNull.
    public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
    {
        /// <summary>
        /// Column order is the order of the tuples. Positional writes such as Rows.Add(values) or
        /// ItemArray assignments depend on it, so reordering a list shifts every value into a
        /// different column.
        /// </summary>
        protected TypedTable(string name, params (string Name, Type Type, object Default)[] columns)
        {
            TableName = name;
            // A null default becomes DBNull.Value. The null string columns therefore start as
            // DBNull, and Str reads them as "". A non-null default such as (short)1 for Style in
            // DataTableRectPlacement is the value of that cell in every new row until something
            // writes it.
            foreach (var (n, t, d) in columns)
                Columns.Add(new DataColumn(n, t) { DefaultValue = d ?? DBNull.Value });
        }

        /// <summary>
        /// Reports TRow as the table's row class, the same class that each subclass's
        /// NewRowFromBuilder creates.
        /// </summary>
        protected override Type GetRowType() => typeof(TRow);
    }

    // Typed getters don't throw on DBNull: strings read as "", values as the column's default.
    public abstract class TypedRow : DataRow
    {
        protected TypedRow(DataRowBuilder builder) : base(builder) { }

        /// <summary>
        /// DBNull is not a string, so the as-cast yields null and the getter returns "". An empty
        /// cell and a cell holding "" therefore read the same.
        /// </summary>
        protected string Str(string column) => this[column] as string ?? "";

        /// <summary>
        /// T must be exactly the column's type, because the cell holds a boxed value of that type.
        /// For a DBNull cell the column default is returned: Val&lt;double&gt;("LineSpacing") on an
        /// empty text row gives 1.0, and Val&lt;float&gt;("Top") gives 0f. If T differs from the
        /// column type, for example Val&lt;int&gt; on the short Page column, both tests fail and
        /// the result is default(T), which is 0.
        /// </summary>
        protected T Val<T>(string column) where T : struct
            => this[column] is T v ? v : Table.Columns[column].DefaultValue is T d ? d : default;

    }

    public class DataTableStampPlacementDataTable : TypedTable<DataTableStampPlacementRow>
    {
        /// <summary>
        /// Only ID, filename and URL start as DBNull; every numeric column starts at zero. Page has
        /// a column here but no typed property on the row, so it is reached through the row
        /// indexer.
        /// </summary>
        public DataTableStampPlacementDataTable() : base("DataTableStampPlacement",
            ("ID", typeof(string), null), ("filename", typeof(string), null), ("Page", typeof(short), (short)0),
            ("Top", typeof(float), 0f), ("Left", typeof(float), 0f), ("Rotation", typeof(short), (short)0),
            ("zindex", typeof(int), 0), ("Width", typeof(double), 0.0), ("Height", typeof(double), 0.0),
            ("URL", typeof(string), null)) { }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableStampPlacementRow(builder);
    }

    public class DataTableStampPlacementRow : TypedRow
    {
        internal DataTableStampPlacementRow(DataRowBuilder builder) : base(builder) { }

        public string ID { get => Str("ID"); set => this["ID"] = value; }
        public string filename { get => Str("filename"); set => this["filename"] = value; }
        public float Top { get => Val<float>("Top"); set => this["Top"] = value; }
        public float Left { get => Val<float>("Left"); set => this["Left"] = value; }
        public short Rotation { get => Val<short>("Rotation"); set => this["Rotation"] = value; }
        public int zindex { get => Val<int>("zindex"); set => this["zindex"] = value; }
        public double Width { get => Val<double>("Width"); set => this["Width"] = value; }
        public double Height { get => Val<double>("Height"); set => this["Height"] = value; }
        public string URL { get => Str("URL"); set => this["URL"] = value; }
    }

    public class DataTableTextPlacementDataTable : TypedTable<DataTableTextPlacementRow>
    {
        /// <summary>
        /// Size starts at 10.0 and LineSpacing at 1.0, not at zero, so a text row added without
        /// them still has a usable font size and line spacing.
        /// </summary>
        public DataTableTextPlacementDataTable() : base("DataTableTextPlacement",
            ("ID", typeof(string), null), ("Left", typeof(float), 0f), ("Top", typeof(float), 0f),
            ("Style", typeof(short), (short)0), ("Page", typeof(short), (short)0), ("URL", typeof(string), null),
            ("Text", typeof(string), null), ("Font", typeof(string), null), ("Size", typeof(double), 10.0),
            ("ColorARGB", typeof(int), 0), ("BackColorARGB", typeof(int), 0), ("Width", typeof(double), 0.0),
            ("Height", typeof(double), 0.0), ("Rotation", typeof(short), (short)0), ("zindex", typeof(int), 0),
            ("LineSpacing", typeof(double), 1.0), ("FieldName", typeof(string), null)) { }

        /// <summary>
        /// The cast holds because NewRow goes through NewRowFromBuilder below, which builds a
        /// DataTableTextPlacementRow. The new row is detached until it is added to Rows.
        /// </summary>
        public DataTableTextPlacementRow NewDataTableTextPlacementRow() => (DataTableTextPlacementRow)NewRow();
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableTextPlacementRow(builder);
    }

    public class DataTableTextPlacementRow : TypedRow
    {
        internal DataTableTextPlacementRow(DataRowBuilder builder) : base(builder) { }

        public string ID { get => Str("ID"); set => this["ID"] = value; }
        public float Left { get => Val<float>("Left"); set => this["Left"] = value; }
        public float Top { get => Val<float>("Top"); set => this["Top"] = value; }
        public short Style { get => Val<short>("Style"); set => this["Style"] = value; }
        public short Page { get => Val<short>("Page"); set => this["Page"] = value; }
        public string URL { get => Str("URL"); set => this["URL"] = value; }
        public string Text { get => Str("Text"); set => this["Text"] = value; }
        public string Font { get => Str("Font"); set => this["Font"] = value; }
        public double Size { get => Val<double>("Size"); set => this["Size"] = value; }
        /// <summary>
        /// The colour is stored as a signed int, so an ARGB value with its alpha byte above 0x7F
        /// reads back negative.
        /// </summary>
        public int ColorARGB { get => Val<int>("ColorARGB"); set => this["ColorARGB"] = value; }
        public int BackColorARGB { get => Val<int>("BackColorARGB"); set => this["BackColorARGB"] = value; }
        public double Width { get => Val<double>("Width"); set => this["Width"] = value; }
        public double Height { get => Val<double>("Height"); set => this["Height"] = value; }
        public short Rotation { get => Val<short>("Rotation"); set => this["Rotation"] = value; }
        public int zindex { get => Val<int>("zindex"); set => this["zindex"] = value; }
        public double LineSpacing { get => Val<double>("LineSpacing"); set => this["LineSpacing"] = value; }
        public string FieldName { get => Str("FieldName"); set => this["FieldName"] = value; }
    }

    public class DataTableRectPlacementDataTable : TypedTable<DataTableRectPlacementRow>
    {
        /// <summary>
        /// URL defaults to "" rather than null, so a new rectangle row holds an empty string
        /// instead of DBNull. Style starts at 1 and Size at 1.0.
        /// </summary>
        public DataTableRectPlacementDataTable() : base("DataTableRectPlacement",
            ("ID", typeof(string), null), ("ShapeType", typeof(string), null), ("Left", typeof(float), 0f),
            ("Top", typeof(float), 0f), ("Style", typeof(short), (short)1), ("Page", typeof(short), (short)0),
            ("URL", typeof(string), ""), ("Size", typeof(double), 1.0), ("ColorARGB", typeof(int), 0),
            ("Width", typeof(double), 0.0), ("Height", typeof(double), 0.0), ("Rotation", typeof(short), (short)0),
            ("zindex", typeof(int), 0)) { }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableRectPlacementRow(builder);
    }

    public class DataTableRectPlacementRow : TypedRow
    {
        internal DataTableRectPlacementRow(DataRowBuilder builder) : base(builder) { }

        public string ID { get => Str("ID"); set => this["ID"] = value; }
        public string ShapeType { get => Str("ShapeType"); set => this["ShapeType"] = value; }
        public float Left { get => Val<float>("Left"); set => this["Left"] = value; }
        public float Top { get => Val<float>("Top"); set => this["Top"] = value; }
        public short Style { get => Val<short>("Style"); set => this["Style"] = value; }
        public string URL { get => Str("URL"); set => this["URL"] = value; }
        public double Size { get => Val<double>("Size"); set => this["Size"] = value; }
        public int ColorARGB { get => Val<int>("ColorARGB"); set => this["ColorARGB"] = value; }
        public double Width { get => Val<double>("Width"); set => this["Width"] = value; }
        public double Height { get => Val<double>("Height"); set => this["Height"] = value; }
        public short Rotation { get => Val<short>("Rotation"); set => this["Rotation"] = value; }
        public int zindex { get => Val<int>("zindex"); set => this["zindex"] = value; }
    }

    // The registered (DataTableStamp) and temporary (DataTableTempStamp) stamp tables share their
    // columns but stay separate classes: the code tells them apart by type.
    static readonly (string, Type, object)[] StampColumns =
    {
        ("filename", typeof(string), null), ("width", typeof(short), (short)0), ("height", typeof(short), (short)0),
        ("defaultx", typeof(short), (short)0), ("defaulty", typeof(short), (short)0), ("forecolor", typeof(long), 100L),
        ("transparentcolor", typeof(long), 16777215L), ("flgtransparent", typeof(bool), false),
    };

    public class DataTableStampDataTable : TypedTable<DataTableStampRow>
    {
        /// <summary>
        /// The array is passed directly as the params argument. The tuple element names do not need
        /// to match, because only the element types and their order count.
        /// </summary>
        public DataTableStampDataTable() : base("DataTableStamp", StampColumns) { }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableStampRow(builder);
    }

    public class DataTableStampRow : TypedRow
    {
        internal DataTableStampRow(DataRowBuilder builder) : base(builder) { }

        /// <summary>
        /// filename is the only typed property. The size, position, colour and transparency columns
        /// are read and written through the row indexer by name or position.
        /// </summary>
        public string filename { get => Str("filename"); set => this["filename"] = value; }
    }

    public class DataTableTempStampDataTable : TypedTable<DataTableTempStampRow>
    {
        public DataTableTempStampDataTable() : base("DataTableTempStamp", StampColumns) { }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableTempStampRow(builder);
    }

    public class DataTableTempStampRow : TypedRow
    {
        /// <summary>
        /// The row class has no properties of its own, and its column values are reached through
        /// the DataRow indexer.
        /// </summary>
        internal DataTableTempStampRow(DataRowBuilder builder) : base(builder) { }
    }

    // Undo log: one row per user action. The index is a sequence number, not a key.
    public class DataTableLOGDataTable : TypedTable<DataTableLOGRow>
    {
        /// <summary>
        /// index is a plain int column with default 0 and no uniqueness constraint, so the code
        /// that adds log rows must assign a sequence number itself. Rows left at the default all
        /// read 0.
        /// </summary>
        public DataTableLOGDataTable() : base("DataTableLOG",
            ("index", typeof(int), 0), ("Action", typeof(string), null), ("TableName", typeof(string), null),
            ("ID", typeof(string), null), ("Param_JSON1", typeof(string), null), ("Param_JSON2", typeof(string), null),
            ("Param_JSON3", typeof(string), null)) { }

        /// <summary>
        /// The new row is detached and every column starts at its default, so index is 0 and the
        /// string columns are DBNull until they are set.
        /// </summary>
        public DataTableLOGRow NewDataTableLOGRow() => (DataTableLOGRow)NewRow();
        /// <summary>
        /// DataRowCollection.Add throws if the row already belongs to a table, so each row from
        /// NewDataTableLOGRow can be added once.
        /// </summary>
        public void AddDataTableLOGRow(DataTableLOGRow row) => Rows.Add(row);
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableLOGRow(builder);
    }

    public class DataTableLOGRow : TypedRow
    {
        internal DataTableLOGRow(DataRowBuilder builder) : base(builder) { }

        public int index { get => Val<int>("index"); set => this["index"] = value; }
        public string Action { get => Str("Action"); set => this["Action"] = value; }
        public string TableName { get => Str("TableName"); set => this["TableName"] = value; }
        public string ID { get => Str("ID"); set => this["ID"] = value; }
        public string Param_JSON1 { get => Str("Param_JSON1"); set => this["Param_JSON1"] = value; }
        public string Param_JSON2 { get => Str("Param_JSON2"); set => this["Param_JSON2"] = value; }
        public string Param_JSON3 { get => Str("Param_JSON3"); set => this["Param_JSON3"] = value; }
    }

    // Redo payloads, added positionally as (index, Param_JSON1, Param_JSON2).
    public class DataTableRedoDataTable : TypedTable<DataTableRedoRow>
    {
        /// <summary>
        /// Rows.Add(object[]) fills columns in this order, so index, Param_JSON1 and Param_JSON2
        /// must keep these positions for existing callers.
        /// </summary>
        public DataTableRedoDataTable() : base("DataTableRedo",
            ("index", typeof(int), 0), ("Param_JSON1", typeof(string), null), ("Param_JSON2", typeof(string), null)) { }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableRedoRow(builder);
    }

    public class DataTableRedoRow : TypedRow
    {
        /// <summary>
        /// The row class has no typed getters, so redo values are read through the indexer. An
        /// unset payload cell is DBNull there, not "".
        /// </summary>
        internal DataTableRedoRow(DataRowBuilder builder) : base(builder) { }
    }

    // AcroForm field master: only its page number is read and renumbered by the code.
    public class DataTableAcroFieldMasterDataTable : TypedTable<DataTableAcroFieldMasterRow>
    {
        /// <summary>
        /// The single Page column is a short with default 0, and a row added without a page reads
        /// as page 0.
        /// </summary>
        public DataTableAcroFieldMasterDataTable() : base("DataTableAcroFieldMaster", ("Page", typeof(short), (short)0)) { }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataTableAcroFieldMasterRow(builder);
    }

    public class DataTableAcroFieldMasterRow : TypedRow
    {
        internal DataTableAcroFieldMasterRow(DataRowBuilder builder) : base(builder) { }
    }
}
