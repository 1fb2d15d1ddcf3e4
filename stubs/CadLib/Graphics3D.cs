// Replacement for the geometry types of the target library (ModelStudio.Graphics3D), which
// cannot be had here: the members the plug-in calls, doing the real work.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModelStudio.Graphics3D
{
    /// <summary>
    /// A struct, so that List.Contains and IndexOf compare the coordinates.
    /// </summary>
    public struct CSVector3
    {
        public float x, y, z;
    }

    public class CSVectorD3
    {
        internal double x, y, z;

        public CSVectorD3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class CSVertexCompressed
    {
        internal CSVector3 Position, Normal;

        public CSVertexCompressed(CSVector3 position, CSVector3 normal)
        {
            Position = position;
            Normal = normal;
        }
    }

    public class CSMaterial : IComparable<CSMaterial>
    {
        internal byte R, G, B, A;

        public CSMaterial(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public int CompareTo(CSMaterial other) => Packed.CompareTo(other.Packed);

        uint Packed => (uint)(R << 24 | G << 16 | B << 8 | A);
    }

    public class CSMesh
    {
        internal List<CSVertexCompressed> Vertices = new List<CSVertexCompressed>();
        public List<int> Index = new List<int>();
        public List<ushort> MaterialIndex = new List<ushort>();
        public List<CSMaterial> Materials = new List<CSMaterial>();

        public bool IsEmpty => Index.Count == 0;

        public int AddVertex(CSVertexCompressed vertex)
        {
            Vertices.Add(vertex);
            return Vertices.Count - 1;
        }

        /// <summary>
        /// Stores the material unless an equal one is stored already.
        /// </summary>
        public void SetCurrentMaterial(CSMaterial material)
        {
            if (!Materials.Any(m => m.CompareTo(material) == 0))
                Materials.Add(material);
        }
    }

    /// <summary>
    /// 16 numbers, row by row; a point maps as x' = x·m0 + y·m4 + z·m8 + m12, and the
    /// translation stands in elements 12 to 14.
    /// </summary>
    public class CSMatrixD
    {
        readonly double[] m = new double[16];

        public CSMatrixD(bool identity)
        {
            if (identity)
                SetToScaling(1, 1, 1);
        }

        public void Set(double[] values) => Array.Copy(values, m, 16);

        public void SetToScaling(double x, double y, double z)
        {
            Array.Clear(m, 0, 16);
            m[0] = x;
            m[5] = y;
            m[10] = z;
            m[15] = 1;
        }

        /// <summary>
        /// A * B applies B first, then A.
        /// </summary>
        public static CSMatrixD operator *(CSMatrixD a, CSMatrixD b)
        {
            var product = new CSMatrixD(false);
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int k = 0; k < 4; k++)
                        product.m[row * 4 + col] += b.m[row * 4 + k] * a.m[k * 4 + col];
            return product;
        }

        /// <summary>
        /// w = 1 maps a point, w = 0 a direction.
        /// </summary>
        internal double[] Transform(double x, double y, double z, double w) => new[]
        {
            x * m[0] + y * m[4] + z * m[8] + w * m[12],
            x * m[1] + y * m[5] + z * m[9] + w * m[13],
            x * m[2] + y * m[6] + z * m[10] + w * m[14]
        };
    }
}
