// Stand-in for the API of the Navisworks viewer, the host program that loads the plug-in; the
// viewer is not rebuilt. It holds the members the plug-in calls and one way to open a document:
// new Document(fileName) reads a document file of this stand-in's own XML format (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>
        /// This stub lets any code assign the active document, and the property starts as null
        /// until something sets it. In Navisworks the property is read-only and the viewer itself
        /// sets it.
        /// </summary>
        public static Document ActiveDocument { get; set; }
        public static ApplicationGui Gui { get; } = new ApplicationGui();
    }

    public class ApplicationGui
    {
        public MainWindow MainWindow { get; } = new MainWindow();
    }

    public class MainWindow
    {
        /// <summary>
        /// This stub always returns IntPtr.Zero, so a dialog given this handle as owner gets no
        /// owner window. In Navisworks it is the handle of the viewer's main window.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
    }

    public class Document
    {
        public List<Model> Models { get; } = new List<Model>();
        public Selection CurrentSelection { get; } = new Selection();

        /// <summary>
        /// Opens a document file: each &lt;model units="..."&gt; element is a model and its root item.
        /// </summary>
        public Document(string fileName)
        {
            foreach (XElement model in XDocument.Load(fileName).Root.Elements("model"))
                Models.Add(new Model
                {
                    Units = (Units)Enum.Parse(typeof(Units), (string)model.Attribute("units")),
                    RootItem = new ModelItem(model, null, new int[0])
                });
        }
    }

    public class Selection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
    }

    public class Model
    {
        public ModelItem RootItem { get; set; }
        public Units Units { get; set; }
    }

    /// <summary>
    /// This stub has only six units. The Navisworks enum also has others, such as yards, miles and
    /// micrometers, so a model in one of those units cannot be expressed here.
    /// </summary>
    public enum Units { Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

    [Flags]
    public enum PrimitiveTypes { Triangles = 1, Lines = 2, Points = 4, SnapPoints = 8 }

    public class ModelItem
    {
        internal readonly InwOaPath3 Path;
        internal readonly List<InwOaFragment3> Fragments = new List<InwOaFragment3>();

        public string DisplayName { get; }
        public ModelItem Parent { get; }
        public List<ModelItem> Children { get; } = new List<ModelItem>();
        public bool IsHidden { get; }
        public bool HasGeometry => Fragments.Count > 0;
        public ModelGeometry Geometry { get; } = new ModelGeometry();
        public List<PropertyCategory> PropertyCategories { get; }

        /// <summary>
        /// Reads an item and the items below it; path holds the 1-based positions from the root.
        /// </summary>
        internal ModelItem(XElement item, ModelItem parent, int[] path)
        {
            DisplayName = (string)item.Attribute("name");
            Parent = parent;
            IsHidden = (bool?)item.Attribute("hidden") ?? false;
            Path = new InwOaPath3(this, ComArray.Of(path));
            PropertyCategories = item.Elements("category").Select(c => new PropertyCategory(c)).ToList();
            double[] color = ComArray.Numbers((string)item.Attribute("color") ?? "1 1 1");
            Geometry.OriginalColor = new Color(color[0], color[1], color[2]);
            Geometry.OriginalTransparency = (double?)item.Attribute("transparency") ?? 0;
            foreach (XElement fragment in item.Elements("fragment"))
            {
                Fragments.Add(new InwOaFragment3(Path, fragment));
                foreach (XElement primitive in fragment.Elements())
                    Geometry.PrimitiveTypes |= InwOaFragment3.TypeOf(primitive);
            }
            foreach (XElement child in item.Elements("item"))
                Children.Add(new ModelItem(child, this, path.Concat(new[] { Children.Count + 1 }).ToArray()));
        }
    }

    public class ModelGeometry
    {
        public PrimitiveTypes PrimitiveTypes { get; internal set; }
        public Color OriginalColor { get; internal set; }
        public double OriginalTransparency { get; internal set; }
    }

    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public class PropertyCategory
    {
        internal PropertyCategory(XElement category)
        {
            Name = (string)category.Attribute("name");
            DisplayName = (string)category.Attribute("displayName");
            Properties = category.Elements("property").Select(p => new DataProperty(p)).ToList();
        }

        public string Name { get; }
        public string DisplayName { get; }
        public List<DataProperty> Properties { get; }
    }

    public class DataProperty
    {
        internal DataProperty(XElement property)
        {
            Name = (string)property.Attribute("name");
            DisplayName = (string)property.Attribute("displayName");
            if (property.Attribute("value") != null)
                Value = ((string)property.Attribute("type") ?? "DisplayString") + ":" + (string)property.Attribute("value");
        }

        public string Name { get; }
        public string DisplayName { get; }
        /// <summary>
        /// The type and the value, as the host shows them: "DisplayString:Steel".
        /// </summary>
        public string Value { get; }
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        readonly List<ModelItem> m_Items = new List<ModelItem>();

        public void Add(ModelItem item) => m_Items.Add(item);
        public int Count => m_Items.Count;
        public ModelItem First => m_Items.FirstOrDefault();
        public IEnumerator<ModelItem> GetEnumerator() => m_Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        /// <summary>
        /// This stub drops both arguments, and the attribute exposes only ToolTip and DisplayName.
        /// The Navisworks attribute keeps them as its Name and DeveloperId.
        /// </summary>
        public PluginAttribute(string name, string developerId)
        {
        }

        public string ToolTip { get; set; }
        public string DisplayName { get; set; }
    }

    public abstract class AddInPlugin
    {
        public abstract int Execute(params string[] parameters);
    }
}

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static InwOpSelection ToInwOpSelection(ModelItemCollection items) => new InwOpSelection(items);
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEVertexProperty { eNORMAL = 1 }

    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }

    public class InwOpSelection
    {
        readonly ModelItemCollection m_Items;

        internal InwOpSelection(ModelItemCollection items) => m_Items = items;

        /// <summary>
        /// One path for each item of the selection.
        /// </summary>
        public IEnumerable Paths() => m_Items.Select(item => item.Path);
    }

    public class InwOaPath3
    {
        readonly ModelItem m_Item;

        internal InwOaPath3(ModelItem item, Array arrayData)
        {
            m_Item = item;
            ArrayData = arrayData;
        }

        public object ArrayData { get; }

        /// <summary>
        /// The fragments of the item and of every item below it, each with its own item's path.
        /// </summary>
        public IEnumerable Fragments() => Below(m_Item).SelectMany(item => item.Fragments);

        static IEnumerable<ModelItem> Below(ModelItem item) => new[] { item }.Concat(item.Children.SelectMany(Below));
    }

    public class InwOaFragment3
    {
        readonly XElement m_Fragment;

        internal InwOaFragment3(InwOaPath3 path, XElement fragment)
        {
            this.path = path;
            m_Fragment = fragment;
        }

        public InwOaPath3 path { get; }

        /// <summary>
        /// The matrix is the one array given 0-based: Mono aborts on Cast&lt;double&gt;() over a 1-based
        /// double array, and the plug-in reads the matrix only through Cast, where bounds do not count.
        /// </summary>
        public InwLTransform3f GetLocalToWorldMatrix() => new InwLTransform3f
        {
            Matrix = ComArray.Numbers((string)m_Fragment.Attribute("matrix") ?? "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1")
        };

        internal static PrimitiveTypes TypeOf(XElement primitive) =>
            (PrimitiveTypes)Enum.Parse(typeof(PrimitiveTypes), primitive.Name.LocalName, true);

        /// <summary>
        /// Calls back for each primitive with its vertices in local coordinates; a triangle's
        /// vertices carry its face normal.
        /// </summary>
        public void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback)
        {
            foreach (XElement primitives in m_Fragment.Elements())
            {
                PrimitiveTypes type = TypeOf(primitives);
                int corners = type == PrimitiveTypes.Triangles ? 3 : type == PrimitiveTypes.Lines ? 2 : 1;
                float[] c = ComArray.Numbers(primitives.Value).Select(n => (float)n).ToArray();
                for (int i = 0; i + 3 * corners <= c.Length; i += 3 * corners)
                {
                    float[][] p = Enumerable.Range(0, corners).Select(k => c.Skip(i + 3 * k).Take(3).ToArray()).ToArray();
                    float[] normal = corners == 3 ? Normal(p[0], p[1], p[2]) : new float[3];
                    InwSimpleVertex[] v = p.Select(coord => new InwSimpleVertex { coord = ComArray.Of(coord), normal = ComArray.Of(normal) }).ToArray();
                    if (type == PrimitiveTypes.Triangles)
                        callback.Triangle(v[0], v[1], v[2]);
                    else if (type == PrimitiveTypes.Lines)
                        callback.Line(v[0], v[1]);
                    else if (type == PrimitiveTypes.Points)
                        callback.Point(v[0]);
                    else
                        callback.SnapPoint(v[0]);
                }
            }
        }

        static float[] Normal(float[] a, float[] b, float[] c)
        {
            float[] u = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, w = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            float[] n = { u[1] * w[2] - u[2] * w[1], u[2] * w[0] - u[0] * w[2], u[0] * w[1] - u[1] * w[0] };
            float length = (float)Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            return n.Select(x => x / length).ToArray();
        }
    }

    public class InwLTransform3f
    {
        public object Matrix { get; internal set; }
    }

    public class InwSimpleVertex
    {
        public object coord { get; internal set; }
        public object normal { get; internal set; }
    }

    /// <summary>
    /// COM arrays are 1-based.
    /// </summary>
    static class ComArray
    {
        internal static Array Of<T>(T[] values)
        {
            Array array = Array.CreateInstance(typeof(T), new[] { values.Length }, new[] { 1 });
            for (int i = 0; i < values.Length; i++)
                array.SetValue(values[i], i + 1);
            return array;
        }

        internal static double[] Numbers(string text) =>
            text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    }
}
