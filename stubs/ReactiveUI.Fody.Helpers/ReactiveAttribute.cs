// Stand-in for ReactiveUI.Fody.Helpers: the [Reactive] attribute the in-solution weaver (stubs/ReactiveUI.Fody) looks for.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
