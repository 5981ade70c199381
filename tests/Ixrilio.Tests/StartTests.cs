/*
 * Checks host start-up: the log reports 84 modules loaded, every enabled module is active, the
 * logged active count matches, and no patch or module failure lines appear. A second test checks
 * that turning HaulingSkill off lowers carry weight and turning it back on restores the exact
 * value.
 */
using System.Linq;
using Xunit;

namespace Ixrilio.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostStartLoadsEveryModuleAndPatchesCleanly()
        {
            Boot.World();
            var log = Boot.Log.ToList();
            Assert.Contains(log, l => l.Contains("Ixrilio 1.1.160 loaded (84 modules"));
            var modules = Plugin.Instance.Modules.List;
            Assert.Equal(84, modules.Count);
            Assert.All(modules.Where(m => m.Enabled.Value), m => Assert.True(m.Active, m.Name + " is enabled but not active"));
            Assert.Contains(log, l => l.Contains($"enabled {modules.Count(m => m.Active)}/84 modules"));
            Assert.DoesNotContain(log, l => l.Contains("patch class") && l.Contains("failed"));
            Assert.DoesNotContain(log, l => l.Contains("failed to initialise") || l.Contains("failed to enable") || l.Contains("could not be created"));
        }
    
        [Fact]
        public void ModuleSwitchRemovesItsPatchesAndPutsThemBack()
        {
            var p = Boot.World();
            var m = Boot.Module("HaulingSkill");
            // Saved so the skill can be set back at the end and the raise does not carry over to
            // other tests.
            float level = p.GetSkillLevel(Ixrilio.Modules.HaulingSkillModule.Hauling);
            // A nonzero skill is needed so the module's carry bonus can be measured.
            p.RaiseSkill(Ixrilio.Modules.HaulingSkillModule.Hauling, 50f);
            Assert.True(p.GetSkillLevel(Ixrilio.Modules.HaulingSkillModule.Hauling) > 0f);
            float on = p.GetMaxCarryWeight();
            try
            {
                m.Enabled.Value = false;
                Assert.False(m.Active);
                Assert.True(p.GetMaxCarryWeight() < on);
            }
            finally { m.Enabled.Value = true; }
            Assert.True(m.Active);
            Assert.Equal(on, p.GetMaxCarryWeight());
            // Raises the skill by the difference between the saved level and the current one,
            // which is negative here, to bring it back to where it started.
            p.GetSkills().CheatRaiseSkill("hauling", level - p.GetSkillLevel(Ixrilio.Modules.HaulingSkillModule.Hauling), false);
        }
    }
}
