// Starts the plug-in as BepInEx and the game would: loads it, builds the catalogs, starts a run
// with the artifacts named on the command line (e.g. "Hexes Gravity"), adds one player with a few
// items, begins a stage, steps two seconds of frames and prints the chat. The plug-in's log goes
// to the console as it is written. With no artifact named it only loads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;

namespace GalvoLia.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Host.LoadPlugin(Path.Combine(Path.GetTempPath(), "GalvoLia.Example", "config"));
            ItemDef[] items =
            {
                Host.Item("Syringe", ItemTier.Tier1),
                Host.Item("Hoof", ItemTier.Tier1),
                Host.Item("Feather", ItemTier.Tier2),
                Host.Item("Behemoth", ItemTier.Tier3),
                // Tier 13 has no name in the game's enum; the plug-in's hex items use it.
                Host.Item("Hex", (ItemTier)13),
            };
            Host.BuildCatalogs(items);
            if (args.Length == 0)
            {
                Host.Shutdown();
                return 0;
            }

            var artifacts = new List<ArtifactDef>();
            foreach (string name in args)
            {
                ArtifactDef def = Host.FindArtifact(name);
                if (!def)
                {
                    Console.Error.WriteLine("Unknown artifact: " + name);
                    Host.Shutdown();
                    return 1;
                }

                artifacts.Add(def);
            }

            Console.WriteLine("Run with: " + string.Join(", ", artifacts.Select(def => Language.GetString(def.nameToken))));
            Host.StartRun(artifacts);
            CharacterMaster player = Host.AddPlayer("Player");
            player.inventory.GiveItemPermanent(items[0].itemIndex, 3);
            player.inventory.GiveItemPermanent(items[2].itemIndex, 1);
            Host.BeginStage();
            Host.Step(100);
            foreach (string line in Chat.readOnlyLog)
            {
                Console.WriteLine("Chat: " + line);
            }

            Host.Shutdown();
            return 0;
        }
    }
}
