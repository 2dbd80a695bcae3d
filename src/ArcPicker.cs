/*
 * Declares a callback type that returns a bool and outputs two Vector3 endpoints.
 */
using UnityEngine;

namespace MaceThunderbrand
{
    internal delegate bool ArcPicker(out Vector3 from, out Vector3 to);
}
