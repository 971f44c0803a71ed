/*
 * Owns the instantiated body meshes for one part type and double-buffers them, so a new model can
 * load while the old one stays visible. Instantiate builds clones into the intermediate set and
 * hides them, Complete destroys the live set and swaps the two sets, and Reload rebuilds whichever
 * set is current from the last prefab. While a load is pending, renderers and
 * SetMaterialPropertyBlock act on the intermediate set. Building a set assigns the layer, master
 * materials, property-block receivers, LOD pointers and CarComponentRoot markers.
 */
using System;
using System.Collections.Generic;
using CarModelSystem.Data;
using UnityEngine;

namespace CarModelSystem
{
	public class CarBodyPart : ICarPart, IDisposable, IMaterialPropertyBlockRecivier
	{
		/// <summary>
		/// Holds one buffer's clones, their renderers and their property-block receivers. Cleanup
		/// empties a buffer but keeps the instance so it can be reused.
		/// </summary>
		private class BodyObjects
		{
			public GameObject[] objectArray;
			public List<Renderer> rendererList;
			public HashSet<MaterialPropertyBlockRecivier> materialRecivierList;
		}

		public string assetName { get; set; } = string.Empty;

		public bool useModelRoot { get; set; }
		
		protected readonly CarModel carModel;
		public TypeID typeID { get; }
		public MasterMaterials materials { get; }
		public List<Renderer> renderers { get => GetObjects().rendererList; }
		private readonly Action<TypeID> m_onInstanceChanged;
		private readonly int m_layer;
		private GameObject m_reference;
		private BodyObjects m_intermediateObjects;
		private BodyObjects m_instanceObjects;
		private bool m_intermediateState = false;
		private bool m_external;

		public CarBodyPart(CarModel carModel, MasterMaterials masterMaterials, TypeID typeID, Action<TypeID> onInstanceChanged, int layer)
		{
			this.carModel = carModel;
			this.m_layer = layer;
			// The part keeps its own MasterMaterials built from the shared ones. TryGetBlock
			// supplies the blocks applied to newly built renderers.
			this.materials = new MasterMaterials(masterMaterials, this);
			this.typeID = typeID;
			this.m_onInstanceChanged = onInstanceChanged;
			// Both buffers start empty, so Complete or Reload before any Instantiate works on
			// empty sets.
			this.m_intermediateObjects = new BodyObjects
			{
				objectArray = new GameObject[0],
				rendererList = new List<Renderer>(3),
				materialRecivierList = new HashSet<MaterialPropertyBlockRecivier>()
			};
			this.m_instanceObjects = new BodyObjects
			{
				objectArray = new GameObject[0],
				rendererList = new List<Renderer>(3),
				materialRecivierList = new HashSet<MaterialPropertyBlockRecivier>()
			};
		}

		public void Dispose()
		{
			Cleanup(ref m_intermediateObjects);
			Cleanup(ref m_instanceObjects);
			GC.SuppressFinalize(this);
		}

		private BodyObjects GetObjects()
		{
			return m_intermediateState ? m_intermediateObjects : m_instanceObjects;
		}

		public void Reload()
		{
			// Rebuilds the set GetObjects would return. During a pending load this is the hidden
			// intermediate set, which is deactivated again below so it stays hidden until
			// Complete.
			BodyObjects workObjects = m_intermediateState ? m_intermediateObjects : m_instanceObjects;
			Cleanup(ref workObjects);
			// The private Instantiate reuses m_reference and stores it again, so Reload repeats
			// the last prefab. A null prefab leaves the set empty.
			Instantiate(m_reference, ref workObjects);
			for (int i = 0; i < workObjects.objectArray.Length; i++)
			{
				Initialize(workObjects.objectArray[i]);
			}
			if (m_intermediateState)
			{
				for (int i = 0; i < m_intermediateObjects.objectArray.Length; i++)
				{
					m_intermediateObjects.objectArray[i].SetActive(value: false);
				}
			}
			m_onInstanceChanged(typeID);
		}

		public void Instantiate(GameObject reference, bool external)
		{
			// Destroy CarRoot
			for (int i = 0; i < m_instanceObjects.objectArray.Length; i++)
			{
				GameObject instanceArrayItem = m_instanceObjects.objectArray[i];
				if (instanceArrayItem != null)
				{
					// DestroyImmediate removes the old markers at once, so CarComponentRoot
					// searches made before Complete do not return them while the old meshes stay
					// visible.
					foreach (Transform item in instanceArrayItem.GetComponentsInChildren<Transform>())
					{
						CarComponentRoot carComponentPart = item.GetComponent<CarComponentRoot>();
						if (carComponentPart != null)
						{
							UnityEngine.Object.DestroyImmediate(carComponentPart);
						}
					}
				}
			}
			Cleanup(ref m_intermediateObjects);
			Instantiate(reference, ref m_intermediateObjects);
			m_intermediateState = true;
			// The callback runs before Initialize and the hiding loop below, whereas Reload
			// notifies only after initialising.
			m_onInstanceChanged(typeID);
			for (int i = 0; i < m_intermediateObjects.objectArray.Length; i++)
			{
				GameObject go = m_intermediateObjects.objectArray[i];
				Initialize(go);
				m_intermediateObjects.objectArray[i].SetActive(value: false);
			}
		}

		protected virtual void Initialize(GameObject gameObject)
		{
		}

		public void Complete()
		{
			// Exits before any swap or activation when the live buffer or its array is null.
			if (m_instanceObjects?.objectArray == null)
			{
				return;
			}
			Cleanup(ref m_instanceObjects);
			// After the swap, the just-emptied former live set becomes the intermediate buffer for
			// the next load.
			BodyObjects t = m_intermediateObjects;
			m_intermediateObjects = m_instanceObjects;
			m_instanceObjects = t;
			m_intermediateState = false;
			for (int i = 0; i < m_instanceObjects.objectArray.Length; i++)
			{
				GameObject go = m_instanceObjects.objectArray[i];
				// Destroyed Unity objects compare equal to null, so slots whose objects were
				// destroyed are skipped.
				if (go != null)
				{
					go.SetActive(value: true);
				}
			}
		}

		private void Instantiate(GameObject reference, ref BodyObjects objects)
		{
			m_reference = reference;
			if (m_reference == null)
			{
				return;
			}
			IReadOnlyList<Transform> roots;
			// With useModelRoot, one clone goes under the skeleton root and keeps its prefab
			// transform. Otherwise there is one clone per root the skeleton reports for typeID,
			// and the part gets nothing if it reports none.
			if (useModelRoot)
			{
				roots = new List<Transform>() { carModel.skeleton.root };
			}
			else if (!carModel.skeleton.GetRoots(typeID, out roots))
			{
				return;
			}
			if (objects.objectArray.Length != roots.Count)
			{
				Array.Resize(ref objects.objectArray, roots.Count);
			}
			for (int i = 0; i < roots.Count; i++)
			{
				GameObject o = UnityEngine.Object.Instantiate(m_reference, roots[i], false);
				LODGroup lodGroup = o.GetComponent<LODGroup>();
				// Falls back to the first LODGroup in the clone's children when the clone's root
				// has none. ProcessLODGroup returns at once when neither exists.
				if (lodGroup == null)
				{
					lodGroup = o.GetComponentInChildren<LODGroup>();
				}
				ProcessLODGroup(lodGroup);
				foreach (Type type in CarModelConfig.config.additionalScriptTypes)
				{
					o.AddComponent(type);
				}
				if (!useModelRoot)
				{
					Transform localTransform = o.transform;
					localTransform.localPosition = Vector3.zero;
					localTransform.localRotation = Quaternion.identity;
					localTransform.localScale = Vector3.one;
				}
				objects.objectArray[i] = o;
			}
			objects.rendererList.Clear();
			objects.materialRecivierList.Clear();
			for (int index = 0; index < objects.objectArray.Length; index++)
			{
				GameObject bodyObject = objects.objectArray[index];
				bodyObject.layer = m_layer;
				// CarComponentRoot here:
				foreach (Transform transform in bodyObject.GetComponentsInChildren<Transform>())
				{
					int rootIndex = transform.name.IndexOf("_root", StringComparison.OrdinalIgnoreCase);
					// Only a "_root" that has a prefix makes a marker. For "door_left_root",
					// IndexOf returns 9 and the TypeID is built from "door_left". A name starting
					// with "_root" gives 0 and is skipped.
					if (rootIndex > 0 && transform.gameObject.GetComponent<CarComponentRoot>() == null)
					{
						CarComponentRoot carComponentPart = transform.gameObject.AddComponent<CarComponentRoot>();
						carComponentPart.typeID = new TypeID(transform.name.Substring(0, rootIndex));
					}
				}
				// Passing true includes inactive children, so hidden LOD meshes also get the layer
				// and material setup.
				Renderer[] components = bodyObject.GetComponentsInChildren<Renderer>(true);
				foreach (Renderer renderer in components)
				{
					renderer.gameObject.layer = m_layer;
				}
				objects.rendererList.AddRange(components);
				// Receivers already present in the prefab are kept. Those added below are put in
				// the same set, which ignores duplicates.
				objects.materialRecivierList.UnionWith(bodyObject.GetComponentsInChildren<MaterialPropertyBlockRecivier>(true));
			}
			for (int i = 0; i < objects.rendererList.Count; i++)
			{
				Renderer renderer = objects.rendererList[i];
				renderer.motionVectorGenerationMode = CarModelConfig.config.motionVectorMode;
				if (TryFindMasterMaterialType(renderer, out var materialType, out var maxLodLevel))
				{
					if (CarModelConfig.config.TryGetMasterMaterial(materialType, out Material material) && material != null)
					{
						renderer.sharedMaterial = material;
					}
					// Every matched renderer gets a new receiver for material slot 0, even if a
					// receiver already exists on its GameObject.
					MaterialPropertyBlockRecivier mpbr = renderer.gameObject.AddComponent<MaterialPropertyBlockRecivier>();
					mpbr.renderer = renderer;
					mpbr.masterMaterialType = materialType;
					mpbr.materialIndex = 0;
					objects.materialRecivierList.Add(mpbr);
					if (materials.TryGetBlock(materialType, out var block))
					{
						renderer.SetPropertyBlock(block);
					}
					// Keeps any pointer ProcessLODGroup already added, together with its min and
					// max, and only gives unmatched LOD-less renderers a max from the material
					// definition.
					if (renderer.gameObject.GetComponent<LODLevelPointer>() == null)
					{
						renderer.gameObject.AddComponent<LODLevelPointer>().max = maxLodLevel;
					}
				}
			}
		}

		/// <summary>
		/// Replaces a LODGroup with per-renderer LODLevelPointer components. The group is destroyed
		/// after its LODs are read.
		/// </summary>
		public static void ProcessLODGroup(LODGroup lodGroup)
		{
			if (lodGroup == null)
			{
				return;
			}
			int cullLOD = CarModelConfig.config.lodGroupPercentages.Length - 1;
			LOD[] lods = lodGroup.GetLODs();
			UnityEngine.Object.Destroy(lodGroup);
			Dictionary<Renderer, Vector2Int> lodByRenderer = new Dictionary<Renderer, Vector2Int>();
			for (int i = 0; i < lods.Length; i++)
			{
				Renderer[] components = lods[i].renderers;
				for (int j = 0; j < components.Length; j++)
				{
					if (components[j] != null)
					{
						// min is the LOD index. max equals min except in the last LOD, which
						// extends to the final config percentage slot. With three LODs and five
						// percentages, a LOD2 renderer gets (2, 4). A renderer listed in several
						// LODs keeps the values from the last one.
						lodByRenderer[components[j]] = new Vector2Int(i, (i != lods.Length - 1) ? i : cullLOD);
					}
				}
			}
			foreach (KeyValuePair<Renderer, Vector2Int> item in lodByRenderer)
			{
				LODLevelPointer lodLevelPointer = item.Key.gameObject.AddComponent<LODLevelPointer>();
				lodLevelPointer.min = item.Value.x;
				lodLevelPointer.max = item.Value.y;
			}
		}

		/// <summary>
		/// Scans the definitions in config order and returns the first match. Comparisons ignore
		/// case and use either the renderer name or its shared material name, which is empty when
		/// there is no material. A match with noShadows also turns off the renderer's shadow
		/// casting.
		/// </summary>
		public static bool TryFindMasterMaterialType(Renderer renderer, out TypeID masterMaterialType, out int maxLodLevel)
		{
			string rendererName = renderer.name;
			string rendererMaterialName = renderer.sharedMaterial?.name ?? string.Empty;
			for (int i = 0, N = CarModelConfig.config.partMaterialDefinitions.Length; i < N; i++)
			{
				PartMaterialDefinition materialDefinition = CarModelConfig.config.partMaterialDefinitions[i];
				string testingName = materialDefinition.useMaterialName ? rendererMaterialName : rendererName;
				bool found = false;
				switch (materialDefinition.matchMethod)
				{
					case PartMaterialDefinition.MatchMethod.Equals:
						found = testingName.Equals(materialDefinition.namePattern, StringComparison.OrdinalIgnoreCase);
						break;
					case PartMaterialDefinition.MatchMethod.Contains:
						found = testingName.IndexOf(materialDefinition.namePattern, StringComparison.OrdinalIgnoreCase) >= 0;
						break;
					case PartMaterialDefinition.MatchMethod.StartWith:
						found = testingName.StartsWith(materialDefinition.namePattern, StringComparison.OrdinalIgnoreCase);
						break;
					case PartMaterialDefinition.MatchMethod.EndWith:
						found = testingName.EndsWith(materialDefinition.namePattern, StringComparison.OrdinalIgnoreCase);
						break;
				}
				if (found)
				{
					masterMaterialType = materialDefinition.masterMaterialType;
					maxLodLevel = materialDefinition.maxLodLevel;
					if (materialDefinition.noShadows)
					{
						renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					}
					return true;
				}
			}
			masterMaterialType = 0u;
			maxLodLevel = 0;
			return false;
		}

		private void Cleanup(ref BodyObjects objects)
		{
			for (int i = 0; i < objects.objectArray.Length; i++)
			{
				if (objects.objectArray[i] != null)
				{
					// Object.Destroy is deferred, so the GameObjects survive until the end of the
					// frame even though the arrays are emptied at once.
					UnityEngine.Object.Destroy(objects.objectArray[i]);
				}
			}
			Array.Resize(ref objects.objectArray, 0);
			objects.rendererList.Clear();
			objects.materialRecivierList.Clear();
		}

		public void SetMaterialPropertyBlock(TypeID masterMaterialType, MaterialPropertyBlock propertyBlock)
		{
			// Uses the current set only, so during a pending load the visible old meshes do not
			// receive the block.
			HashSet<MaterialPropertyBlockRecivier>.Enumerator enumerator = GetObjects().materialRecivierList.GetEnumerator();
			while (enumerator.MoveNext())
			{
				MaterialPropertyBlockRecivier mpbr = enumerator.Current;
				// A receiver whose component has been destroyed compares equal to null and is
				// skipped.
				if (mpbr != null && mpbr.masterMaterialType == masterMaterialType)
				{
					mpbr.renderer.SetPropertyBlock(propertyBlock, mpbr.materialIndex);
				}
			}
		}
	}
}
