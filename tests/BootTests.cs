/*
 * Checks that the plug-in starts: it logs its version and model list, creates its models folder,
 * and writes a config file holding the language section with the pet enabled.
 */
using System.IO;
using Xunit;

namespace PetCompanion.Tests
{
    public class BootTests : HostTest
    {
        [Fact]
        public void PluginBootsAndWritesItsConfig()
        {
            Assert.Contains("Pet Companion 1.3.4 loaded, models: Player, Default", AllLog);
            Assert.True(Directory.Exists(Path.Combine(H.PluginDir, "models")));
            string cfg = Path.Combine(H.ConfigDir, "com.branonix.repo.petcompanion.cfg");
            Assert.True(File.Exists(cfg));
            string text = File.ReadAllText(cfg);
            Assert.Contains("[0.Language]", text);
            Assert.Contains("Enable pet = true", text);
        }
    }
}
