/*
 * Bridges a car body part to its suspension rig. On initialization it finds the
 * CarSuspensionTarget under the car model's parent and passes it, with the car model, to the
 * CarSuspensionRigging on the part's game object. Each Update then forwards to UpdateSuspension.
 */
using System;
using CarModelSystem;
using UnityEngine;

namespace CarSuspensionSystem
{
    public class CarSuspensionComponent : CarBodyPart, ICarPartUpdatable
    {
        CarSuspensionRigging m_carSuspensionRigging;

        public CarSuspensionComponent(CarModel carModel, MasterMaterials masterMaterials, TypeID typeID, Action<TypeID> onInstanceChanged, int layer)
            : base(carModel, masterMaterials, typeID, onInstanceChanged, layer)
        {
        }

        protected override void Initialize(GameObject gameObject)
        {
            // Searches every child of the car model's parent, so the target can sit beside the
            // model rather than inside it.
            var carSuspensionTarget = carModel.transform.parent.GetComponentInChildren<CarSuspensionTarget>();
            m_carSuspensionRigging = gameObject.GetComponent<CarSuspensionRigging>();
            m_carSuspensionRigging.Initialize(carModel, carSuspensionTarget);
        }

        public void Update()
        {
            // The rigging stays null until Initialize has run, so earlier updates do nothing.
            if (m_carSuspensionRigging != null)
            {
                m_carSuspensionRigging.UpdateSuspension();
            }
        }
    }
}
