/*
 * Fades four light groups between off and on over per-group durations and can blink each group a
 * set number of times. Update advances each group's timer and publishes the four normalized levels
 * as one vector for the "lights" type through onChanged, but only when a timer moved.
 */
using System;
using UnityEngine;

namespace CarModelSystem
{
	public class CarLightsController
	{
		public Action<TypeID, MaterialVectorSetupData> onChanged;

		static TypeID m_lightType = new TypeID("lights");
		/// <summary>
		/// Static and shared by every controller, so each listener receives the same instance with
		/// its values overwritten on every change.
		/// </summary>
		static MaterialVectorSetupData m_materialVectorSetupData = new MaterialVectorSetupData(Vector4.zero);

		/// <summary>
		/// Each array has one slot per light group, indexed by casting CarLightGroup to int, so
		/// group values must lie in 0 to 3.
		/// </summary>
		readonly int[] m_blinkCounters = new int[4];
		readonly bool[] m_states = new bool[4];
		readonly float[] m_timers = new float[4];
		readonly float[] m_durations = new float[4];
		readonly float[] m_normalizedTimers = new float[4];

		public void SetDuration(float duration, CarLightGroup group)
		{
			m_durations[(int)group] = duration;
		}

		public void Blink(int count, CarLightGroup group)
		{
			m_blinkCounters[(int)group] = count;
		}

		public void SetState(bool enabled, CarLightGroup group, bool resetTimer = false)
		{
			m_states[(int)group] = enabled;
			m_blinkCounters[(int)group] = 0;
			if (resetTimer)
			{
				// A reset starts the fade from its far end: enabling sets the timer to 0 to fade
				// up, and disabling sets it to the full duration to fade down.
				m_timers[(int)group] = (enabled ? 0.0f : m_durations[(int)group]);
			}
		}

		public void Update()
		{
			float dt = Time.deltaTime;
			bool shouldProcess = false;
			for (int i = 0; i < 4; i++)
			{
				// A blink starts only when the group is off and fully faded out, so each blink is
				// a complete fade up followed by a complete fade down.
				if (m_blinkCounters[i] > 0 && !m_states[i] && m_normalizedTimers[i] == 0.0F)
				{
					m_states[i] = true;
				}
				bool timeChanged = false;
				if (m_states[i] && m_timers[i] < m_durations[i])
				{
					m_timers[i] += dt;
					timeChanged = true;
				}
				else if (!m_states[i] && m_timers[i] > 0.0F)
				{
					m_timers[i] -= dt;
					timeChanged = true;
				}
				if (timeChanged)
				{
					// The timer overshoots the duration by up to one frame, and the clamp turns
					// this into exactly 1. For example, with a duration of 0.5 and dt of 0.12, the
					// timer reaches 0.6 on the fifth step and clamps to 1, which the blink check
					// below tests for.
					m_normalizedTimers[i] = Mathf.Clamp01(m_timers[i] / m_durations[i]);
					shouldProcess = true;
				}
				if (m_blinkCounters[i] > 0 && m_states[i] && m_normalizedTimers[i] == 1.0F)
				{
					m_blinkCounters[i]--;
					m_states[i] = false;
				}
			}
			if (shouldProcess)
			{
				m_materialVectorSetupData.value.x = m_normalizedTimers[0];
				m_materialVectorSetupData.value.y = m_normalizedTimers[1];
				m_materialVectorSetupData.value.z = m_normalizedTimers[2];
				m_materialVectorSetupData.value.w = m_normalizedTimers[3];
				onChanged?.Invoke(m_lightType, m_materialVectorSetupData);
			}
		}
	}
}
