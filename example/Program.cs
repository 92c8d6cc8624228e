using System;
using UnityEngine;

/// <summary>
/// The start: does Unity's part for the game's scripts. Builds the scene, runs it until the app is
/// ready, then reads one action a line from standard input (README "Start"); the game's log goes to
/// standard output. End of input quits the app. args[0]: the save folder (default "save").
/// </summary>
public static class Program {
    public static void Main(string[] args) {
        Host.Init(Scene.AssetsFolder(), args.Length > 0 ? args[0] : "save");
        Scene.Boot();
        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null) {
            Console.Write(Actions.Run(line));
        }
        Host.Quit();
    }
}
