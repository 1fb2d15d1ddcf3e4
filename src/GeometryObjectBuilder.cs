/*
 * Turns the triangles of one model item into meshes, each paired with a transform matrix. Build
 * wraps the item in a COM selection and walks each path's fragments that lie on that path. For
 * each fragment it loads the local-to-world matrix into m_mat, then asks the fragment to stream
 * its primitives back into this object. Triangle is the only callback that records anything: it
 * appends vertices, indices and a colour material to the current Mesh. Build stores a non-empty
 * Mesh in MeshList with its matrix, and vertices stay in fragment coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using ComApi = Autodesk.Navisworks.Api.ComApi.ComApiBridge;
using ModelStudio.Graphics3D;

namespace NavisToCadLib
{
    class GeometryObjectBuilder : InwSimplePrimitivesCB
    {
        InwLTransform3f m_CurrentTransformMatrix;
        CSMesh Mesh { get; set; }
        /// <summary>
        /// Static, so every instance shares one scaling matrix; the constructor and each stored
        /// mesh in Build overwrite it with a uniform scale by DimMultiplicator.
        /// </summary>
        static CSMatrixD m_DimScaleMatr;
        CSMatrixD m_MeshTransform;
        /// <summary>
        /// Filled by Build, mapping each non-empty fragment mesh to its scaled local-to-world
        /// matrix; Build replaces the dictionary on every call, so it only holds the last item's
        /// meshes.
        /// </summary>
        public Dictionary<CSMesh, CSMatrixD> MeshList { get; set; }
        /// <summary>
        /// Unit multiplier applied both to the translation entries of each fragment matrix and to
        /// the overall scale; it must be set before Build.
        /// </summary>
        public float DimMultiplicator { get; set; } = 1f;
        /// <summary>
        /// Sixteen entries of the current fragment's local-to-world matrix, with the translation in
        /// entries 12 to 14 as TransformVertex reads them.
        /// </summary>
        double[] m_mat;

        /// <summary>
        /// Taken from the item in Build and read by every Triangle callback to build the material
        /// colour and alpha.
        /// </summary>
        Autodesk.Navisworks.Api.Color m_Color;
        double m_Transparancy;

        public GeometryObjectBuilder()
        {
            // DimMultiplicator still holds its default 1 (millimetres) here; Build sets this
            // scaling matrix again from the multiplier for the model's units.
            m_DimScaleMatr = new CSMatrixD(true);
            m_DimScaleMatr.SetToScaling(this.DimMultiplicator, this.DimMultiplicator, this.DimMultiplicator);
        }

        public void Build(ModelItem modelItem)
        {
            MeshList = new Dictionary<CSMesh, CSMatrixD>();
            m_mat = new double[16];
            // Convert model item collection to Com collection
            var modelCollection = new ModelItemCollection();
            modelCollection.Add(modelItem);
            // Converts to the COM selection, whose paths give access to fragments and their
            // primitive streams.
            var oSel = ComApi.ToInwOpSelection(modelCollection);

            m_Color = modelItem.Geometry.OriginalColor;
            m_Transparancy = modelItem.Geometry.OriginalTransparency;
            // For each path retrieve fragments
            foreach (InwOaPath3 path1 in oSel.Paths())
            {
                var paths2 = path1.Fragments();

                // Keeps only fragments whose own path array matches path1, as compared by
                // IsFragmentOnPath.
                var fragList = from InwOaFragment3 x in paths2
                               where IsFragmentOnPath(path1, x)
                               select x;

                foreach (InwOaFragment3 oFragment in fragList.ToList())
                {
                    // A new mesh for each fragment, so each fragment yields its own MeshList
                    // entry.
                    Mesh = new CSMesh();
                    m_CurrentTransformMatrix = oFragment.GetLocalToWorldMatrix();
                    Array matrix = (Array)m_CurrentTransformMatrix.Matrix;
                    // Copies the COM matrix into a managed array of 16 doubles.
                    this.m_mat = matrix.Cast<double>().ToArray();
                    // Scales only the translation entries; an offset of 2.5 with DimMultiplicator
                    // 1000 becomes 2500.
                    this.m_mat[12] *= DimMultiplicator;
                    this.m_mat[13] *= DimMultiplicator;
                    this.m_mat[14] *= DimMultiplicator;
                    // Calls back into Triangle, Line, Point and SnapPoint of this object for each
                    // primitive, with normals requested; Mesh and m_mat must be set before this
                    // call.
                    oFragment.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, this);
                    // Fragments that produced no triangles are dropped, as only Triangle adds to
                    // the mesh.
                    if (!Mesh.IsEmpty)
                    {
                        // Reset from the current DimMultiplicator, because the constructor built
                        // this matrix from the default 1.
                        m_DimScaleMatr.SetToScaling(this.DimMultiplicator, this.DimMultiplicator, this.DimMultiplicator);

                        m_MeshTransform = new CSMatrixD(true);
                        m_MeshTransform.Set(m_mat);
                        // Combines the fragment matrix with the uniform scale; each mesh gets its
                        // own new matrix object, so later fragments don't alter stored ones.
                        m_MeshTransform *= m_DimScaleMatr;

                        MeshList.Add(Mesh, m_MeshTransform);
                    }
                }
            }
        }

        #region Helper Methods

        /// <summary>
        /// Returns true when both path arrays have the same length and bounds and the same integer
        /// at each index checked; any difference in length or bounds returns false at once.
        /// </summary>
        static bool IsFragmentOnPath(InwOaPath3 path, InwOaFragment3 fragment)
        {
            var arrayFrag = (Array)fragment.path.ArrayData;
            var arrayPath = (Array)path.ArrayData;

            if (arrayFrag.GetLength(0) == arrayPath.GetLength(0) &&
                arrayFrag.GetLowerBound(0) == arrayPath.GetLowerBound(0) &&
                arrayFrag.GetUpperBound(0) == arrayPath.GetUpperBound(0))
            {
                for (var i = arrayFrag.GetLowerBound(0); i <= arrayFrag.GetLength(0); i++)
                {
                    if ((int)arrayFrag.GetValue(i) != (int)arrayPath.GetValue(i))
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        #endregion

        #region Implementation of InwSimplePrimitivesCB

        /// <summary>
        /// Lines, points and snap points are ignored; only triangles reach the mesh.
        /// </summary>
        public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
        {
        }
        public void Point(InwSimpleVertex v1)
        {

        }


        public void SnapPoint(InwSimpleVertex v1)
        {

        }

        /// <summary>
        /// Multiplies Vertex by m_mat as a row vector, x' = x*m0 + y*m4 + z*m8 + w*m12 and likewise
        /// for y and z; w = 1 applies the translation, w = 0 leaves it out, and trMat is not read.
        /// </summary>
        CSVector3 TransformVertex(InwLTransform3f trMat, CSVector3 Vertex, int w)
        {
            CSVector3 tVertex = new CSVector3();

            tVertex.x = Vertex.x * (float)this.m_mat[0] +
                    Vertex.y * (float)this.m_mat[4] +
                    Vertex.z * (float)this.m_mat[8] +
                    (float)this.m_mat[12] * w;
            tVertex.y = Vertex.x * (float)this.m_mat[1] +
                        Vertex.y * (float)this.m_mat[5] +
                        Vertex.z * (float)this.m_mat[9] +
                        (float)this.m_mat[13] * w;
            tVertex.z = Vertex.x * (float)this.m_mat[2] +
                        Vertex.y * (float)this.m_mat[6] +
                        Vertex.z * (float)this.m_mat[10] +
                        (float)this.m_mat[14] * w;

            return tVertex;
        }

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            CSVector3 Vertex1 = new CSVector3();
            CSVector3 Vertex2 = new CSVector3();
            CSVector3 Vertex3 = new CSVector3();

            CSVector3 Norm1 = new CSVector3();
            CSVector3 Norm2 = new CSVector3();
            CSVector3 Norm3 = new CSVector3();

            // Coordinates and normals are read from the COM arrays at indices 1, 2 and 3 for x, y
            // and z.
            Array varr = (Array)v1.coord;
            Vertex1.x = (float)varr.GetValue(1);
            Vertex1.y = (float)varr.GetValue(2);
            Vertex1.z = (float)varr.GetValue(3);

            Norm1.x = (float)((Array)v1.normal).GetValue(1); Norm1.y = (float)((Array)v1.normal).GetValue(2);
            Norm1.z = (float)((Array)v1.normal).GetValue(3);

            Array varr2 = (Array)v2.coord;
            Vertex2.x = (float)varr2.GetValue(1);
            Vertex2.y = (float)varr2.GetValue(2);
            Vertex2.z = (float)varr2.GetValue(3);

            Norm2.x = (float)((Array)v2.normal).GetValue(1);
            Norm2.y = (float)((Array)v2.normal).GetValue(2);
            Norm2.z = (float)((Array)v2.normal).GetValue(3);

            Array varr3 = (Array)v3.coord;
            Vertex3.x = (float)varr3.GetValue(1);
            Vertex3.y = (float)varr3.GetValue(2);
            Vertex3.z = (float)varr3.GetValue(3);

            Norm3.x = (float)((Array)v3.normal).GetValue(1);
            Norm3.y = (float)((Array)v3.normal).GetValue(2);
            Norm3.z = (float)((Array)v3.normal).GetValue(3);
            byte A, R, G, B;
            // Any transparency halves the alpha on top of the opacity: transparency 0 gives A =
            // 255, while 0.4 gives 0.5 * 0.6 * 255 = 76.5, stored as 76.
            float k = 1f;
            if (m_Transparancy > 0)
            {
                k = 0.5f;
            }
            A = (byte)((k * (1 - m_Transparancy)) * 255);
            // Colour channels are fractions turned into bytes by truncation, so 0.5 gives 127.
            R = (byte)(m_Color.R * 255);
            G = (byte)(m_Color.G * 255);
            B = (byte)(m_Color.B * 255);

            CSMaterial mat = new CSMaterial(R, G, B, A);
            // A new but equal material is set on every triangle; the material index below is found
            // by matching with CompareTo.
            Mesh.SetCurrentMaterial(mat);

            int VertIndex1, VertIndex2, VertIndex3;
            // Vertices are added in the order 3, 2, 1, and their indices are first listed in that
            // order.
            VertIndex3 = Mesh.AddVertex(new CSVertexCompressed(Vertex3, Norm3));
            VertIndex2 = Mesh.AddVertex(new CSVertexCompressed(Vertex2, Norm2));
            VertIndex1 = Mesh.AddVertex(new CSVertexCompressed(Vertex1, Norm1));

            Mesh.Index.Add(VertIndex3);
            Mesh.Index.Add(VertIndex2);
            Mesh.Index.Add(VertIndex1);
            
            // One material index per triangle, taken as the first material equal to mat.
            Mesh.MaterialIndex.Add((ushort)Mesh.Materials.FindIndex(m => m.CompareTo(mat) == 0));

            // The same triangle is added again in the reverse order 1, 2, 3, so the face appears
            // with both windings and each callback yields two triangles.
            Mesh.Index.Add(VertIndex1);
            Mesh.Index.Add(VertIndex2);
            Mesh.Index.Add(VertIndex3);

            Mesh.MaterialIndex.Add((ushort)Mesh.Materials.FindIndex(m => m.CompareTo(mat) == 0));
        }

        #endregion

    }
}
