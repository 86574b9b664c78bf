// STAND-IN for the attribute of ReactiveUI.Fody (not served). It only marks a property; the change notification it
// stands for is woven by PropertyChanged.Fody, which the programs reference, into every property of a class that
// raises PropertyChanged (see the programs' FodyWeavers.xml).
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>Marks a property whose changes are raised as property changes.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
