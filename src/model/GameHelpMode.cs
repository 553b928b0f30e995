/// <summary>
/// A four-value mode whose zero, and so default, value is none.
/// </summary>
public enum GameHelpMode
{
    none,
    help,
    renew,
    shutdown
}
