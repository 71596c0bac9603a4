// Stand-in for the games' clients (no game is on this machine). Copied under a game's exe name and
// started by a patcher, it appends "name|arguments|working folder" to game-client.log beside it and
// exits.
using System;
using System.IO;
using System.Reflection;

static class GameClient
{
    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        string line = Path.GetFileName(self) + "|" + string.Join(" ", args) + "|" + Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "game-client.log"), line + Environment.NewLine);
        return 0;
    }
}
