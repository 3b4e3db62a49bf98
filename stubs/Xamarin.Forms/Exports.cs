// Stand-in for Xamarin.Forms: the attributes by which an app exports its renderers and effects to the platform.
using System;

namespace Xamarin.Forms
{
    // As in Forms, the handler is the Forms view's type and the target the renderer's.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            HandlerType = handler;
            TargetType = target;
        }

        internal Type HandlerType { get; }

        internal Type TargetType { get; }
    }

    // Prefixes the ids of the effects an assembly exports: the effect's name is ShortName + "." + its id.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResolutionGroupNameAttribute : Attribute
    {
        public ResolutionGroupNameAttribute(string name)
        {
            ShortName = name;
        }

        internal string ShortName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportEffectAttribute : Attribute
    {
        public ExportEffectAttribute(Type effectType, string uniqueName)
        {
            Type = effectType;
            Id = uniqueName;
        }

        internal Type Type { get; }

        internal string Id { get; }
    }
}
