// Stand-in for Unity's RequireComponent attribute: AddComponent adds the named components first.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unlike Unity, this stub has no three-type constructor.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
            Types = new[] { requiredComponent };
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            Types = new[] { requiredComponent, requiredComponent2 };
        }

        public Type[] Types { get; }
    }
}
