/*
 * An empty marker attribute that can only be applied to a module; it has no members, so only its
 * presence can matter.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Unity.Netcode;

namespace AlraVio.Apollo11Mod.NetcodePatcher
{
    [AttributeUsage(AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : Attribute
    {
    }
}
