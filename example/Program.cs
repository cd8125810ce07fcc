using System;
using System.Collections.Generic;
using System.Linq;
using Artisan_Mastery;
using UnityEngine;

/// <summary>
/// dotnet run --project example -- "ship name" "portal tag" [language] [--pov]
/// Plays the host: names a marked galleon at its rudder, tags a portal, and steps the player in.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        string[] words = args.Where(a => a != "--pov").ToArray();
        if (words.Length < 2)
        {
            Console.WriteLine("usage: example \"ship name\" \"portal tag\" [language] [--pov]");
            return;
        }
        World.LoadPlugins(args.Contains("--pov"));
        if (words.Length > 2) Localization.instance.SetupLanguage(words[2]);
        World.Start();
        Player player = World.LocalPlayer(new Vector3(0f, 31f, 8f));
        TeleportWorld portal = World.Portal(new Vector3(0f, 31f, 0f));
        Ship ship = World.Galleon(new Vector3(40f, 30f, 0f));
        ShipUpgradeTable.ApplyAllUpgrades(ship, World.Mark);
        ShipControlls rudder = World.Rudder(ship);
        rudder.Interact(player, false, true);
        // Type delivers to the receiver of the last text request and then clears it, so each Type
        // has to follow straight after the Interact it answers.
        TextInput.instance.Type(words[0]);
        Console.WriteLine("Rudder: " + rudder.GetHoverText());
        portal.Interact(player, false, false);
        TextInput.instance.Type(words[1]);
        World.Run(3f);
        Console.WriteLine("Portal: " + portal.GetHoverText());
        Console.WriteLine("Portal glow: " + portal.m_colorTargetfound);
        World.StepIn(player, portal);
        World.Travel(player);
        Console.WriteLine($"Player at {player.transform.position}, on the galleon's deck: {World.OnDeck(player, ship)}");
        Console.WriteLine("PortalsUsed: " + Game.instance.m_playerStats.GetValueOrDefault(PlayerStatType.PortalsUsed));
    }
}
