/*
 * Declares a repeatable assembly-level attribute that takes an assembly name, which its
 * constructor discards.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple lets one assembly apply it several times, one assembly name each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        internal IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
