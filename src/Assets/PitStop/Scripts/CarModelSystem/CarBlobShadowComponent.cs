/*
 * Places a blob shadow object under a parent transform and fits it to the car's four wheels.
 * Instantiate clones the shadow prefab and keeps it hidden, and Complete shows it. Update
 * recomputes the shadow's local position, rotation and scale from the wheels' stub axles and radii
 * on each call. Dispose destroys the shadow.
 */
using System;
using System.Collections.Generic;
using CarModelSystem.Data;
using UnityEngine;

namespace CarModelSystem
{
	public class CarBlobShadowComponent : ICarPart, IDisposable, ICarPartUpdatable
	{
		/// <summary>
		/// Copied onto the shadow's local rotation by every Update call, so a change takes effect
		/// on the next call.
		/// </summary>
		public Quaternion localRotation = Quaternion.identity;
		private readonly Transform m_parent;
		private readonly CarWheelModel[] m_wheelArray;
		private GameObject m_blobShadow;

		public GameObject blobShadow { get => m_blobShadow; }

		public List<Renderer> renderers => null;

		public string assetName { get; set; }

		public bool useModelRoot { get; set; }

		public CarBlobShadowComponent(Transform parent, CarWheelModel[] wheelArray)
		{
			m_parent = parent;
			m_wheelArray = wheelArray;
		}

		public void Dispose()
		{
			if (m_blobShadow != null)
			{
				UnityEngine.Object.Destroy(m_blobShadow);
			}
		}

		public void Instantiate(GameObject reference, bool external)
		{
			if (m_blobShadow != null)
			{
				UnityEngine.Object.Destroy(m_blobShadow);
			}
			// The clone keeps its prefab-local pose under m_parent because worldPositionStays is
			// false. Any previous shadow is destroyed first, so only one clone is referenced at a
			// time.
			m_blobShadow = UnityEngine.Object.Instantiate<GameObject>(reference, m_parent, false);
			m_blobShadow.SetActive(false);
		}

		public void Complete()
		{
			if (m_blobShadow != null)
			{
				m_blobShadow.SetActive(true);
			}
		}

		public void Reload()
		{
		}

		public void Update()
		{
			if (m_blobShadow != null)
			{
				// Reads entries 0 to 3 as front-left, front-right, rear-left and rear-right, so
				// the wheel array needs at least four entries.
				Vector3 frontLeftPosition = m_wheelArray[0].stubAxle.localPosition;
				Vector3 frontRightPosition = m_wheelArray[1].stubAxle.localPosition;
				Vector3 rearLeftPosition = m_wheelArray[2].stubAxle.localPosition;
				Vector3 rearRightPosition = m_wheelArray[3].stubAxle.localPosition;

				float positionX = (frontLeftPosition.x + frontRightPosition.x) * 0.5F;
				float positionY = (frontLeftPosition.y + frontRightPosition.y + rearLeftPosition.y + rearRightPosition.y) * 0.25F;
				float positionZ = (frontLeftPosition.z + rearLeftPosition.z) * 0.5F;

				// The width uses the narrower of the front and rear tracks. For example, front x
				// of -0.8 and 0.8 with rear x of -0.75 and 0.75 gives min(1.6, 1.5) = 1.5 before
				// the config factor.
				float scaleX = Mathf.Min(frontRightPosition.x - frontLeftPosition.x, rearRightPosition.x - rearLeftPosition.x) * CarModelConfig.InvBlobShadowScaleX;
				float scaleZ = (frontLeftPosition.z - rearLeftPosition.z) * CarModelConfig.InvBlobShadowScaleY;
				float scaleY = m_wheelArray[0].totalRadius + m_wheelArray[1].totalRadius + m_wheelArray[2].totalRadius + m_wheelArray[3].totalRadius;
				// Half the sum of four radii is twice the mean radius. With four wheels of 0.3
				// this gives 0.6.
				scaleY *= 0.5F;

				positionX += CarModelConfig.BlobShadowPositionX * scaleX;
				positionZ += CarModelConfig.BlobShadowPositionY * scaleZ;

				Transform xform = m_blobShadow.transform;
				xform.localPosition = new Vector3(positionX, positionY, positionZ);
				xform.localRotation = localRotation;
				xform.localScale = new Vector3(scaleX, scaleY, scaleZ);
			}
		}
	}
}
