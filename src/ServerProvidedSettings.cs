using Welremex;

/// <summary>
/// Movement and reach values the server sets for this client (ReceiveServerPerClientSettings).
/// Until it sends them the defaults below apply.
/// </summary>
public class ServerProvidedSettings
{
	public static ServerProvidedSettings Instance = new ServerProvidedSettings();

	/// <summary>
	/// Reach of building and tools, in blocks.
	/// </summary>
	public float BuildDistance = 9f;

	/// <summary>
	/// Walking speeds, in blocks per second.
	/// </summary>
	public float MovePower = 5f;
	public float MovePowerCrouch = 2f;
	public float MovePowerSprint = 8f;

	/// <summary>
	/// Flying speed, in blocks per second, and the factors for the fast and slow keys.
	/// </summary>
	public float FlySpeedBase = 15f;
	public float FlySpeedBoost = 4f;
	public float FlySpeedSlower = 0.25f;

	/// <summary>
	/// Upward speed of a jump, and the seconds before the next one.
	/// </summary>
	public float JumpPower = 7f;
	public float JumpCooldown = 0.3f;

	/// <summary>
	/// Downward acceleration, in blocks per second squared.
	/// </summary>
	public float Gravity = 20f;

	/// <summary>
	/// Blocks walked between footstep sounds.
	/// </summary>
	public float FootStepCooldown = 2f;

	/// <summary>
	/// Falls landing faster than the safe speed deal the base damage plus the per-unit damage for
	/// each unit of speed above it.
	/// </summary>
	public float FallDamageSafeSpeed = 13f;
	public float FallDamageBaseDamage = 10f;
	public float FallDamagePerUnit = 5f;

	/// <summary>
	/// Reads every value as a 32-bit float, in the order the fields are declared.
	/// </summary>
	public static void Initialize(ByteReader data)
	{
		Instance = new ServerProvidedSettings()
		{
			BuildDistance = data.ReadF32(),
			MovePower = data.ReadF32(),
			MovePowerCrouch = data.ReadF32(),
			MovePowerSprint = data.ReadF32(),
			FlySpeedBase = data.ReadF32(),
			FlySpeedBoost = data.ReadF32(),
			FlySpeedSlower = data.ReadF32(),
			JumpPower = data.ReadF32(),
			JumpCooldown = data.ReadF32(),
			Gravity = data.ReadF32(),
			FootStepCooldown = data.ReadF32(),
			FallDamageSafeSpeed = data.ReadF32(),
			FallDamageBaseDamage = data.ReadF32(),
			FallDamagePerUnit = data.ReadF32()
		};
	}
}
