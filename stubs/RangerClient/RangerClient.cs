// Stand-in for the game client, which is not rebuilt here: it reports the user, ticket and invert-Y
// setting that the launcher put in its environment, and appends them to RangerClient.log.
using System;
using System.IO;

static class RangerClient
{
    static void Main()
    {
        var line = "user=" + Environment.GetEnvironmentVariable("RALVALIA_GAME_USER")
            + " ticket=" + Environment.GetEnvironmentVariable("RALVALIA_GAME_TICKET")
            + " invertY=" + Environment.GetEnvironmentVariable("RALVALIA_INVERT_Y");
        Console.WriteLine(line);
        File.AppendAllText("RangerClient.log", line + Environment.NewLine);
    }
}
