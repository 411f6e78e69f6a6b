/*
 * Declares the attribute the C# compiler recognizes by name to mark module initializer methods,
 * once per method.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    sealed class ModuleInitializerAttribute : Attribute
    {
        public ModuleInitializerAttribute()
        { }
    }
}
