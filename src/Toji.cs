/*
 * Serializable data classes for a figure: named joints with a parent name and x, y, z position,
 * and mesh parts bound to a bone, with color, v and t arrays.
 */
using System;
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;

namespace TojiMod
{
    [Serializable]
    public class Figure
    {
        public Joint[] bones;
        public Part[] meshes;
    }

    [Serializable]
    public class Joint { public string name; public string parent; public float x, y, z; }

    [Serializable]
    public class Part { public string bone; public string color; public float[] v; public int[] t; }
}
