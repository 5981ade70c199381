// Stand-in for AcceptableValueBase (loader): limits the values a setting takes.
namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to <paramref name="value"/>.</summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }
}
