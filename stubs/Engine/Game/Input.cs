// Stand-in for the game's input: keys, named buttons and the wheel pressed by the host for one
// frame, the cursor, the camera that captures it each frame, and the player controller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_buttons = new HashSet<string>();
    private static float s_wheel;

    /// <summary>Presses a key for the next frame.</summary>
    public static void PressKey(KeyCode key) => s_keys.Add(key);

    /// <summary>Presses a named button for the next frame.</summary>
    public static void PressButton(string name) => s_buttons.Add(name);

    /// <summary>Turns the wheel for the next frame.</summary>
    public static void Scroll(float delta) => s_wheel = delta;

    internal static void EndFrame()
    {
        s_keys.Clear();
        s_buttons.Clear();
        s_wheel = 0f;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keys.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return s_buttons.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return s_wheel;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }

    public static bool Visible { get; private set; } = true;

    public static void Show() => Visible = true;

    public static void Hide() => Visible = false;
}

/// <summary>Locks and hides the cursor each frame, as the game's camera does while playing.</summary>
public sealed class GameCamera : MonoBehaviour
{
    private void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

public sealed class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look)
    {
        return true;
    }
}
