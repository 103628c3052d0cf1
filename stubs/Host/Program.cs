/*
 * The host's command loop: one player action a line from standard input, until the input ends.
 */
using System.Globalization;
using Host;
using UnityEngine;

const string Usage = "usage: level <barcode> <x> <y> <z> <reload> <title...> | move <x> <y> <z> | look <x> <y> <z> | wait <seconds> | die | menu | press <name> | where";

var game = new Game();
string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = string.Join(' ', words.Skip(1));
    switch (words[0])
    {
        case "move" or "look" or "die" or "where" when game.Rig == null:
            Console.WriteLine("No level is loaded yet: load one first with level <barcode> <x> <y> <z> <reload> <title...>");
            break;
        case "level" when words.Length >= 7 && TryVector(words, 2, out var spawn) && bool.TryParse(words[5], out bool reload):
            game.Level(words[1] == "-" ? string.Empty : words[1], spawn, reload, string.Join(' ', words.Skip(6)));
            break;
        case "move" when TryVector(words, 1, out var position):
            game.Move(position);
            break;
        case "look" when TryVector(words, 1, out var direction):
            game.Look(direction);
            break;
        case "wait" when words.Length == 2 && TryNumber(words[1], out float seconds):
            game.Wait(seconds);
            break;
        case "die":
            game.Die();
            break;
        case "menu":
            Console.Write(game.Menu());
            break;
        case "press" when rest.Length > 0:
            if (!game.Press(rest)) Console.WriteLine($"No menu element named '{rest}'.");
            break;
        case "where":
            Console.WriteLine(game.Where());
            break;
        default:
            Console.WriteLine(Usage);
            break;
    }
}

static bool TryNumber(string word, out float number) =>
    float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

static bool TryVector(string[] words, int start, out Vector3 vector)
{
    vector = default;
    if (words.Length < start + 3 || !TryNumber(words[start], out float x) || !TryNumber(words[start + 1], out float y) || !TryNumber(words[start + 2], out float z)) return false;
    vector = new Vector3(x, y, z);
    return true;
}
