namespace Ixrilio.Modules
{
    /// <summary>Saved picture size of a portal view; each value is the pixels per side PortalWindow renders at.</summary>
    public enum PortalQuality
    {
        Low = 256,
        Medium = 512,
        High = 768,
        Ultra = 1024,
    }
}
