/*
 * A static method that Unity calls on its own at runtime load because of its attribute; its body
 * is empty, so the call does nothing.
 */
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using AlraVio.Apollo11Mod;
using UnityEngine;
using Unity.Netcode;

namespace __GEN
{
    internal class NetworkVariableSerializationHelper
    {
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization()
        {
        }
    }
}
