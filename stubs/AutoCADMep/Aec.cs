// Stand-in for the part of AutoCAD MEP's building API that ABSConvert calls, so that the plug-in
// builds and runs without AutoCAD MEP. It is not the maker's code: it is written from the plug-in's
// calls (see README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.Building.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Aec.ApplicationServices
{
    public enum Contexts { ContextGeneral = 0x100 }

    public enum ContextAddends { Description = 3 }

    /// <summary>What a catalog field holds: a context plus an addend.</summary>
    public enum Context { GeneralDescription = (int)Contexts.ContextGeneral + (int)ContextAddends.Description }
}

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>An object laid out along nodes: its connectors, in order, counted from 0.</summary>
    public class LayoutTool : DBObject
    {
        public LayoutTool(string dxfName) : base(dxfName) { }

        public ConnectionComponentMemberCollection ConnectionComponentMembers { get; } = new ConnectionComponentMemberCollection();

        /// <summary>The unit direction of the node at the point.</summary>
        public Vector3d GetLayoutNodeDirectionAtPoint(Point3d point)
        {
            return ConnectionComponentMembers.First(node => node.Point.Equals(point)).Direction.GetNormal();
        }

        /// <summary>Origin at the node's point, X axis along its direction, Y square to it.</summary>
        public Matrix3d GetLayoutNodeCoordinateSystem(int index)
        {
            ConnectionComponentMember node = ConnectionComponentMembers[index];
            Vector3d xAxis = node.Direction.GetNormal();
            Vector3d yAxis = xAxis.X == 0 && xAxis.Y == 0
                ? xAxis.CrossProduct(new Vector3d(1, 0, 0))
                : new Vector3d(0, 0, 1).CrossProduct(xAxis).GetNormal();
            return new Matrix3d(new CoordinateSystem3d(node.Point, xAxis, yAxis));
        }
    }

    public class DataField
    {
        public DataField(Context context, string valueString)
        {
            Context = context;
            ValueString = valueString;
        }

        public Context Context { get; }

        public string ValueString { get; }
    }

    public class DataFieldCollection : List<DataField>
    {
        public DataField FindByContext(Context context)
        {
            return Find(field => field.Context == context)
                ?? throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.NotFound);
        }
    }

    public class DataRecord
    {
        public DataFieldCollection DataFields { get; } = new DataFieldCollection();
    }
}

namespace Autodesk.Aec.Building.ApplicationServices
{
    public static class PartManager
    {
        public static DataRecord GetPartData(Member member) => member.PartData;
    }
}

namespace Autodesk.Aec.Building.DatabaseServices
{
    /// <summary>A part of a duct or pipe run: a part type, a system and its catalog fields.</summary>
    public class Member : LayoutTool
    {
        public Member(string dxfName) : base(dxfName) { }

        public string PartType { get; set; }

        public ObjectId SystemId { get; set; }

        public DataRecord PartData { get; } = new DataRecord();

        /// <summary>
        /// Highlight and Unhighlight here only print the type name and handle to standard output;
        /// AutoCAD's Entity.Highlight changes how the entity is drawn on screen and prints nothing.
        /// </summary>
        public void Highlight()
        {
            Console.Write("\n" + GetType().Name + " " + ObjectId.Handle + " highlighted");
        }

        public void Unhighlight()
        {
            Console.Write("\n" + GetType().Name + " " + ObjectId.Handle + " unhighlighted");
        }

        public void List()
        {
            var system = (SystemDefinition)Database.TransactionManager.GetObject(SystemId, OpenMode.ForRead, false);
            DataField description = PartData.DataFields.Find(field => field.Context == Context.GeneralDescription);
            AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                "\n" + GetType().Name + "  Handle = " + ObjectId.Handle + "\n  Part type: " + PartType
                + "\n  System: " + system.Name + "\n  Description: " + description?.ValueString);
        }
    }

    public class MultiViewPart : Member
    {
        public MultiViewPart() : base("AECB_MVPART") { }
    }

    public class ConnectionComponentMemberCollection : List<ConnectionComponentMember> { }

    public class ConnectionComponentMember
    {
        public Member Owner { get; set; }

        public string Name { get; set; }

        public string Domain { get; set; }

        public ObjectId StyleId { get; set; }

        public string ConnectionType { get; set; }

        public Vector3d Direction { get; set; }

        public string FlowType { get; set; }

        public string Gender { get; set; }

        public bool IsCurveConnector { get; set; }

        public string SystemType { get; set; }

        public Point3d Point { get; set; }

        public ObjectId ProfileId { get; set; }

        /// <summary>The other members with a connector at this connector's point.</summary>
        public ObjectIdCollection GetConnectedMembers()
        {
            var ids = new ObjectIdCollection();
            ids.AddRange(Owner.Database.Objects.OfType<Member>()
                .Where(member => member != Owner && member.ConnectionComponentMembers.Any(c => c.Point.Equals(Point)))
                .Select(member => member.ObjectId));
            return ids;
        }
    }

    public class ProfileDefinition : DBObject
    {
        public ProfileDefinition() : base("AECB_PROFILE_DEF") { }

        public string ProfileShape { get; set; }

        public double NominalWidth { get; set; }

        public double NominalHeight { get; set; }
    }

    public class SystemDefinition : DBObject
    {
        public SystemDefinition() : base("AECB_SYSTEM_DEF") { }

        public string Name { get; set; }
    }
}

namespace Autodesk.Aec.Building.Hvac.DatabaseServices
{
    public class Duct : Member
    {
        public Duct() : base("AECB_DUCT") { }
    }

    public class DuctFitting : Member
    {
        public DuctFitting() : base("AECB_DUCTFITTING") { }
    }

    public class DuctFlex : Member
    {
        public DuctFlex() : base("AECB_DUCTFLEX") { }
    }
}

namespace Autodesk.Aec.Building.Piping.DatabaseServices
{
    public class Pipe : Member
    {
        public Pipe() : base("AECB_PIPE") { }
    }

    public class PipeFitting : Member
    {
        public PipeFitting() : base("AECB_PIPEFITTING") { }
    }
}
