// Stand-in for Microsoft.VisualStudio.Shell's ProvideToolboxControlAttribute, which the served
// Shell packages no longer hold: it only marks the control for a designer's toolbox.
using System;

namespace Microsoft.VisualStudio.Shell
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ProvideToolboxControlAttribute : Attribute
    {
        public ProvideToolboxControlAttribute(string name, bool areControlsInternal)
        {
            Name = name;
            AreControlsInternal = areControlsInternal;
        }

        public string Name { get; }
        public bool AreControlsInternal { get; }
    }
}
