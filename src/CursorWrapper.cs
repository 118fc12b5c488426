using UnityEngine;

public static class CursorWrapper
{
    private static CursorLockMode desiredState;

    /// <summary>
    /// Follows the requested state, not Cursor.lockState, which can drift away from it.
    /// </summary>
    public static bool IsLocked => desiredState != CursorLockMode.None;

    public static void SetLock(bool state)
    {
        if (state != IsLocked)
        {
            CursorLockMode lockMode = state ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.lockState = lockMode;
            desiredState = lockMode;
            Cursor.visible = !state;
        }
        // Runs even with no change, so a repeated request also re-applies the lock mode.
        CheckState();
    }

    public static void Lock() => SetLock( true );

    public static void Unlock() => SetLock( false );

    /// <summary>
    /// Added as a safeguard against unity actualy setting the lockstate to unlock (at some weird moment)
    /// </summary>
    public static void CheckState()
    {
        if (Cursor.lockState != desiredState)
            Cursor.lockState = desiredState;
    }
}
