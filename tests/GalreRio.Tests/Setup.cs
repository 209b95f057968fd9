/*
 * Checks that the installer assembly embeds exactly two resources, GalreRio.exe and LEGGIMI.txt,
 * and that the embedded executable loads from memory as an assembly named GalreRio.
 */
using System.Linq;
using Xunit;

namespace GalreRio.Tests
{
    public class ProveInstallatore
    {
        [Fact]
        public void LInstallatorePortaDentroProgrammaELeggimi()
        {
            var a = typeof(global::Setup).Assembly;
            Assert.Equal(new[] { "GalreRio.exe", "LEGGIMI.txt" }, a.GetManifestResourceNames().OrderBy(n => n).ToArray());
            using (var s = a.GetManifestResourceStream("GalreRio.exe"))
                Assert.Equal("GalreRio", System.Reflection.Assembly.Load(new System.IO.BinaryReader(s).ReadBytes((int)s.Length)).GetName().Name);
        }
    }
}
