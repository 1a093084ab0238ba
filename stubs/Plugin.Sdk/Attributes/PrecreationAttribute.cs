// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Attributes): marks classes the plug-in creates at start.
using System;

namespace Plugin.Sdk.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
