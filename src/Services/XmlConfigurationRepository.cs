/*
 * Stores configuration sections as child elements of a Configuration root in one XML file and maps
 * each section object's properties to elements by reflection. GetSection reads the whole file on
 * every call and returns a new default object when no matching section exists. Otherwise Parse
 * creates the object and sets each writable property that has a same-named element. SetSection
 * reads the file, removes every existing element with that section name, serializes the object
 * with Fill and appends it before rewriting the file. Lists are stored as one child element per
 * entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Services
{
    public class XmlConfigurationRepository : IConfigurationRepository
    {
        private string fileName;

        public XmlConfigurationRepository(string fileName)
        {
            this.fileName = fileName;
        }

        public T GetSection<T>(string configurationSectionName)
            where T : class, new()
        {
            // The file must already exist: File.ReadAllText throws if it is missing, and
            // XDocument.Parse throws on malformed XML.
            var xmlDocumentText = File.ReadAllText(fileName);

            // Only a root element named Configuration is searched. A root with any other name
            // matches nothing, so a default object is returned.
            var sectionElements
                = from config in XDocument.Parse(xmlDocumentText)
                              .Elements(XName.Get("Configuration"))
                  from section in config.Elements(XName.Get(configurationSectionName))
                  select section;

            if (!sectionElements.Any())
            {
                return new T();
            }

            // If the section appears more than once, only the first one in document order is used.
            return (T)Parse(typeof(T), sectionElements.First());
        }

        public void SetSection<T>(string configurationSectionName, T configuration)
        {
            var xmlDocumentText = File.ReadAllText(fileName);
            var xmlDocument = XDocument.Parse(xmlDocumentText);
            var sectionElement = new XElement(XName.Get(configurationSectionName));

            var sectionsToDelete
                = from config in xmlDocument.Elements(XName.Get("Configuration"))
                  from storedSection in config.Elements(XName.Get(configurationSectionName))
                  select storedSection;

            // ToList takes a snapshot of the matches first, because removing elements while the
            // lazy query is still enumerating them would disturb the enumeration.
            sectionsToDelete.ToList().ForEach(x => x.Remove());

            Fill(typeof(T), configuration, sectionElement);
            // The new element goes last under the root, so a rewritten section moves to the end of
            // the file.
            xmlDocument.Root.Add(sectionElement);

            // SaveOptions.None writes the document indented.
            xmlDocumentText = xmlDocument.ToString(SaveOptions.None);
            File.WriteAllText(fileName, xmlDocumentText);
        }

        /// <summary>
        /// Non-public readable properties are written as well. A list becomes one "Item" element
        /// per entry, each filled from that entry's runtime type. Any other value is written with
        /// ToString, and a null value, a null list too, leaves an empty element.
        /// </summary>
        private static void Fill(Type elementType, object data, XElement into)
        {
            var elements =
                from property in elementType.GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                where property.CanRead
                select new
                {
                    Value = property.GetValue(data, null),
                    Property = property,
                };

            foreach (var element in elements)
            {
                XElement propNode = new XElement(XName.Get(element.Property.Name));
                if (IsArray(element.Property) && element.Value != null)
                {
                    foreach (var item in element.Value as System.Collections.IEnumerable)
                    {
                        XElement itemNode = new XElement(XName.Get("Item"));
                        Fill(item.GetType(), item, itemNode);

                        propNode.Add(itemNode);
                    }
                }
                else if (element.Value != null)
                {
                    propNode.Add(new XText(element.Value.ToString()));
                }

                into.Add(propNode);
            }
        }

        /// <summary>
        /// CreateInstance with nonPublic true also accepts a non-public parameterless constructor.
        /// The constructor's defaults stay in place for every property whose element is absent,
        /// while an element that is present but empty still goes through conversion.
        /// </summary>
        private static object Parse(Type elementType, XElement element)
        {
            var elements =
                from property in elementType.GetProperties(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                where property.CanWrite
                select new { Element = element.Element(XName.Get(property.Name)), Property = property };

            var instance = Activator.CreateInstance(elementType, true);

            foreach (var propertyElement in elements.Where(x => x.Element != null))
            {
                object value = null;
                if (IsArray(propertyElement.Property))
                {
                    var arrayInstance = GetArrayInstance(propertyElement.Property);
                    foreach (var itemElement in propertyElement.Element.Elements())
                    {
                        // Every child element becomes one entry parsed as the declared element
                        // type, whatever its name; the Item name that Fill writes is not checked.
                        arrayInstance.Add(Parse(GetElementType(propertyElement.Property), itemElement));
                    }

                    value = arrayInstance;
                }
                else
                {
                    var propertyType = propertyElement.Property.PropertyType;
                    if (propertyType.IsEnum)
                    {
                        // Enum values are matched by name, which is what Fill's ToString wrote.
                        // Enum.Parse is case-sensitive here and throws on unknown text.
                        value = Enum.Parse(propertyType, propertyElement.Element.Value);
                    }
                    else if (propertyType.IsGenericType && string.IsNullOrEmpty(propertyElement.Element.Value))
                    {
                        // This branch handles generic non-list types such as Nullable<int>. Empty
                        // text gives null; otherwise the text is converted to the first generic
                        // argument, so "1000" for an int? becomes 1000.
                        value = null;
                    }
                    else if (propertyType.IsGenericType)
                    {
                        value = Convert.ChangeType(
                            propertyElement.Element.Value,
                            propertyType.GetGenericArguments().First());
                    }
                    else
                    {
                        // Convert.ChangeType uses the current culture and throws FormatException
                        // on text that does not fit the type, such as an empty element for an int
                        // property.
                        value = Convert.ChangeType(
                            propertyElement.Element.Value,
                            propertyElement.Property.PropertyType);
                    }
                }

                propertyElement.Property.SetValue(
                    instance,
                    value,
                    null);
            }

            return instance;
        }

        /// <summary>
        /// A property counts as a list when it has generic arguments and its type is assignable to
        /// IList of its first argument. For example, List&lt;PageCategoryElement&gt; qualifies and
        /// Nullable&lt;int&gt; does not.
        /// </summary>
        private static bool IsArray(System.Reflection.PropertyInfo property)
        {
            var genericArguments
                = property.PropertyType.GetGenericArguments();
            return
                genericArguments.Any()
                && typeof(System.Collections.Generic.IList<>)
                .MakeGenericType(GetElementType(property))
                .IsAssignableFrom(property.PropertyType);
        }

        private static Type GetElementType(System.Reflection.PropertyInfo property)
        {
            return
                property
                .PropertyType
                .GetGenericArguments()
                .First();
        }

        /// <summary>
        /// Lists are always rebuilt as List&lt;T&gt;, so a property declared with another
        /// IList&lt;T&gt; type must be able to accept a List&lt;T&gt; when SetValue runs.
        /// </summary>
        private static Type GetArrayType(System.Reflection.PropertyInfo property)
        {
            return
                typeof(System.Collections.Generic.List<>)
                .MakeGenericType(GetElementType(property));
        }

        private static System.Collections.IList GetArrayInstance(System.Reflection.PropertyInfo property)
        {
            return
                (System.Collections.IList)
                Activator.CreateInstance(GetArrayType(property));
        }
    }
}
