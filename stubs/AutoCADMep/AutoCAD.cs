// Stand-in for the part of AutoCAD's managed API that ABSConvert calls, so that the plug-in builds
// and runs without AutoCAD. It is not the maker's code: it is written from the plug-in's calls.
// Prompts read standard input and messages go to standard output (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags { Modal }

    public enum ErrorStatus { NotFound }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// The group name and flags are dropped here and only the global name is kept; in AutoCAD
        /// they set the command's group and how it runs.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(database);
        }

        public Database Database { get; }

        public Editor Editor { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DxfCode { Start = 0 }

    /// <summary>Names an object of the drawing by its handle; the default id is null.</summary>
    public struct ObjectId
    {
        public ObjectId(string handle)
        {
            Handle = handle;
        }

        public string Handle { get; }

        public bool IsNull => Handle == null;

        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = typeCode;
            Value = value;
        }

        public int TypeCode { get; }

        public object Value { get; }
    }

    public class DBObject : IDisposable
    {
        public DBObject(string dxfName)
        {
            DxfName = dxfName;
        }

        public string DxfName { get; }

        public ObjectId ObjectId { get; private set; }

        public Database Database { get; private set; }

        public void Dispose() { }

        internal void AddTo(Database database, string handle)
        {
            Database = database;
            ObjectId = new ObjectId(handle);
        }
    }

    public class BlockTableRecord : DBObject
    {
        public const string ModelSpace = "*Model_Space";

        public BlockTableRecord() : base("BLOCK_RECORD") { }
    }

    public class BlockTable : DBObject
    {
        internal readonly Dictionary<string, ObjectId> Records = new Dictionary<string, ObjectId>();

        public BlockTable() : base("TABLE") { }

        public ObjectId this[string name] => Records[name];
    }

    /// <summary>The drawing: its objects by handle, in the order they were added.</summary>
    public class Database
    {
        private readonly Dictionary<string, DBObject> objects = new Dictionary<string, DBObject>();

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            var blockTable = new BlockTable();
            BlockTableId = Add("1", blockTable);
            blockTable.Records[BlockTableRecord.ModelSpace] = Add("2", new BlockTableRecord());
        }

        public ObjectId BlockTableId { get; }

        public TransactionManager TransactionManager { get; }

        public IEnumerable<DBObject> Objects => objects.Values;

        public ObjectId Add(string handle, DBObject obj)
        {
            objects.Add(handle, obj);
            obj.AddTo(this, handle);
            return obj.ObjectId;
        }

        public DBObject Find(string handle)
        {
            objects.TryGetValue(handle, out DBObject obj);
            return obj;
        }
    }

    public class TransactionManager
    {
        private readonly Database database;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction() => new Transaction();

        /// <summary>
        /// Mode and openErased are ignored and the same object comes back either way, so an object
        /// opened ForRead can still be changed, which AutoCAD refuses.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return (id.IsNull ? null : database.Find(id.Handle)) ?? throw new Runtime.Exception(Runtime.ErrorStatus.NotFound);
        }
    }

    /// <summary>Objects change in place, so there is nothing to commit or roll back.</summary>
    public class Transaction : IDisposable
    {
        /// <summary>
        /// Commit, Abort and Dispose do nothing, so changes are never rolled back; in AutoCAD,
        /// disposing a transaction that was not committed aborts it and undoes its changes.
        /// </summary>
        public void Commit() { }

        public void Abort() { }

        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error }

    public class PromptSelectionOptions { }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values)
        {
            Values = values;
        }

        public TypedValue[] Values { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        public SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
    }

    public class PromptSelectionResult : PromptResult
    {
        public SelectionSet Value { get; internal set; }
    }

    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; internal set; }
    }

    public class PromptEntityOptions
    {
        private readonly List<Tuple<Type, bool>> allowedClasses = new List<Tuple<Type, bool>>();

        public PromptEntityOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public string RejectMessage { get; private set; }

        public void SetRejectMessage(string message)
        {
            RejectMessage = message;
        }

        public void AddAllowedClass(Type type, bool exactMatch)
        {
            allowedClasses.Add(Tuple.Create(type, exactMatch));
        }

        internal bool Allows(DBObject obj)
        {
            return allowedClasses.Count == 0
                || allowedClasses.Any(c => c.Item2 ? obj.GetType() == c.Item1 : c.Item1.IsInstanceOfType(obj));
        }
    }

    /// <summary>The command line: writes to standard output and reads typed lines; `esc` cancels.</summary>
    public class Editor
    {
        private readonly Database database;

        public Editor(Database database)
        {
            this.database = database;
        }

        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        /// <summary>
        /// The typed text is dropped and only the status returned; AutoCAD's GetString gives the
        /// text back in the result's StringResult.
        /// </summary>
        public PromptResult GetString(string message)
        {
            return new PromptResult { Status = Prompt(message) == null ? PromptStatus.Cancel : PromptStatus.OK };
        }

        /// <summary>Reads handles on one line and keeps the objects whose DXF name the filter lists.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Prompt("\nSelect objects: ");
            if (line == null)
            {
                return new PromptSelectionResult { Status = PromptStatus.Cancel };
            }

            // Only filter entries with DxfCode.Start are read, split on commas and compared
            // exactly, and the options are ignored; AutoCAD's filters also take wildcards and
            // other group codes.
            string[] dxfNames = filter.Values.Where(v => v.TypeCode == (int)DxfCode.Start)
                .SelectMany(v => ((string)v.Value).Split(',')).ToArray();
            ObjectId[] ids = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(database.Find)
                .Where(obj => obj != null && dxfNames.Contains(obj.DxfName)).Select(obj => obj.ObjectId).ToArray();
            if (ids.Length == 0)
            {
                return new PromptSelectionResult { Status = PromptStatus.Error };
            }

            return new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(ids) };
        }

        /// <summary>Reads one handle, asking again until it names an object of an allowed class.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Prompt(options.Message);
                if (line == null)
                {
                    return new PromptEntityResult { Status = PromptStatus.Cancel };
                }

                DBObject obj = database.Find(line.Trim());
                if (obj != null && options.Allows(obj))
                {
                    return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = obj.ObjectId };
                }

                if (obj != null)
                {
                    WriteMessage(options.RejectMessage);
                }
            }
        }

        /// <summary>Returns the typed line, or null for `esc` or the end of input.</summary>
        private static string Prompt(string message)
        {
            Console.Write(message);
            string line = Console.ReadLine();
            return line == null || line.Trim().Equals("esc", StringComparison.OrdinalIgnoreCase) ? null : line;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public override string ToString() => Vector3d.Format(X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public Vector3d GetNormal()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z);
            return new Vector3d(X / length, Y / length, Z / length);
        }

        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public override string ToString() => Format(X, Y, Z);

        // Adding 0.0 prints -0 as 0.
        internal static string Format(double x, double y, double z) =>
            string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", x + 0.0, y + 0.0, z + 0.0);
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
        }

        public Point3d Origin { get; }

        public Vector3d Xaxis { get; }

        public Vector3d Yaxis { get; }
    }

    public struct Matrix3d
    {
        public Matrix3d(CoordinateSystem3d coordinateSystem)
        {
            CoordinateSystem3d = coordinateSystem;
        }

        public CoordinateSystem3d CoordinateSystem3d { get; }
    }
}
