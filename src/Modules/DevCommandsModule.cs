using Ixrilio.Core;

namespace Ixrilio.Modules
{
    // The F7 page of the admin commands of Core/DevCommands.cs (hf_give, hf_unlockall). Their console
    // patch stays a core type, so the commands keep working whatever this page's switch says.
    public class DevCommandsModule : Module
    {
        public override string Name => "DevCommands";
        public override string DisplayName => "Dev Commands";
        public override string Description => "Admin console commands: hf_give [prefab] [count], hf_unlockall";
        protected override void BindOptions() { }
    }
}
