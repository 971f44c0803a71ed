/*
 * Builds a tire mesh fitted to a given rim and tire size by radially blending scale factors over a
 * reference mesh, and mirrors it for right-side tires. Also provides extension methods that write
 * a float either into one component of a vector property or as a plain float.
 */
using System.Collections.Generic;
using CarModelSystem.Data;
using UnityEngine;

namespace CarModelSystem
{
	public static class CarMeshUtility
	{
		/// <summary>
		/// Shared buffers that GetVertices and GetNormals refill on each call and that are cleared
		/// before the method returns.
		/// </summary>
		public static readonly List<Vector3> VerticesPool = new List<Vector3>();
		public static readonly List<Vector3> NormalsPool = new List<Vector3>();

		public static Mesh CreateFittedTireMesh(
			Mesh refMesh,
			float rimDiameter,
			float rimWidth,
			float tireWidth,
			float tireHeight,
			bool isRightTire)
		{
			refMesh.GetVertices(VerticesPool);
			refMesh.GetNormals(NormalsPool);
			var vertices = VerticesPool;
			var normals = NormalsPool;
			int vertexCount = vertices.Count;
			// Zeroing x measures each vertex's radius in the YZ plane, so x is treated as the axle
			// direction.
			Vector3 scaleMask = new Vector3(0, 1, 1);
			// The default sidewall adds tireHeight percent of tireWidth divided by 1000 to the rim
			// radius.
			float defaultRimRadius = CarModelConfig.DefaultRimDiameter * CarModelConfig.Inch2Unit * 0.5f;
			float defaultOuterRadius = defaultRimRadius +
				CarModelConfig.DefaultTireHeight / 100f * CarModelConfig.DefaultTireWidth / 1000f;

			float scaleY = rimDiameter / CarModelConfig.DefaultRimDiameter;
			float scaleZ = rimWidth / CarModelConfig.DefaultRimWidth;
			float scaleX = tireWidth / CarModelConfig.DefaultTireWidth;

			// Dividing by 50 doubles the sidewall, so this and defaultYZ_Radius are full
			// diameters, and YZ_Scale is the ratio of new to default overall diameter.
			float outerRadius = rimDiameter * CarModelConfig.Inch2Unit + (tireHeight / 50f) * tireWidth / 1000f;
			float defaultYZ_Radius = CarModelConfig.DefaultRimDiameter * CarModelConfig.Inch2Unit +
				(CarModelConfig.DefaultTireHeight / 50f) * CarModelConfig.DefaultTireWidth / 1000f;
			float YZ_Scale = outerRadius / defaultYZ_Radius;

			for (int i = 0; i < vertexCount; i++)
			{
				Vector3 vertex = vertices[i];
				Vector3 normal = normals[i];
				Vector3 scaledVertex = Vector3.Scale(vertex, scaleMask);
				float radius = scaledVertex.magnitude;
				float t = (radius - defaultRimRadius) / (defaultOuterRadius - defaultRimRadius);
				t = Mathf.Clamp01(t);
				// The square root pushes the blend toward the tread, so t = 0.25 becomes 0.5.
				// Vertices at or inside the default rim radius use the rim scales, and those at
				// the outer radius use the tire width and diameter scales.
				t = Mathf.Sqrt(t);
				float X_Scale = Mathf.LerpUnclamped(scaleZ, scaleX, t);
				float YZ_UniformScale = Mathf.LerpUnclamped(scaleY, YZ_Scale, t);

				vertex.x *= X_Scale;
				vertex.y *= YZ_UniformScale;
				vertex.z *= YZ_UniformScale;

				if (isRightTire)
				{
					// Mirroring z flips handedness. The triangle winding swap below keeps faces
					// pointing outward.
					vertex.z *= -1;
					normal.z *= -1;
				}

				vertices[i] = vertex;
				normals[i] = normal.normalized;
			}

			Mesh m = new Mesh();
			m.name = refMesh.name;
			m.SetVertices(VerticesPool);
			m.SetNormals(normals);
			var triangles = refMesh.triangles;
			if (isRightTire)
			{
				for (int i = 0; i + 2 < triangles.Length; i += 3)
				{
					(triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
				}
			}
			m.triangles = triangles;
			m.uv = refMesh.uv;
			m.RecalculateBounds();
			m.RecalculateTangents();
			VerticesPool.Clear();
			NormalsPool.Clear();
			return m;
		}

		public static void SetFloatProperty(this Material material, MaterialFloatProperty property, float value)
		{
			// Writes one component (0 to 3, where 2 means z) when the material has the property.
			// Any other index, or a missing property, falls back to SetFloat.
			if (property.componentIndex >= 0 &&
				property.componentIndex < 4 &&
				material.HasProperty((MaterialProperty)property))
			{
				Vector4 v = material.GetVector((MaterialProperty)property);
				v[property.componentIndex] = value;
				material.SetVector((MaterialProperty)property, v);
			}
			else
			{
				material.SetFloat((MaterialProperty)property, value);
			}
		}

		public static void SetFloatProperty(this MaterialPropertyBlock material, MaterialFloatProperty property, float value)
		{
			// Unlike the Material overload, there is no HasProperty check, so a valid
			// componentIndex always takes the vector path.
			if (property.componentIndex >= 0 && property.componentIndex < 4)
			{
				Vector4 v = material.GetVector((MaterialProperty)property);
				v[property.componentIndex] = value;
				material.SetVector((MaterialProperty)property, v);
			}
			else
			{
				material.SetFloat((MaterialProperty)property, value);
			}
		}
	}
}
