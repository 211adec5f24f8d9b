// Stand-in for the Unity engine: objects and components, the frame loop, time, the screen and
// IMGUI. The renderer is not rebuilt: GUI.Label keeps what a frame draws in Engine.Drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    public Object(IntPtr pointer) : base(pointer) { }

    public HideFlags hideFlags { get; set; }

    /// <summary>Scenes are not rebuilt, so every object already outlives a scene load.</summary>
    public static void DontDestroyOnLoad(Object target) { }
}

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public sealed class GameObject : Object
{
    public GameObject(string name) : base(NewPointer()) { }

    public T AddComponent<T>() where T : MonoBehaviour
    {
        // as in the game, a managed type the runtime does not know cannot be created there
        if (!ClassInjector.IsRegistered(typeof(T)))
            throw new InvalidOperationException($"{typeof(T)} is not registered in Il2Cpp");
        var component = (T)Activator.CreateInstance(typeof(T), NewPointer())!;
        Engine.Components.Add(component);
        return component;
    }
}

public class MonoBehaviour : Object
{
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

/// <summary>The engine's frame loop (not a Unity type).</summary>
public static class Engine
{
    public static readonly List<MonoBehaviour> Components = new();

    /// <summary>The labels the last frame drew, in drawing order.</summary>
    public static readonly List<(Rect Rect, string Text, Color Color, int FontSize)> Drawn = new();

    /// <summary>One frame: time advances, the network is read, then every Update, then every OnGUI.</summary>
    public static void RunFrame(float deltaTime)
    {
        Time.unscaledDeltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        foreach (var manager in NetworkManager.Running.ToArray())
            manager.Poll();
        Send("Update");
        Drawn.Clear();
        Send("OnGUI");
    }

    /// <summary>Unity finds these messages by name, private ones included.</summary>
    private static void Send(string message)
    {
        foreach (var component in Components.ToArray())
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }

    /// <summary>A new game: no components, time at zero.</summary>
    public static void Reset()
    {
        Components.Clear();
        Drawn.Clear();
        Time.unscaledTime = 0f;
    }
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
}

public static class Mathf
{
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
}

public static class Screen
{
    public static int width => 1920;
}

public static class GUI
{
    public static GUISkin skin { get; } = new();

    public static void Label(Rect position, string text, GUIStyle style) =>
        Engine.Drawn.Add((position, text, style.normal.textColor, style.fontSize));
}

public sealed class GUISkin
{
    public GUIStyle label { get; } = new();
}

public sealed class GUIStyle
{
    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        normal.textColor = other.normal.textColor;
    }

    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public GUIStyleState normal { get; } = new();
}

public sealed class GUIStyleState
{
    public Color textColor { get; set; }
}

public enum FontStyle { Normal, Bold }

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }

public readonly record struct Color(float r, float g, float b, float a)
{
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color white => new(1f, 1f, 1f);
    public static Color red => new(1f, 0f, 0f);

    public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
}

public readonly record struct Rect(float x, float y, float width, float height);
