/*
 * Serializable per-wheel record that ties a CarWheelID to its damper, hub-to-suspension and hub
 * transforms.
 */
using System;
using CarModelSystem;
using UnityEngine;

namespace CarSuspensionSystem
{
    [Serializable]
    public class SuspensionData
    {
        public CarWheelID wheelID;
        public Transform damperTransform;
        public Transform hubToSuspensionTransform;
        public Transform hubTransform;
    }
}
