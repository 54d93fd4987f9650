/*
 * Checks that a Settings object with non-default values and two applications comes back unchanged
 * after an XmlSerializer write to a temporary file and a read back, comparing every field and the
 * list order.
 */
using System.IO;
using System.Xml.Serialization;
using HIFT;
using Xunit;

namespace HIFT.Tests
{
    public class SettingsTests
    {
        // settings.xml 的写入和读取，与 SaveSettings / LoadSettings 相同
        [Fact]
        public void SettingsFileRoundTrip()
        {
            // Each value differs from its default (30, 1.0, false), so a load that fell back to
            // defaults would fail the asserts.
            Settings settings = new Settings { AutoCollapseTime = 12, Opacity = 0.5, Startup = true };
            settings.Applications.Add(new AppInfo { Name = "Paint", Path = @"C:\Windows\System32\mspaint.exe" });
            settings.Applications.Add(new AppInfo { Name = "Tool", Path = @"D:\Tools\tool.exe" });

            // A random name in the temp folder keeps separate runs from sharing one file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            using (FileStream fs = File.Create(path))
            {
                serializer.Serialize(fs, settings);
            }
            Settings loaded;
            using (FileStream fs = File.OpenRead(path))
            {
                loaded = (Settings)serializer.Deserialize(fs);
            }
            File.Delete(path);

            Assert.Equal(12, loaded.AutoCollapseTime);
            Assert.Equal(0.5, loaded.Opacity);
            Assert.True(loaded.Startup);
            Assert.Equal(2, loaded.Applications.Count);
            // Checking by index also proves the serializer keeps the list order.
            Assert.Equal("Paint", loaded.Applications[0].Name);
            Assert.Equal(@"C:\Windows\System32\mspaint.exe", loaded.Applications[0].Path);
            Assert.Equal("Tool", loaded.Applications[1].Name);
            Assert.Equal(@"D:\Tools\tool.exe", loaded.Applications[1].Path);
        }
    }
}
