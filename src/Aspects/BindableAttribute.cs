/*
 * Weaves change notification into classes at build time. ProvideAspects attaches one
 * NotifyPropertyChangedAspect to the class itself. It then attaches one
 * ListeningPropertyChangedAspect, carrying the property's name, to the setter of each instance
 * property that can be both read and written, public or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Laos;

namespace Draridex.AlsaliaDownloader.Aspects
{
    [Serializable]
    [MulticastAttributeUsage(MulticastTargets.Class)]
    public class BindableAttribute
    : CompoundAspect
    {
        /// <summary>
        /// Returning false for any target that is not a class keeps the aspect off structs,
        /// interfaces and other types.
        /// </summary>
        public override bool CompileTimeValidate(Object target)
        {
            Type type = (Type)target;
            return type.IsClass;
        }

        public override void ProvideAspects(Object element, LaosReflectionAspectCollection collection)
        {
            Type type = (Type)element;
            // Static properties are left out, and so are properties that lack either a getter or a
            // setter.
            IEnumerable<PropertyInfo> watchable = type.UnderlyingSystemType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(property => property.CanRead && property.CanWrite);

            collection.AddAspect(type, new NotifyPropertyChangedAspect());

            foreach (PropertyInfo property in watchable)
            {
                MethodInfo setter = property.GetSetMethod(true);

                if (setter != null)
                {
                    collection.AddAspect(setter, new ListeningPropertyChangedAspect(property.Name));
                }
            }
        }
    }
}
