/*
 * Holds placement values for a sky billboard (distance, size, altitude, azimuth) as public
 * inspector fields, and defines three field attributes that only store numeric bounds (a minimum,
 * a maximum, or both) through Unity's PropertyAttribute mechanism.
 */
using UnityEngine;

public class TOD_Billboard : MonoBehaviour
{
	public float Distance = 1.0f;
	public float Size     = 1.0f;
	public float Altitude = 0.0f;
	public float Azimuth  = 0.0f;

	/// <summary>
	/// Checks this object's own transform first, then each ancestor in turn, returning the first
	/// match; returns null if no transform up to the root has a T.
	/// </summary>
	private T GetComponentInParents<T> () where T : Component
	{
		Transform t = transform;
		T        c = t.GetComponent<T>();
		while (c == null && t.parent != null)
		{
			t = t.parent;
			c = t.GetComponent<T>();
		}
		return c;
	}
}

[System.AttributeUsage(System.AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class TOD_MinAttribute : PropertyAttribute
{
	public float min;

	public TOD_MinAttribute(float min)
	{
		this.min = min;
	}
}

[System.AttributeUsage(System.AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class TOD_MaxAttribute : PropertyAttribute
{
	public float max;

	public TOD_MaxAttribute(float max)
	{
		this.max = max;
	}
}

[System.AttributeUsage(System.AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class TOD_RangeAttribute : PropertyAttribute
{
	public float min;
	public float max;

	public TOD_RangeAttribute(float min, float max)
	{
		this.min = min;
		this.max = max;
	}
}
