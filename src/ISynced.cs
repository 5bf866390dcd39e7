namespace BetterEnemyAI
{
  /// <summary>
  /// Config values the server shares with its clients.
  /// </summary>
  internal interface ISynced
  {
    /// <summary>
    /// Stable name of the synced value, for telling the entries apart over the network.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// The value to send to a connecting client.
    /// </summary>
    string Serialize();

    /// <summary>
    /// Sets the value the server gave under this key; <see cref="ClearServer"/> stops
    /// using one.
    /// </summary>
    void ApplyServer(string text);
    void ClearServer();
  }
}
