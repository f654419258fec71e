namespace System.Runtime.CompilerServices
{
    // This attribute is used by the Roslyn compiler to enable certain key language
    // features.
    [global::System.AttributeUsage(global::System.AttributeTargets.Module,
        AllowMultiple = false, Inherited = false)]
    sealed class RefSafetyRulesAttribute : global::System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            // Version is readonly, so it is fixed once the constructor stores its argument.
            Version = version;
        }
    }
}
