using System;
using System.Collections.Generic;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    // The admin commands of Core/DevCommands.cs (hf_give, hf_unlockall) as a page with its
    // Enabled switch: their console patch is this module's.
    public class DevCommandsModule : Module
    {
        public override string Name => "DevCommands";
        public override string DisplayName => "Dev Commands";
        public override string Description => "Admin console commands: hf_give [prefab] [count], hf_unlockall";
        protected override void BindOptions() { }
        public override IEnumerable<Type> PatchClasses() { yield return typeof(DevCommands); }
    }
}
