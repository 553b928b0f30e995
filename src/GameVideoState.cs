/// <summary>
/// Callback type that receives the id of a game.
/// </summary>
public delegate void GameVideoState(int gameId);
