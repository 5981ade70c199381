// Stand-in for the game's Splatform.PlatformUserID (game): a platform user id, kept as its string form.
namespace Splatform
{
    public readonly struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        private readonly string m_id;

        public PlatformUserID(string id) => m_id = id ?? "";

        public bool Equals(PlatformUserID other) => (m_id ?? "") == (other.m_id ?? "");
        public override bool Equals(object obj) => obj is PlatformUserID o && Equals(o);
        public override int GetHashCode() => (m_id ?? "").GetHashCode();
        public override string ToString() => m_id ?? "";
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }
}
