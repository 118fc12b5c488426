/*
 * Smooths a remotely updated body between its last three reported poses. AddUpdate shifts samples
 * down one slot, from 2 to 1 to 0, and stamps the arrival time, so slot 2 is always the newest.
 * ApplyInterpolation and GetVehicleLerp blend two lerps: one along the older segment 0→1 and one
 * along the newer segment 1→2, each driven by how many updateTime intervals have passed since its
 * end sample arrived.
 */
using Welremex;
using UnityEngine;

public struct BodyInterpolator
{
	public BodyInterpolator(float updateTime)
	{
		// Default Quaternions are all zeros, which is not a valid rotation, so all three rotation
		// slots are set to identity.
		this = default(BodyInterpolator);
		this.updateTime = updateTime;
		this.rotation0 = Quaternion.identity;
		this.rotation1 = Quaternion.identity;
		this.rotation2 = Quaternion.identity;
	}

	public Vector3 GoalPosition
	{
		get
		{
			return this.position2;
		}
	}

	public Quaternion GoalRotation
	{
		get
		{
			return this.rotation2;
		}
	}

	public float LastDifferenceMagnitude
	{
		get
		{
			return (float)(this.position2 - this.position1).magnitude;
		}
	}

	public double TimeSinceUpdate
	{
		get
		{
			return Welremex.Time.SecondsSinceStartDoubleThisFrame - this.update2;
		}
	}

	public void AddUpdate(Vector3 position, Quaternion rotation)
	{
		this.position0 = this.position1;
		this.position1 = this.position2;
		this.position2 = position;
		this.rotation0 = this.rotation1;
		this.rotation1 = this.rotation2;
		this.rotation2 = rotation;
		this.update1 = this.update2;
		this.update2 = Welremex.Time.SecondsSinceStartDoubleThisFrame;
	}

	/// <summary>
	/// Position-only update: rotation2 is left as it is, so after the shift rotation1 equals
	/// rotation2 and the newest rotation is held.
	/// </summary>
	public void AddUpdate(Vector3 position)
	{
		this.position0 = this.position1;
		this.position1 = this.position2;
		this.position2 = position;
		this.rotation0 = this.rotation1;
		this.rotation1 = this.rotation2;
		this.update1 = this.update2;
		this.update2 = Welremex.Time.SecondsSinceStartDoubleThisFrame;
	}

	/// <summary>
	/// Same rotation blend as ApplyInterpolation, but position is not touched. For example, with
	/// updateTime 0.1, update1 = 1.0, update2 = 1.1 and timeNow = 1.15, t = 0.5 and t2 = 1.5.
	/// </summary>
	public float GetVehicleLerp(double timeNow, out Quaternion rotation)
	{
		float t = (float)(timeNow - this.update2) / this.updateTime;
		float t2 = (float)(timeNow - this.update1) / this.updateTime;
		Quaternion b = Math.Lerp(this.rotation1, this.rotation2, t);
		Quaternion a = Math.Lerp(this.rotation0, this.rotation1, t2);
		rotation = Math.Lerp(a, b, t);
		return t;
	}

	/// <summary>
	/// The returned t measures how many update intervals have passed since the newest sample, for
	/// the caller to judge staleness.
	/// </summary>
	public float ApplyInterpolation(double timeNow, Transform transform)
	{
		float t = (float)(timeNow - this.update2) / this.updateTime;
		float t2 = (float)(timeNow - this.update1) / this.updateTime;
		Vector3 b = Math.Lerp(this.position1, this.position2, t);
		Vector3 a = Math.Lerp(this.position0, this.position1, t2);
		transform.localPosition = FloatingOrigin.RealToFake(Math.Lerp(a, b, t));
		Quaternion b2 = Math.Lerp(this.rotation1, this.rotation2, t);
		Quaternion a2 = Math.Lerp(this.rotation0, this.rotation1, t2);
		transform.localRotation = Math.Lerp(a2, b2, t);
		return t;
	}

	private Vector3 position0;

	private Vector3 position1;

	private Vector3 position2;

	private Quaternion rotation0;

	private Quaternion rotation1;

	private Quaternion rotation2;

	private float updateTime;

	private double update1;

	private double update2;
}
