/*
 * Holds scene references that CarSuspensionRigging reads during Configure: one damper target per
 * wheel, the front and rear axle targets, and the hub offset applied to both axles.
 */
using UnityEngine;

namespace CarSuspensionSystem
{
	public class CarSuspensionTarget : MonoBehaviour
	{
		[Space] // Dampers
		[SerializeField] Transform m_frontLeftDamperTarget = null;
		[SerializeField] Transform m_frontRightDamperTarget = null;
		[SerializeField] Transform m_rearLeftDamperTarget = null;
		[SerializeField] Transform m_rearRightDamperTarget = null;

		[Space] // Axis
		[SerializeField] Transform m_frontAxisTarget = null;
		[SerializeField] Transform m_rearAxisTarget = null;
		/// <summary>
		/// Half the spacing between a pair of hubs, since each hub is placed this far from the axle
		/// centre on its own side.
		/// </summary>
		[SerializeField] float m_wheelDistance = 0.0f;

		public Transform frontLeftDamperTarget { get => m_frontLeftDamperTarget; }
		public Transform frontRightDamperTarget { get => m_frontRightDamperTarget; }
		public Transform rearLeftDamperTarget { get => m_rearLeftDamperTarget; }
		public Transform rearRightDamperTarget { get => m_rearRightDamperTarget; }
		public Transform frontAxisTarget { get => m_frontAxisTarget; }
		public Transform rearAxisTarget { get => m_rearAxisTarget; }
		/// <summary>
		/// The only writable value here. A change reaches the rig only when
		/// CarSuspensionRigging.Configure runs again.
		/// </summary>
		public float wheelDistance { get => m_wheelDistance; set => m_wheelDistance = value; }
	}
}
