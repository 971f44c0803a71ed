/*
 * Tracks one asset load through the Requested, Loaded, Instanced and Completed states, with its
 * path, callbacks, loaded prefab and ResourceRequest.
 */
using System;
using UnityEngine;

namespace CarModelSystem
{
	public class CarComponentAssetRequest
	{
		public State state;
		public string path;
		public Action<string, GameObject> onInstance;
		public Action<string, GameObject> onComplete;

		public GameObject reference;
		public ResourceRequest resourceRequest;

		public enum State
		{
			Requested,
			Loaded,
			Instanced,
			Completed
		}
	}
}
