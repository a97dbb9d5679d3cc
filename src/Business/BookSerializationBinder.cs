using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Draridex.AlsaliaDownloader.Business
{
    /// <summary>
    /// Lets a progress file name only the types a saved book is made of: the program's own types,
    /// and the framework's collections and values they hold. Any other type ends the reading before
    /// an object of it is made.
    /// </summary>
    public class BookSerializationBinder : SerializationBinder
    {
        private static readonly Type[] FrameworkTypes = new[]
        {
            typeof(String), typeof(Guid), typeof(Int32), typeof(Byte),
            typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>),
            typeof(EqualityComparer<>).Assembly.GetType("System.Collections.Generic.GenericEqualityComparer`1")
        };

        public override Type BindToType(String assemblyName, String typeName)
        {
            var type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            if (type == null || !IsAllowed(type))
            {
                throw new SerializationException(String.Format("The type '{0}' is not part of a saved book.", typeName));
            }

            return type;
        }

        private static Boolean IsAllowed(Type type)
        {
            if (type.IsArray)
            {
                return IsAllowed(type.GetElementType());
            }

            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return IsAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
            }

            return type.Assembly == typeof(Book).Assembly || FrameworkTypes.Contains(type);
        }
    }
}
