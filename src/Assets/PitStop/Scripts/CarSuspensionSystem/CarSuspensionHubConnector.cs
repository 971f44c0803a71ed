/*
 * Pins one transform to another: each Update call copies the source's world position and rotation
 * onto the destination in one SetPositionAndRotation call and leaves scale as it is.
 */
using UnityEngine;

namespace CarSuspensionSystem
{
    public class CarSuspensionHubConnector
    {
        readonly Transform m_destinationTransform;
        readonly Transform m_sourceTransform;
        
        public CarSuspensionHubConnector(Transform destinationTransform, Transform sourceTransform)
        {
            m_destinationTransform = destinationTransform;
            m_sourceTransform = sourceTransform;
        }

        public void Update()
        {
            m_destinationTransform.SetPositionAndRotation(m_sourceTransform.position, m_sourceTransform.rotation);            
        }
    }
}
