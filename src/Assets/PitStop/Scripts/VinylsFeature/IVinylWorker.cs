/*
 * CarModel registers itself here when enabled and unregisters when disabled.
 */
using System;
using CarModelSystem;

namespace VinylSystem
{
    public interface IVinylWorker : IDisposable
    {
        void Update();
        void Register(CarModel carModel);
        void Unregister(CarModel carModel);
        void StartEditMode(CarModel carModel);
        void CompleteEditMode();
    }
}
