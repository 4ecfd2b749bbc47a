/*
 * Lists the collider kinds: none, a box, or a bone-based one.
 */
using AnimalEditor.Common;
using UnityEngine;

namespace AnimalModule
{
    public enum ColliderType
    {
        None,
        Box,
        BoneBase
    }
}
