/*
 * Loads the config.xml that sits beside the program's assembly and checks that its engine type
 * names create the expected objects by reflection. SaveJobTests also uses Shipped and Create.
 */
using System;
using System.IO;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Services;
using Xunit;

namespace Draridex.AlsaliaDownloader.Tests
{
    public class ShippedConfigurationTests
    {
        /// <summary>
        /// The config.xml shipped beside the program names engine types the program can create.
        /// </summary>
        public static Configuration Shipped()
        {
            // CodeBase is a file URI, and LocalPath turns it into a path.
            var folder = Path.GetDirectoryName(new Uri(typeof(Book).Assembly.CodeBase).LocalPath);
            return Configuration.From(new XmlConfigurationRepository(Path.Combine(folder, "config.xml")));
        }

        public static T Create<T>(string typeName)
        {
            // The name must be a full type name in Book's assembly. An unknown name, no public
            // parameterless constructor or a type not assignable to T all throw.
            return (T)Activator.CreateInstance(typeof(Book).Assembly.GetType(typeName, true));
        }

        [Fact]
        public void ShippedConfigurationCreatesTheEngine()
        {
            var engine = Shipped().Engine;

            Assert.IsType<MemoryTransientStorage>(Create<ITransientStorage>(engine.TemporaryStorageType));
            Assert.IsAssignableFrom<IPdfGenerator>(Create<IPdfGenerator>(engine.PdfGenerator));
        }
    }
}
