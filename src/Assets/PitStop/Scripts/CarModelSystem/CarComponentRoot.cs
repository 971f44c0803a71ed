/*
 * Tags a transform as a component root, with its TypeID assigned at runtime.
 */
using System;
using UnityEngine;

namespace CarModelSystem
{
	public class CarComponentRoot : MonoBehaviour
	{
		[NonSerialized] public TypeID typeID;
	}
}
