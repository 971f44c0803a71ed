/*
 * Keeps a child mesh under the wheel hub that merges the tire mesh and the rim cap, both moved
 * into hub space, and drives its material with the wheel's spin. GenerateProxyMesh rebuilds the
 * geometry into one reused mesh through two reused lists. Update hides the renderer at low spin,
 * and otherwise passes the scaled angular velocity through a property block, without touching the
 * shared material.
 */
using System;
using System.Collections.Generic;
using CarModelSystem.Data;
using Unity.Mathematics;
using UnityEngine;

namespace CarModelSystem
{
    public class CarWheelMotionProxy : IDisposable
    {
        private readonly GameObject m_gameObject;
        private readonly MeshRenderer m_renderer;
        private readonly MaterialPropertyBlock m_propertyBlock;

        private readonly Mesh m_mesh;
        private List<Vector3> m_verticesCache = new(1024);
        private List<int> m_indicesCache = new(2048);

        public CarWheelMotionProxy(Transform parent, Material proxyMaterial)
        {
            m_gameObject = new GameObject("wheel_motion_proxy");
            m_gameObject.transform.SetParent(parent, false);

            m_mesh = new Mesh();
            var meshFilter = m_gameObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = m_mesh;

            m_renderer = m_gameObject.AddComponent<MeshRenderer>();
            m_renderer.sharedMaterial = proxyMaterial;

            m_propertyBlock = new MaterialPropertyBlock();
        }

        public void Update(Vector3 angularVelocity)
        {
            // Comparing squared lengths avoids a square root. With a minimum of 2, a spin of
            // length 1.5 gives 2.25 < 4, which hides the proxy.
            if (angularVelocity.sqrMagnitude < CarModelConfig.config.wheelMotionAngularVelocityMin * CarModelConfig.config.wheelMotionAngularVelocityMin)
            {
                m_renderer.enabled = false;
                return;
            }

            m_renderer.enabled = true;
            m_propertyBlock.SetVector(CarModelConfig.config.wheelAngularVelocityProperty, angularVelocity * CarModelConfig.config.wheelMotionAngularVelocityScale);
            m_renderer.SetPropertyBlock(m_propertyBlock);
        }

        public void GenerateProxyMesh(Mesh tireMesh, Matrix4x4 tireMatrix, Mesh capMesh, Matrix4x4 capMatrix, float offset)
        {
            // Every vertex is shifted along the hub's x axis by the side-dependent offset from the
            // wheel model.
            var offsetVector = Vector3.right * offset;

            tireMesh.GetVertices(m_verticesCache);
            // Only submesh 0 of the tire is used. Both lists are refilled here, not appended to.
            tireMesh.GetTriangles(m_indicesCache, 0);

            for (var i = 0; i < m_verticesCache.Count; ++i)
            {
                m_verticesCache[i] = tireMatrix.MultiplyPoint3x4(m_verticesCache[i]) + offsetVector;
            }

            // Cap indices are shifted by the tire vertex count so they address the cap vertices
            // appended after the tire's, e.g. with 500 tire vertices, cap index 0 becomes 500.
            var index = m_verticesCache.Count;

            var capIndices = capMesh.triangles;
            for (var i = 0; i < capIndices.Length; ++i)
            {
                capIndices[i] += index;
            }

            m_indicesCache.AddRange(capIndices);

            var vertices = capMesh.vertices;
            for (var i = 0; i < vertices.Length; ++i)
            {
                var v = capMatrix.MultiplyPoint3x4(vertices[i]) + offsetVector;
                m_verticesCache.Add(v);
            }

            // When the vertex count grows, vertices go in first so the new indices stay in range.
            // When it shrinks, triangles go in first so no index points past the shorter array,
            // and bounds are recalculated after the vertices change.
            if (m_verticesCache.Count >= m_mesh.vertexCount)
            {
                m_mesh.SetVertices(m_verticesCache);
                m_mesh.SetTriangles(m_indicesCache, 0, true); // 高速パス.
                return;
            }
            
            m_mesh.SetTriangles(m_indicesCache, 0);
            m_mesh.SetVertices(m_verticesCache);
            m_mesh.RecalculateBounds();
        }

        public void Dispose()
        {
            if (m_gameObject != null)
            {
                UnityEngine.Object.DestroyImmediate(m_gameObject);
            }

            if (m_mesh != null)
            {
                UnityEngine.Object.DestroyImmediate(m_mesh);
            }
        }
    }
}
