// A plain stand-in for the mod loader (Celeste.Mod): the module base class that it loads, and the
// attribute that names a map entity's id.
using System;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract void Load();

        public abstract void Unload();
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomEntityAttribute : Attribute
    {
        public CustomEntityAttribute(params string[] ids) => IDs = ids;

        public string[] IDs { get; }
    }
}
