/*
 * Drives a suspension rig toward targets on the car model. Initialize stores the model and target,
 * finds the constraints, and calls Configure. Configure moves the axle transforms onto their
 * targets, spreads the hub mounts sideways from the axles, and builds one hub connector per wheel
 * that has suspension data. UpdateSuspension then runs each frame: it enables the constraints only
 * while the renderer is visible and updates the connectors once configuration is done.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CarModelSystem;
using CarModelSystem.Data;

namespace CarSuspensionSystem
{
	public class CarSuspensionRigging : MonoBehaviour
	{
		[SerializeField] SuspensionData[] m_suspensionDatas = null;
		[SerializeField] Transform m_frontAxisTransform = null;
		[SerializeField] Transform m_rearAxisTransform = null;

		[SerializeField] Renderer m_renderer = null;

		bool m_isConfigured;
		List<CarSuspensionHubConnector> m_hubConnectors;
		CarSuspensionConstraints m_constraints;
		bool m_lastIsVisible;

		CarModel m_carModel;
		CarSuspensionTarget m_target;

		public void Initialize(CarModel carModel, CarSuspensionTarget target)
		{
			m_isConfigured = false;
			m_hubConnectors = new List<CarSuspensionHubConnector>();
			m_carModel = carModel;
			m_target = target;
			// Passing true also finds constraints on inactive children.
			m_constraints = GetComponentInChildren<CarSuspensionConstraints>(true);
			Configure();
		}

		public void Configure()
		{
			m_hubConnectors.Clear();
			// The axles are positioned before the hubs are spread, because ChangeHubDistance
			// measures offsets from the axle transforms' current positions.
			SetAxisTargetPosition(CarWheelID.FrontAxle, m_target.frontAxisTarget);
			SetAxisTargetPosition(CarWheelID.RearAxle, m_target.rearAxisTarget);

			ChangeHubDistance(CarWheelID.FrontAxle, m_target.wheelDistance);
			ChangeHubDistance(CarWheelID.RearAxle, m_target.wheelDistance);

			// A wheel with no matching model entry passes a null hub target.
			InitHub(CarWheelID.FrontLeft, GetHubTarget(m_carModel, CarWheelID.FrontLeft), m_target.frontLeftDamperTarget);
			InitHub(CarWheelID.FrontRight, GetHubTarget(m_carModel, CarWheelID.FrontRight), m_target.frontRightDamperTarget);
			InitHub(CarWheelID.RearLeft, GetHubTarget(m_carModel, CarWheelID.RearLeft), m_target.rearLeftDamperTarget);
			InitHub(CarWheelID.RearRight, GetHubTarget(m_carModel, CarWheelID.RearRight), m_target.rearRightDamperTarget);

			m_isConfigured = true;
		}

		Transform GetHubTarget(CarModel carModel, CarWheelID wheelID)
		{
			CarWheelModel[] wheelModels = carModel.carWheels;
			for (int i = 0; i < wheelModels.Length; i++)
			{
				CarWheelModel m = wheelModels[i];
				if (wheelID == m.id)
				{
					return m.stubAxle;
				}
			}
			return null;
		}

		public void UpdateSuspension()
		{
			bool isVisible = m_renderer.isVisible;
			// m_lastIsVisible starts false, so the constraints' enabled state is left as it is
			// until the renderer first becomes visible.
			if (m_lastIsVisible != isVisible)
			{
				m_constraints.enabled = isVisible;
				m_lastIsVisible = isVisible;
			}

			if (m_isConfigured)
			{
				for (int i = 0, n = m_hubConnectors.Count; i < n; i++)
				{
					m_hubConnectors[i].Update();
				}
			}
		}

		public void InitHub(CarWheelID wheelIndex, Transform hubTarget, Transform damperTarget)
		{
			// Only the first data entry with this wheel ID is used. A wheel with none gets no
			// connector and its damper is not moved.
			SuspensionData suspensionData = m_suspensionDatas.FirstOrDefault(x => x.wheelID == wheelIndex);

			if (suspensionData != null)
			{
				m_hubConnectors.Add(new CarSuspensionHubConnector(suspensionData.hubTransform, hubTarget));
				suspensionData.damperTransform.position = damperTarget.position;
			}
		}

		public void ChangeHubDistance(CarWheelID axis, float wheelDistance)
		{
			// The front flag is tested first, so an ID with both axle bits set uses only the front
			// transform.
			if ((axis & CarWheelID.FrontAxle) != 0)
			{
				ChangeHubDistance(axis, m_frontAxisTransform, wheelDistance);
			}
			else if ((axis & CarWheelID.RearAxle) != 0)
			{
				ChangeHubDistance(axis, m_rearAxisTransform, wheelDistance);
			}
		}

		void ChangeHubDistance(CarWheelID axis, Transform axisTransform, float distance)
		{
			IEnumerable<SuspensionData> wheelDatas = m_suspensionDatas.Where(x => (x.wheelID & axis) != 0);
			foreach (SuspensionData d in wheelDatas)
			{
				// Each hub goes along the axle's right vector, positive for RightSide wheels and
				// negative for the rest. A distance of 0.8 puts the hubs 1.6 apart.
				Vector3 offset = axisTransform.right * distance * (((d.wheelID & CarWheelID.RightSide) != 0) ? +1 : -1);
				d.hubToSuspensionTransform.position = axisTransform.position + offset;
			}
		}

		public void SetAxisTargetPosition(CarWheelID axis, Transform target)
		{
			// Copies position only. An ID with neither axle bit set changes nothing.
			if ((axis & CarWheelID.FrontAxle) != 0)
			{
				m_frontAxisTransform.position = target.position;
			}
			else if ((axis & CarWheelID.RearAxle) != 0)
			{
				m_rearAxisTransform.position = target.position;
			}
		}
	}

}
