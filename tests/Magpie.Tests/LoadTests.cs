using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using GrasshopperHost;
using Grasshopper.Kernel;
using Xunit;

namespace Magpie.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Loads Magpie.gha as Grasshopper's loader does: every public, creatable assembly-info class and
        /// document object (component or parameter) is created and its toolbar details are read.
        /// </summary>
        [Fact]
        public void EveryPublicObjectOfThePlugInLoadsWithItsDetails()
        {
            var folder = Path.GetDirectoryName(new Uri(typeof(LoadTests).Assembly.CodeBase).LocalPath);
            var gha = Assembly.LoadFrom(Path.Combine(folder, "Magpie.gha"));
            var types = gha.GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();

            var info = (GH_AssemblyInfo)Activator.CreateInstance(Assert.Single(types, typeof(GH_AssemblyInfo).IsAssignableFrom));
            Assert.Equal("Magpie", info.Name);
            Assert.IsType<Bitmap>(info.Icon);
            Assert.NotEqual(Guid.Empty, info.Id);

            var objects = types.Where(typeof(IGH_DocumentObject).IsAssignableFrom)
                .Select(t => (IGH_DocumentObject)Activator.CreateInstance(t)).ToList();
            Assert.Contains(objects, o => o is IGH_Component);
            Assert.Contains(objects, o => o is IGH_Param);
            Assert.All(objects, o =>
            {
                Assert.NotEmpty(o.Name);
                Assert.NotEmpty(o.Category);
                Assert.NotEmpty(o.SubCategory);
                Assert.True(Enum.IsDefined(typeof(GH_Exposure), o.Exposure));
                Assert.IsType<Bitmap>(o.Icon_24x24);
                Assert.NotEqual(Guid.Empty, o.ComponentGuid);
            });
        }

        /// <summary>The older copies that share a ComponentGuid are internal, so the current class of each id is registered.</summary>
        [Fact]
        public void GrasshopperRegistersOneClassForEachIdWithoutConflicts()
        {
            var report = Host.Load();
            Assert.DoesNotContain(report, l => l.StartsWith("id conflict"));
            Assert.Equal("18 objects registered", report.Last());
        }
    }
}
