/*
 * Read-only identity and ProductVariant members that an element data class must expose.
 */
using System;

namespace Podium_AutoCAD.Data
{
    public interface IPodiumXData
    {
        string Id { get; }
        string Type { get; }
        string Nature { get; }
        string Name { get; }
        string ProductVariant { get; }
    }
}
