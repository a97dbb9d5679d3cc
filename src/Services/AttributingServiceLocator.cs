/*
 * Finds service implementations by reflecting over the locator's own assembly for types marked
 * with ServiceAttribute. GetAvailableServiceImplementations returns the full names of those types,
 * which the caller can pass back to GetDescriptionFromImplementation or to Instantiate. Types that
 * fail to load are skipped rather than stopping the scan.
 */
namespace Draridex.AlsaliaDownloader.Services
{
    using System;
    using System.Linq;
    using System.Reflection;

    using Draridex.AlsaliaDownloader.Infrastructure;

    public class AttributingServiceLocator : IServiceLocator
    {
        public string GetDescriptionFromImplementation(string serviceImplementation)
        {
            // A full name with no assembly qualifier resolves here because Type.GetType searches
            // the calling assembly, and that is the assembly the names were taken from.
            Type serviceType = Type.GetType(serviceImplementation);

            // there might be more than one attribute attached.
            var descriptionImplementations = from type in new[] { serviceType }
                                             where
                                                 type.IsDefined(typeof (ServiceAttribute), false)
                                             from serviceAttribute in
                                                 type.GetCustomAttributes(typeof(ServiceAttribute), false)
                                                     .OfType<ServiceAttribute>()
                                             // where the target service is assignable from the service subject type.
                                             where serviceAttribute.Contract.IsAssignableFrom(serviceType)
                                             select serviceAttribute.Description;

            // If several attributes match, the first one reflection reports wins; if none match,
            // the result is null.
            return descriptionImplementations.FirstOrDefault();
        }

        public string[] GetAvailableServiceImplementations(Type contractType)
        {
            // The contract must equal the requested type rather than be assignable to it. A type
            // carrying two attributes for the same contract is listed twice.
            var notifications = from type in this.GetLoadableTypes()
                                where
                                    type.IsDefined(typeof (ServiceAttribute), false)
                                from serviceAttribute in type.GetCustomAttributes(typeof(ServiceAttribute), false).OfType<ServiceAttribute>()
                                // where the target service is the requested contract type.
                                where serviceAttribute.Contract.Equals(contractType)
                                select type.FullName;

            return notifications.ToArray();
        }

        /// <summary>
        /// Leaves out the types that cannot be loaded, as those built on WPF where it is missing.
        /// </summary>
        private Type[] GetLoadableTypes()
        {
            try
            {
                return this.GetType().Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Types that failed to load appear as null entries in the exception's Types array,
                // so those are dropped and the rest are still scanned.
                return exception.Types.Where(type => type != null).ToArray();
            }
        }

        public object Instantiate(string serviceImplementation)
        {
            // Creation goes through the parameterless constructor of the type the name resolves
            // to.
            return Activator.CreateInstance(Type.GetType(serviceImplementation));
        }
    }
}
