/*
 * Serialized config entries that describe the master materials, the loadable part types, and how
 * part materials are matched to master materials.
 */
using System;
using UnityEngine;

namespace CarModelSystem.Data {
    [Serializable]
    public class MasterMaterialDefinition {
        [Flags]
        public enum Ability {
            /// <summary>
            /// These are bit values, so one material can combine abilities; for example,
            /// PrimaryColor | Livery is 33.
            /// </summary>
            PrimaryColor = 1,
            SecondaryColor = 2,
            ThirdColor = 4,
            PaintType = 8,
            Glass = 16,
            Livery = 32,
            Lights = 64,
        }

        public string type;
        public Material material;
        public Ability ability;
    }

    [Serializable]
    public class PartDefinition {
        /// <summary>
        /// The order matters: CarModel treats values before WheelTire as one part per car and the
        /// rest as one part per wheel.
        /// </summary>
        public enum BehaviourType {
            Body,
            Suspension,
            BlobShadow,
            WheelTire,
            WheelRim,
            WheelBrakeRotor,
            WheelBrakeCaliper,
        }

        public string type;
        /// <summary>
        /// A string.Format pattern; CarModel puts the asset name in place of {0}.
        /// </summary>
        public string locationFormat;
        public BehaviourType behaviourType;
        /// <summary>
        /// CarModel copies this onto every part of the type before loading it.
        /// </summary>
        public bool useModelRoot;
    }

    [Serializable]
    public class PartMaterialDefinition {
        public enum MatchMethod {
            Equals,
            Contains,
            StartWith,
            EndWith,
        }

        public string namePattern;
        public MatchMethod matchMethod;
        public bool useMaterialName;
        public string masterMaterialType;
        public int maxLodLevel;
        public bool noShadows;
    }
}
