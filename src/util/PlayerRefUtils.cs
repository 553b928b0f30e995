/*
 * Keeps invalid game ids in PlayerPrefs as one comma-joined string, so 3 and 7 become "3,7", and
 * reads them back as strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class PlayerRefUtils
{
    private const string INVALID_GAMES = "InvalidGames";

    public static List<string> GetInvalidGames()
    {
        // A missing key yields an empty list.
        return new List<string>(PlayerPrefs.GetString(INVALID_GAMES).Split(',', StringSplitOptions.RemoveEmptyEntries));
    }

    public static void SetInvalidGames(List<int> ids)
    {
        PlayerPrefs.SetString(INVALID_GAMES, string.Join(",", ids));
        PlayerPrefs.Save();
    }
}
