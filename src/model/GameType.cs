// In the order of UIGameCenter.TabNames after the recommended tab.
public enum GameType
{
    rolePlay = 1,
    sports = 2,
    casual = 3,
    racing = 4,
    fighting = 5,
    adventure = 6,
    horror = 7,
    family = 8
}
