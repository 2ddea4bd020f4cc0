// A stand-in for the Unity engine's player: boots the game, runs its frames in real time (about 30 a
// second), prints its log and carries out the commands typed on standard input, one a line.
// Arguments: --data DIR keeps PlayerPrefs in DIR.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Showdown31.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            string dataFolder = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                {
                    dataFolder = args[++i];
                }
                else
                {
                    // Any other argument ends the run with code 2, whereas a Unity player starts
                    // anyway and leaves command-line arguments it does not use to the game.
                    Console.Error.WriteLine("usage: Showdown31.Player [--data DIR]");
                    return 2;
                }
            }

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            });
            reader.IsBackground = true;

            PlayerSession session = new PlayerSession(dataFolder);
            session.Start();
            reader.Start();
            DateTime nextFrame = DateTime.UtcNow;
            while (!session.Ended && !EngineHost.QuitRequested)
            {
                TimeSpan untilFrame = nextFrame - DateTime.UtcNow;
                if (lines.TryTake(out string line, untilFrame > TimeSpan.Zero ? untilFrame : TimeSpan.Zero))
                {
                    Console.WriteLine("> " + line);
                    string output = session.Execute(line);
                    if (output.Length > 0)
                    {
                        Console.WriteLine(output);
                    }
                    continue;
                }
                if (lines.IsCompleted)
                {
                    // Closing standard input ends the run here, which a Unity player, which reads
                    // no commands from it, never does.
                    break;
                }
                if (DateTime.UtcNow >= nextFrame)
                {
                    EngineHost.RunFrame();
                    nextFrame = DateTime.UtcNow.AddSeconds(EngineHost.FrameSeconds);
                }
            }
            return 0;
        }
    }
}
