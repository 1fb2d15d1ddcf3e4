/*
 * Collects the triangles of model items as a shared point list and a flat triangle index list,
 * with vertices moved into world space and scaled by DimMultiplicator. Build finds the item's
 * fragments the same way as the mesh builder and loads each fragment's local-to-world matrix into
 * m_mat. It then has the fragment stream its primitives into Triangle. Triangle transforms each
 * corner, adds corners not yet in LandPoints and appends their three indices to LandSurfaces.
 * Results build up across Build calls until Clear replaces both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System.Windows;
using ComApi = Autodesk.Navisworks.Api.ComApi.ComApiBridge;
using ModelStudio.Graphics3D;

namespace NavisToCadLib
{
    class LandSurfaceGeomBuilder : InwSimplePrimitivesCB
    {
        InwLTransform3f m_CurrentTransformMatrix;
        /// <summary>
        /// Applied to each vertex after the world transform, so coordinates and translation are
        /// scaled together.
        /// </summary>
        public float DimMultiplicator { get; set; } = 1f;
      
        /// <summary>
        /// Distinct points found so far; duplicate detection relies on CSVector3 equality through
        /// Contains and IndexOf.
        /// </summary>
        public List<CSVector3> LandPoints;
        /// <summary>
        /// Three indices into LandPoints per triangle, in corner order.
        /// </summary>
        public List<int> LandSurfaces;
        double[] m_mat;
        Autodesk.Navisworks.Api.Color m_Color;
        /// <summary>
        /// Packed RRGGBB of the item's original colour, rewritten by every Triangle call, so after
        /// Build it holds the value from the last triangle.
        /// </summary>
        public int Color;
        
        

        public LandSurfaceGeomBuilder()
        {
            LandPoints = new List<CSVector3>();
            LandSurfaces = new List<int>();
        }

        /// <summary>
        /// Does not clear LandPoints or LandSurfaces, so calling it for several items builds one
        /// joint point and index set.
        /// </summary>
        public void Build(ModelItem modelItem)
        {
            // Convert model item collection to Com collection
            var modelCollection = new ModelItemCollection();
            modelCollection.Add(modelItem);
            var oSel = ComApi.ToInwOpSelection(modelCollection);
            m_Color = modelItem.Geometry.OriginalColor;
            // For each path retrieve fragments
            foreach (InwOaPath3 path1 in oSel.Paths())
            {
                var paths2 = path1.Fragments();

                var fragList = from InwOaFragment3 x in paths2
                               where IsFragmentOnPath(path1, x)
                               select x;
                             

                foreach (InwOaFragment3 oFragment in fragList.ToList())
                {

                    m_CurrentTransformMatrix = oFragment.GetLocalToWorldMatrix();
                    Array matrix = (Array)m_CurrentTransformMatrix.Matrix;
                    // Must be set before GenerateSimplePrimitives, since Triangle reads m_mat for
                    // every corner.
                    this.m_mat = matrix.Cast<double>().ToArray();
                    oFragment.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, this);
                }
            }

            
        }

        #region Helper Methods

        /// <summary>
        /// Same comparison as in GeometryObjectBuilder: mismatched length or bounds, or any
        /// differing integer at an index checked, returns false.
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
        /// Only triangles contribute to the surface.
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


        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {

            CSVector3 Vertex1 = new CSVector3();
            CSVector3 Vertex2 = new CSVector3();
            CSVector3 Vertex3 = new CSVector3();

            Array varr = (Array)v1.coord;
            Vertex1.x = (float)varr.GetValue(1);
            Vertex1.y = (float)varr.GetValue(2);
            Vertex1.z = (float)varr.GetValue(3);

            // A corner (1, 0, 0) with an identity rotation and translation (10, 0, 0) becomes (11,
            // 0, 0), and a multiplicator of 1000 then gives (11000, 0, 0).
            Vertex1 = TransformVertex(m_CurrentTransformMatrix, Vertex1, 1);

            Vertex1.x *= DimMultiplicator;
            Vertex1.y *= DimMultiplicator;
            Vertex1.z *= DimMultiplicator;


            Array varr2 = (Array)v2.coord;
            Vertex2.x = (float)varr2.GetValue(1);
            Vertex2.y = (float)varr2.GetValue(2);
            Vertex2.z = (float)varr2.GetValue(3);

            Vertex2 = TransformVertex(m_CurrentTransformMatrix, Vertex2, 1);

            Vertex2.x *= DimMultiplicator;
            Vertex2.y *= DimMultiplicator;
            Vertex2.z *= DimMultiplicator;

            Array varr3 = (Array)v3.coord;
            Vertex3.x = (float)varr3.GetValue(1);
            Vertex3.y = (float)varr3.GetValue(2);
            Vertex3.z = (float)varr3.GetValue(3);

            Vertex3 = TransformVertex(m_CurrentTransformMatrix, Vertex3, 1);

            Vertex3.x *= DimMultiplicator;
            Vertex3.y *= DimMultiplicator;
            Vertex3.z *= DimMultiplicator;

            // A corner already in the list is reused, so triangles sharing a corner share an
            // index.
            if (!LandPoints.Contains(Vertex1))
            {
                LandPoints.Add(Vertex1);
            }
            if (!LandPoints.Contains(Vertex2))
            {
                LandPoints.Add(Vertex2);
            }
            if (!LandPoints.Contains(Vertex3))
            {
                LandPoints.Add(Vertex3);
            }
            // IndexOf returns the first equal point, which is either the one just added or the
            // earlier copy.
            LandSurfaces.Add(LandPoints.IndexOf(Vertex1));
            LandSurfaces.Add(LandPoints.IndexOf(Vertex2));
            LandSurfaces.Add(LandPoints.IndexOf(Vertex3));
            byte R, G, B;
            R = (byte)(m_Color.R * 255);
            G = (byte)(m_Color.G * 255);
            B = (byte)(m_Color.B * 255);

            // With R 255, G 128 and B 0 this gives 255*65536 + 128*256 = 16744448.
            Color = (R << 16) + (G << 8) + B;
      }

        /// <summary>
        /// Same row-vector product as in GeometryObjectBuilder, reading m_mat rather than trMat.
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

        #endregion


        /// <summary>
        /// Replaces both lists with empty ones so the next Build starts a new surface; Color keeps
        /// its last value.
        /// </summary>
        public void Clear()
        {
            LandPoints = new List<CSVector3>();
            LandSurfaces = new List<int>();
        }
    }
}
