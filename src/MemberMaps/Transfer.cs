/*
 * Installs a map package into one save folder with a move-aside and roll-back scheme. Install
 * opens and validates the package through MapSet before touching the save, then checks where the
 * chosen folder lies. It moves any existing overworld folder out to a timestamped backup, copies
 * every tile into a staging folder and finally renames staging to overworld. Progress goes to
 * report as a percentage with a message.
 */
using System;
using System.IO;

namespace MemberMaps
{
    internal sealed class Choice
    {
        internal Profile Profile;
        internal string Folder;
        /// <summary>
        /// Selects mp rather than sp as the required parent folder.
        /// </summary>
        internal bool Multiplayer;
    }

    internal sealed class Outcome
    {
        // The old overworld map, or null when the save had none.
        internal string Backup;
    }

    internal static class Transfer
    {
        // Replaces the save's Overworld map by the map's tiles. Waypoints and every other folder of
        // the save stay; the old map is moved to a backup, and goes back when anything fails.
        internal static Outcome Install(string source, Choice choice, Action<int, string> report)
        {
            report(0, "Checking map…");
            using (MapSet map = new MapSet(source))
            {
                string journeymap = Path.GetFullPath(Path.Combine(choice.Profile.Root, "journeymap"));
                string save = Path.GetFullPath(choice.Folder);
                string saves = Path.Combine(journeymap, "data", choice.Multiplayer ? "mp" : "sp");
                // The parent of the full save path is compared case-insensitively, so a nested or
                // unrelated folder is refused before anything moves.
                if (!string.Equals(Path.GetDirectoryName(save), saves, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(save))
                {
                    throw new InvalidDataException("Choose an existing JourneyMap save.");
                }
                string overworld = Path.Combine(save, "overworld");
                string staging = Path.Combine(save, "overworld.telnelor-staging");
                Outcome outcome = new Outcome();
                if (Directory.Exists(overworld))
                {
                    report(5, "Backing up your old map…");
                    // The backup lands in the journeymap folder, outside the save, named after the
                    // save and the local time to the second.
                    outcome.Backup = Path.Combine(journeymap, Path.GetFileName(save) + " overworld " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                    // This move sits outside the try, so if it fails there is nothing to restore.
                    Directory.Move(overworld, outcome.Backup);
                }
                try
                {
                    // Clears leftovers from an earlier run, which also lets CreateNew succeed for
                    // every file.
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    for (int i = 0; i < map.Files.Count; i++)
                    {
                        // Integer math: with 4 files the steps report 10, 32, 55 and 77 before the
                        // final 100.
                        report(10 + 90 * i / map.Files.Count, "Copying map tiles… " + (i + 1) + " of " + map.Files.Count);
                        string target = Path.Combine(staging, map.Files[i]);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream input = map.Open(i))
                        using (FileStream output = new FileStream(target, FileMode.CreateNew))
                        {
                            input.CopyTo(output);
                        }
                    }
                    // Overworld appears only once every tile is copied, so a failed copy never
                    // leaves a partial map in place.
                    Directory.Move(staging, overworld);
                }
                catch
                {
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                    // Puts the old map back once the staging folder is gone.
                    if (outcome.Backup != null) Directory.Move(outcome.Backup, overworld);
                    throw;
                }
                report(100, "Map installed.");
                return outcome;
            }
        }
    }
}
