// Stand-in for the game's IDestructible (game): something that takes hits.
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}
