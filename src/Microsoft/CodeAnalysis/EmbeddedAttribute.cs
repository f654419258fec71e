#pragma warning disable CS1591
namespace Microsoft.CodeAnalysis
{
    // This attribute is used by the Roslyn compiler to enable certain key language
    // features.
    //
    // For more information see
    // https://github.com/dotnet/roslyn/blob/6590c1c439c95b12baa40c262a0a0204e4243f04/src/Compilers/CSharp/Portable/Symbols/Synthesized/Metadata/EmbeddedAttribute.cs
    // https://github.com/dotnet/roslyn/blob/6590c1c439c95b12baa40c262a0a0204e4243f04/src/Compilers/VisualBasic/Portable/Symbols/Synthesized/Metadata/EmbeddedAttribute.vb
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute() { }
    }
}

#pragma warning restore CS1591
