// Stand-in for the host game's ZInput: no input device is attached, so nothing is pressed and no gamepad is active.
public class ZInput
{
    public static bool IsGamepadActive() => false;

    public static bool IsExclusiveGamepadActive() => false;

    public static bool GetButtonDown(string name) => false;
}
