/*
 * Contracts between CarModel and its parts. A part is instantiated from a loaded asset and then
 * completed; in async mode, completion waits until every queued part is instantiated. Renderers
 * may be null, and mesh gathering skips such parts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CarModelSystem {
    public interface ICarPart : IDisposable {
        string assetName { get; set; }
        bool useModelRoot { get; set; }
        List<Renderer> renderers { get; }

        void Instantiate(GameObject reference, bool external);
        void Complete();
        void Reload();
    }

    public interface ICarPartUpdatable {
        void Update();
    }

    // The tire's material: handed in by the game.
    public interface ICarPartMaterial : IDisposable {
        void ApplyCustomize(CarWheelTirePart tire);
        void ApplyColor(CarWheelTirePart tire, CarPaintColor color, TireStickerIndex index);
    }

    public interface IMaterialPropertyBlockRecivier {
        void SetMaterialPropertyBlock(TypeID masterMaterialType, MaterialPropertyBlock propertyBlock);
    }
}
