/*
 * Just before each camera draws the shell, asks the owning clouds to put that camera's own place
 * into their material, then draws with it.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NaturalWeather
{
	internal sealed class CloudsLaid : MonoBehaviour
	{
		internal Clouds Owner;
		Renderer drawn;

		void OnWillRenderObject()
		{
			if (Owner == null) return;
			if (drawn == null) drawn = GetComponent<Renderer>();
			Material m = Owner.LaidFor(Camera.current);
			if (drawn != null && m != null && drawn.sharedMaterial != m) drawn.sharedMaterial = m;
		}
	}
}
