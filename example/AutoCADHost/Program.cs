// The host's part for the example: opens a drawing in the AutoCAD MEP stand-in's text form, makes it
// the active document and runs ABSConvert's commands as they are typed at a `Command: ` prompt.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.Building.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AutoCADHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The drawing becomes the active document before any command runs, since code such as
            // the stub's Member.List reads MdiActiveDocument; with no argument, args[0] throws
            // before the first prompt.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = new Document(Load(args[0]));
            var plugin = new ABSConvert.ABSConvert();
            // Only public methods with a CommandMethod attribute are kept, keyed by GlobalName
            // ignoring case, so typing exportabs runs ExportABS; two names equal in any case make
            // ToDictionary throw.
            var commands = typeof(ABSConvert.ABSConvert).GetMethods()
                .Where(method => method.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(method => method.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                Console.Write("\nCommand: ");
                // ReadLine gives null at the end of input, and ?. passes that null on instead of
                // calling Trim, which ends the loop below.
                string name = Console.ReadLine()?.Trim();
                if (name == null)
                {
                    Console.WriteLine();
                    return;
                }

                if (!commands.TryGetValue(name, out MethodInfo command))
                {
                    Console.Write(name.Length == 0 ? "" : "\nUnknown command \"" + name + "\".");
                    continue;
                }

                try
                {
                    // Invoke wraps what the command throws in TargetInvocationException; printing
                    // the inner exception keeps the loop going, so a stub NotFound prints as
                    // Autodesk.AutoCAD.Runtime.Exception: NotFound before the next prompt.
                    command.Invoke(plugin, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.Write("\n" + e.InnerException.GetType().FullName + ": " + e.InnerException.Message);
                }
            }
        }

        /// <summary>Reads a drawing file: one object a line, a part's connectors on the lines after it.</summary>
        public static Database Load(string path)
        {
            var database = new Database();
            // Holds the last part line read, and each connector line is added to it, so connector
            // lines must follow their part.
            Member member = null;
            // The # test is on the untrimmed line, so an indented # line is parsed as data; f[0]
            // names the kind and f[1] the handle.
            foreach (string line in File.ReadLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                string[] f = line.Split('|');
                switch (f[0])
                {
                    case "SystemDefinition":
                        database.Add(f[1], new SystemDefinition { Name = f[2] });
                        break;
                    case "ProfileDefinition":
                        database.Add(f[1], new ProfileDefinition { ProfileShape = f[2], NominalWidth = Numbers(f[3])[0], NominalHeight = Numbers(f[4])[0] });
                        break;
                    case "Line":
                        database.Add(f[1], new DBObject("LINE"));
                        break;
                    case "connector":
                        double[] point = Numbers(f[9]), direction = Numbers(f[10]);
                        member.ConnectionComponentMembers.Add(new ConnectionComponentMember
                        {
                            Owner = member, Name = f[1], Domain = f[2], StyleId = new ObjectId(f[3]), ConnectionType = f[4],
                            FlowType = f[5], Gender = f[6], IsCurveConnector = bool.Parse(f[7]), SystemType = f[8],
                            Point = new Point3d(point[0], point[1], point[2]),
                            Direction = new Vector3d(direction[0], direction[1], direction[2]),
                            ProfileId = f.Length > 11 ? new ObjectId(f[11]) : new ObjectId(),
                        });
                        break;
                    default:
                        // Any other first field is a class name looked up by simple name among the
                        // stub assembly's types, such as Duct, and built with its parameterless
                        // constructor; Single throws unless exactly one type matches.
                        member = (Member)Activator.CreateInstance(typeof(Member).Assembly.GetTypes().Single(t => t.Name == f[0]));
                        member.PartType = f[2];
                        member.SystemId = new ObjectId(f[3]);
                        if (f.Length > 4)
                        {
                            member.PartData.DataFields.Add(new DataField(Context.GeneralDescription, f[4]));
                        }

                        // Handles must be unique, since Database.Add throws on a repeat, and must
                        // avoid 1 and 2, which the Database constructor gives its block table and
                        // model space.
                        database.Add(f[1], member);
                        break;
                }
            }

            return database;
        }

        /// <summary>
        /// Drops parentheses at both ends, splits on commas and parses with the invariant culture:
        /// (1000,0,-50) gives 1000, 0, -50, and a bare 300 gives one element.
        /// </summary>
        private static double[] Numbers(string text) =>
            text.Trim('(', ')').Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    }
}
