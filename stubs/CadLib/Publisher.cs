// Replacement for the target database library's publisher and library connections (MSDbPublish,
// CSProject3D, CADLibKernel, CSAppServices, FLib, LightweightDataAccess), which cannot be had
// here. A database is one XML file, <server folder>/<database>.xml (format in README); every
// write reads the file as it stands and saves it at once, so two connections never undo each other.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CADLibKernel;
using CSAppServices;
using FLib;
using LightweightDataAccess;
using ModelStudio.Graphics3D;

namespace MSDbPublish
{
    public enum DBPlatform { SQLServer }

    static class DatabaseFile
    {
        /// <summary>
        /// The database's file, made empty on first connect.
        /// </summary>
        internal static string Open(string server, string database)
        {
            string fileName = Path.Combine(server, database + ".xml");
            if (!File.Exists(fileName))
                new XElement("database").Save(fileName);
            return fileName;
        }

        internal static XElement Read(string fileName) => XElement.Load(fileName);

        internal static T Update<T>(string fileName, Func<XElement, T> change)
        {
            XElement database = Read(fileName);
            T result = change(database);
            database.Save(fileName);
            return result;
        }

        internal static string Join<T>(IEnumerable<T> values) =>
            string.Join(" ", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
    }

    public class CSElement
    {
        internal readonly List<CSElement> Children = new List<CSElement>();
        internal readonly List<XElement> Parameters = new List<XElement>();

        public string Name { get; set; }
        public int Id { get; set; }

        public void AddParameter(string name, string value, string caption, string description) =>
            Parameters.Add(new XElement("param", new XAttribute("name", name), new XAttribute("value", value),
                new XAttribute("caption", caption), new XAttribute("description", description)));

        public CSElement AddChild(string name)
        {
            var child = new CSElement { Name = name };
            Children.Add(child);
            return child;
        }
    }

    /// <summary>
    /// Keeps a publication in memory from BeginPublication until CommitPublication writes it.
    /// </summary>
    public class MSDbPublisher
    {
        string m_FileName;
        List<XElement> m_Objects;
        int m_NextObjId;
        int m_NextLandObjId;

        public CSMatrixD TrMat { get; set; }
        public int BuildingOwnerObjId { get; set; } = -1;
        public int ProjectOwnerObjId { get; set; } = -1;
        public int HierarchyOwnerObjId { get; set; } = -1;
        /// <summary>
        /// The owner of what is published outside a hierarchy: the building chosen.
        /// </summary>
        public int CommonOwnerObjId => BuildingOwnerObjId;

        /// <summary>
        /// Registers the user (the OS user when the name is empty) and returns its id; TrMat
        /// becomes the matrix of the coordinate grid named, identity when there is none.
        /// </summary>
        public int Connect(string server, string database, string user, string password, DBPlatform platform, string coordGridName)
        {
            m_FileName = DatabaseFile.Open(server, database);
            if (user == "")
                user = Environment.UserName;
            TrMat = new CSMatrixD(true);
            return DatabaseFile.Update(m_FileName, db =>
            {
                XElement grid = db.Elements("grid").FirstOrDefault(g => (string)g.Attribute("name") == coordGridName);
                if (grid != null)
                    TrMat.Set(grid.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray());
                XElement known = db.Elements("user").FirstOrDefault(u => (string)u.Attribute("name") == user);
                if (known != null)
                    return (int)known.Attribute("id");
                int id = db.Elements("user").Count() + 1;
                db.Add(new XElement("user", new XAttribute("id", id), new XAttribute("name", user)));
                return id;
            });
        }

        public bool BeginPublication(int count)
        {
            if (m_FileName == null || count < 1)
                return false;
            m_Objects = new List<XElement>();
            m_NextObjId = DatabaseFile.Read(m_FileName).Elements("object").Select(o => (int)o.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
            return true;
        }

        /// <summary>
        /// The id that the next published element gets.
        /// </summary>
        public int GetCurrentPubObjID() => m_NextObjId;

        /// <summary>
        /// Gives the element and then its children, depth first, the next ids.
        /// </summary>
        public int PublishElement(CSElement element, string category, int version) =>
            Publish(element, category, HierarchyOwnerObjId >= 0 ? HierarchyOwnerObjId : CommonOwnerObjId);

        int Publish(CSElement element, string category, int ownerObjId)
        {
            int id = m_NextObjId++;
            m_Objects.Add(new XElement("object", new XAttribute("id", id), new XAttribute("owner", ownerObjId),
                new XAttribute("project", ProjectOwnerObjId), new XAttribute("category", category),
                new XAttribute("name", element.Name ?? ""), element.Parameters));
            foreach (CSElement child in element.Children)
                Publish(child, category, id);
            return id;
        }

        XElement Published(int id) => m_Objects.First(o => (int)o.Attribute("id") == id);

        /// <summary>
        /// Stores the meshes and control points of a published object, transformed by TrMat.
        /// </summary>
        public void PublishGraphics(List<CSMesh> meshes, List<CSVectorD3> controlPoints, int objId, int level, object options, object tag)
        {
            XElement published = Published(objId);
            foreach (CSMesh mesh in meshes)
                published.Add(new XElement("mesh",
                    new XElement("vertices", DatabaseFile.Join(mesh.Vertices.SelectMany(v => TrMat.Transform(v.Position.x, v.Position.y, v.Position.z, 1)))),
                    new XElement("normals", DatabaseFile.Join(mesh.Vertices.SelectMany(v => Unit(TrMat.Transform(v.Normal.x, v.Normal.y, v.Normal.z, 0))))),
                    new XElement("triangles", DatabaseFile.Join(mesh.Index)),
                    new XElement("materialIndex", DatabaseFile.Join(mesh.MaterialIndex)),
                    mesh.Materials.Select(m => new XElement("material", new XAttribute("r", m.R), new XAttribute("g", m.G),
                        new XAttribute("b", m.B), new XAttribute("a", m.A)))));
            foreach (CSVectorD3 point in controlPoints)
                published.Add(new XElement("control", DatabaseFile.Join(TrMat.Transform(point.x, point.y, point.z, 1))));
        }

        static IEnumerable<double> Unit(double[] direction)
        {
            double length = Math.Sqrt(direction.Sum(d => d * d));
            return direction.Select(d => length == 0 ? 0 : d / length);
        }

        /// <summary>
        /// Stores the surface element and its children; each PublishLand fills the next child.
        /// </summary>
        public void PublishSurfaceObjects(CSElement surface)
        {
            m_NextLandObjId = PublishElement(surface, "LandSurface", 1) + 1;
        }

        public void PublishLand(List<CSVector3> points, List<int> triangles, int color)
        {
            Published(m_NextLandObjId++).Add(new XElement("land", new XAttribute("color", color),
                new XElement("points", DatabaseFile.Join(points.SelectMany(p => new[] { p.x, p.y, p.z }))),
                new XElement("triangles", DatabaseFile.Join(triangles))));
        }

        public void CommitPublication()
        {
            DatabaseFile.Update(m_FileName, db => { db.Add(m_Objects); return 0; });
            m_Objects = null;
        }

        public void Disconnect()
        {
            m_FileName = null;
            m_Objects = null;
        }
    }
}

namespace CSProject3D
{
    using MSDbPublish;

    public class CAD3DLibrary
    {
        string m_FileName;

        public void Connect(DbConnectParameters parameters) =>
            m_FileName = DatabaseFile.Open(parameters.Server.ToString(), parameters.Database.ToString());

        /// <summary>
        /// Stores the definition with its categories, once for each name.
        /// </summary>
        public void CreateParamDef(CLibParamDefInfo paramDef) => DatabaseFile.Update(m_FileName, db =>
        {
            if (!db.Elements("paramdef").Any(d => (string)d.Attribute("name") == paramDef.mstrName))
                db.Add(new XElement("paramdef", new XAttribute("name", paramDef.mstrName), new XAttribute("caption", paramDef.mstrCaption),
                    new XAttribute("type", paramDef.midType), paramDef.mCategories.Select(c => new XElement("category", c.mstrName))));
            return 0;
        });

        public void Disconnect(bool commit, bool close) => m_FileName = null;
    }
}

namespace CADLibKernel
{
    public class CLibParamCategoryInfo
    {
        public string mstrName;
    }

    public class CLibParamDefInfo
    {
        public string mstrName;
        public string mstrCaption;
        public int midType;
        public List<CLibParamCategoryInfo> mCategories;
    }
}

namespace CSAppServices
{
    public class DbConnectParameters
    {
        internal Str Server, Database;

        public bool UseMinimumDbVersion { get; set; }

        public static DbConnectParameters CreateWithOSAuth(bool remember, EServerType serverType, Str server, Str database) =>
            new DbConnectParameters { Server = server, Database = database };

        /// <summary>
        /// A database file has no logins: the user and password are not kept.
        /// </summary>
        public static DbConnectParameters CreateWithDbmsAuth(bool remember, EServerType serverType, Str server, Str database, Str user, Str password) =>
            CreateWithOSAuth(remember, serverType, server, database);
    }
}

namespace FLib
{
    public class Str
    {
        readonly string m_Value;

        public Str(string value) => m_Value = value;

        public override string ToString() => m_Value;
    }
}

namespace LightweightDataAccess
{
    public enum EServerType { Microsoft_SQL }
}
