// Stand-in for the game's round mode: the example sets these fields as the game would.
namespace Il2CppGame.Gameplay;

public class GameMode_Round
{
    public static GameMode_Round? Instance { get; set; }

    public bool m_gameStarted;
    public float RoundTime;
    public float ElapsedGameTime;
    public bool m_playedWarning;
}
