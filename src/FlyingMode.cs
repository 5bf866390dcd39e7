namespace BetterEnemyAI
{
  /// <summary>
  /// How a flying creature moves between attacks.
  /// </summary>
  public enum FlyingMode
  {
    /// <summary>
    /// Keeps the game's own flying behaviour.
    /// </summary>
    Vanilla,
    /// <summary>
    /// Orbits around the target between attacks.
    /// </summary>
    HitAndRetreat,
    /// <summary>
    /// Turns off the game's circling while flying.
    /// </summary>
    Hover
  }
}
