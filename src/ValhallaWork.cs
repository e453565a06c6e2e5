/*
 * Gives an object a hover name and grey description from one localization token, and turns another
 * steadily about its own up axis.
 */
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim;

// A hoverable showing the localized name and description of its token.

internal class ValhallaWork : MonoBehaviour, Hoverable
{
    public string token = "";
    /// <summary>
    /// Token "x" shows "$x" localized, then "$x_desc" below it.
    /// </summary>
    public string GetHoverText() { return Localization.instance.Localize("$" + token + "\n<color=#c8c8c8>$" + token + "_desc</color>"); }
    public string GetHoverName() { return Localization.instance.Localize("$" + token); }
    public float GetHoverOffset() { return 0f; }
}

internal class Spin : MonoBehaviour
{
    public float degrees = 20f;
    /// <summary>
    /// Scaled by frame time: 20 degrees per second is one full turn in 18 seconds.
    /// </summary>
    private void Update() { transform.Rotate(Vector3.up, degrees * Time.deltaTime); }
}
