namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that the method or property ensures that the listed member is not null.
    /// </summary>
    /// <remarks>.NET Framework 4.8 lacks this attribute.</remarks>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    internal sealed class MemberNotNullAttribute : Attribute
    {
        public MemberNotNullAttribute(string member) => Members = new[] { member };

        public string[] Members { get; }
    }
}
